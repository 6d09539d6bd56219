/*
 * Wraps the Win32 and DWM calls the program uses to find a set of processes' windows, measure
 * them, move them off-screen or back, and reorder them, plus GDI helpers that push per-pixel-alpha
 * images onto layered windows. Window lookup starts from process ids: TopWindows lists every
 * top-level window of those pids, and FindMainWindow and FindTrayWindow filter that list by
 * visibility, owner, style, title and size. The geometry helpers translate between the outer
 * rectangle GetWindowRect reports and the drawn rectangle DWM reports, so a move lands the visible
 * edge on the target. Park, KeepAbove and the z-order helpers call into Cluster and Taskbar and
 * pass no-activate flags, so typing focus is not taken.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DrateTra
{
    internal static class Win
    {
        public const int SW_HIDE = 0;
        public const int SW_SHOWNOACTIVATE = 4;
        public const int SW_MINIMIZE = 6, SW_SHOWNA = 8, SW_RESTORE = 9;
        public const uint NOSIZE = 1, NOMOVE = 2, NOZORDER = 4, NOACTIVATE = 0x0010;
        public const int WM_CLOSE = 0x0010;
        public const int WM_HOTKEY = 0x0312, WM_SYSCOMMAND = 0x0112, SC_CLOSE = 0xF060, WM_MOUSEACTIVATE = 0x0021;
        public const int WM_NCLBUTTONDOWN = 0x00A1, HT_CAPTION = 2, VK_F12 = 0x7B;
        public const uint SWP_NOSIZE = NOSIZE, SWP_NOZORDER = NOZORDER, SWP_NOACTIVATE = NOACTIVATE;

        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Callback for the enumeration calls; returning true continues, false stops the walk.
        /// </summary>
        public delegate bool EnumProc(IntPtr h, IntPtr l);

        // --- cua so ---
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc p, IntPtr l);
        [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr parent, EnumProc p, IntPtr l);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsHungAppWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h, int index, int value);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        public static extern IntPtr SetWindowLongPtr(IntPtr h, int index, IntPtr value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] public static extern IntPtr SetFocus(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();

        // --- phim + goi y ---
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        // co ban: phan hoi tra timeout thi tra ve 0
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageTimeout(IntPtr h, int msg, IntPtr w, IntPtr l,
            uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")] public static extern IntPtr GetClassLongPtr(IntPtr h, int index);
        [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr h, IntPtr dc, uint flags);
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr h);
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();
        // GetWindowRect can khung tren Windows 10; DWM moi cho mep hinh anh.
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int value, int size);
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

        // RAM con trong, tinh theo GB. he thong khong tra loi thi coi la du.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MemoryStatus
        {
            /// <summary>
            /// Field order and sizes must match the native MEMORYSTATUSEX layout exactly, since the
            /// struct is passed by reference to kernel32.
            /// </summary>
            public uint Length, Load;
            public ulong Total, Free, TotalPage, FreePage, TotalVirtual, FreeVirtual, FreeExtended;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        public static double FreeGigabytes()
        {
            var status = new MemoryStatus();
            // GlobalMemoryStatusEx fails unless Length holds the struct's byte size before the
            // call.
            status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
            if (!GlobalMemoryStatusEx(ref status)) return double.MaxValue;        
            // Free is available physical memory in bytes, divided by 2^30: 8,589,934,592 bytes
            // gives 8.0.
            return status.Free / 1073741824.0;
        }

        // Ve anh 32 bit co kenh alpha.
        [StructLayout(LayoutKind.Sequential)]
        private struct BlendFunction
        {
            /// <summary>
            /// Same four bytes as the native BLENDFUNCTION; Alpha 255 with Format 1 makes
            /// UpdateLayeredWindow use each pixel's own alpha, which must be premultiplied.
            /// </summary>
            public byte Op, Flags, Alpha, Format;
        }

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr h, ref Point p);

        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr screen, ref Point at,
            ref Size size, IntPtr source, ref Point from, int key, ref BlendFunction blend, int flags);

        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr dc, ref DibHeader header,
            uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr item);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(Point p);
        [StructLayout(LayoutKind.Sequential)]
        public struct DibHeader
        {
            public int Size, Width, Height;
            public short Planes, Bits;
            public int Compression, ImageSize, PerMeterX, PerMeterY, Used, Important;

            // height am luu bit tu tren xuong
            public static DibHeader Of(int width, int height)
            {
                // Size 40 is this header's byte size; one plane at 32 bits gives one dword per
                // pixel with no row padding, so the stride is exactly width*4.
                return new DibHeader { Size = 40, Width = width, Height = -height, Planes = 1, Bits = 32 };
            }
        }

        /// <summary>
        /// Owns a top-down 32-bit DIB selected into a memory DC and a GDI+ Bitmap that points at
        /// the same pixel memory, so drawing through Graphics writes straight into what Show hands
        /// to UpdateLayeredWindow, with no copy. Pixels are premultiplied ARGB, matching the blend
        /// Show asks for.
        /// </summary>
        public sealed class Surface : IDisposable
        {
            private readonly IntPtr memory, dib, old;
            public readonly Size Size;
            public readonly Bitmap Picture;
            public readonly Graphics Graphics;

            public Surface(Size size)
            {
                Size = size;
                var header = DibHeader.Of(size.Width, size.Height);
                IntPtr bits;
                // bits receives the DIB's pixel pointer, which the Bitmap below wraps directly.
                dib = CreateDIBSection(IntPtr.Zero, ref header, 0, out bits, IntPtr.Zero, 0);
                if (dib == IntPtr.Zero) throw new ArgumentException("Khong tao duoc anh " + size);
                memory = CreateCompatibleDC(IntPtr.Zero);
                old = SelectObject(memory, dib);
                // Stride width*4 matches the 32-bit DIB rows, and because the DIB is top-down,
                // Bitmap row 0 is the top row.
                Picture = new Bitmap(size.Width, size.Height, size.Width * 4,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
                Graphics = Graphics.FromImage(Picture);
            }

            public void Show(IntPtr h, Point at)
            {
                // GDI+ can batch drawing; a synchronous flush makes sure every pixel is in the DIB
                // before UpdateLayeredWindow reads it.
                Graphics.Flush(FlushIntention.Sync);
                var size = Size;
                var from = Point.Empty;
                var blend = new BlendFunction { Alpha = 255, Format = 1 };   
                // Flag 2 blends by per-pixel alpha; the same call moves the window to at and sizes
                // it to Size.
                UpdateLayeredWindow(h, IntPtr.Zero, ref at, ref size, memory, ref from, 0, ref blend, 2);
            }

            public void Dispose()
            {
                // Graphics and Bitmap are disposed first because they point into DIB memory; the
                // original object is reselected before the DIB is deleted, since a bitmap still
                // selected into a DC can't be deleted.
                Graphics.Dispose();
                Picture.Dispose();
                SelectObject(memory, old);
                DeleteObject(dib);
                DeleteDC(memory);
            }
        }

        /// <summary>
        /// Copies a GDI+ bitmap into a temporary GDI bitmap and pushes it to a layered window at a
        /// screen point; unlike Surface, it creates and frees the GDI objects on every call.
        /// </summary>
        public static void ShowLayered(IntPtr h, Bitmap picture, Point at)
        {
            var screen = GetDC(IntPtr.Zero);
            var memory = CreateCompatibleDC(screen);
            var bitmap = picture.GetHbitmap(Color.FromArgb(0));
            var old = SelectObject(memory, bitmap);
            try
            {
                var size = picture.Size;
                var from = Point.Empty;
                var blend = new BlendFunction { Alpha = 255, Format = 1 };
                UpdateLayeredWindow(h, screen, ref at, ref size, memory, ref from, 0, ref blend, 2);
            }
            finally
            {
                // Cleanup runs in reverse order of creation, even if UpdateLayeredWindow throws,
                // so no DC or bitmap handle is left behind.
                SelectObject(memory, old);
                DeleteObject(bitmap);
                DeleteDC(memory);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int PrivateExtractIcons(string file, int index, int width, int height,
            IntPtr[] icons, int[] ids, int count, int flags);

        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Keeps cover directly above window without activating it. GetWindow with 3 steps to the
        /// window just above; the scan skips up to 50 invisible windows, and if it reaches cover
        /// first, the order is already right and nothing moves.
        /// </summary>
        public static void KeepAbove(IntPtr cover, IntPtr window)
        {
            var above = GetWindow(window, 3);
            var scan = above;
            for (int i = 0; i < 50 && scan != IntPtr.Zero && scan != cover && !IsWindowVisible(scan); i++)
                scan = GetWindow(scan, 3);
            if (scan == cover) return;                       // da dat dung lop
            // SetWindowPos puts cover just below above, which is just over window. Inserting after
            // a topmost window would make cover topmost too, so in that case, or when nothing is
            // above, cover goes to the top of the non-topmost band instead.
            var after = above == IntPtr.Zero || IsTopMost(above) ? IntPtr.Zero : above;
            // 0x0200 stops windows owned by cover from being reordered along with it.
            SetWindowPos(cover, after, 0, 0, 0, 0, NOSIZE | NOMOVE | NOACTIVATE | 0x0200);
        }

        /// <summary>
        /// Width of the left border, from the client origin's screen X minus the outer X, clamped
        /// to 0..20: outer X 100 and client X 108 gives 8. It returns 0 when ClientToScreen fails.
        /// </summary>
        public static int ContentLeft(IntPtr h)
        {
            var client = Point.Empty;
            if (!ClientToScreen(h, ref client)) return 0;
            return Math.Max(0, Math.Min(20, client.X - Bounds(h).X));
        }

        public static Rectangle Bounds(IntPtr h)
        {
            RECT r;
            GetWindowRect(h, out r);
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }

        // Win10 tra khung lon hon hinh hien thi
        public static Rectangle VisibleBounds(IntPtr h)
        {
            // Attribute 9 asks DWM for the frame bounds actually drawn; if DWM fails or reports no
            // width, the outer rectangle is used.
            const int EXTENDED = 9;
            RECT frame;
            if (DwmGetWindowAttribute(h, EXTENDED, out frame, Marshal.SizeOf(typeof(RECT))) == 0 &&
                frame.Right > frame.Left)
                return Rectangle.FromLTRB(frame.Left, frame.Top, frame.Right, frame.Bottom);
            return Bounds(h);
        }

        /// <summary>
        /// Sizes the window so its drawn frame exactly fills target, widening by the invisible
        /// borders. Example: outer X 100, width 820; visible X 107, width 806; target X 0, width
        /// 800 gives x = -7 and width 814. Hung windows are skipped.
        /// </summary>
        public static void MoveVisible(IntPtr h, Rectangle target)
        {
            if (IsHungAppWindow(h)) return;          // cho quet qua; SetWindowPos tren no treo ca phong
            var outer = Bounds(h);
            var visible = VisibleBounds(h);
            int dx = target.X - (visible.Left - outer.Left), dy = target.Y - (visible.Top - outer.Top);
            SetWindowPos(h, IntPtr.Zero, dx, dy, target.Width + (outer.Width - visible.Width),
                target.Height + (outer.Height - visible.Height), NOZORDER | NOACTIVATE);
        }

        /// <summary>
        /// Puts window immediately below after in z-order without activating it; IntPtr.Zero puts
        /// it on top, and new IntPtr(-2) moves it out of the topmost band.
        /// </summary>
        public static void PutBehind(IntPtr window, IntPtr after)
        {
            SetWindowPos(window, after, 0, 0, 0, 0, NOSIZE | NOMOVE | NOACTIVATE);
        }

        // khong hoat hoa: hoat hoa se cuop focus luc ho dang go
        public static void PutOnTop(IntPtr window)
        {
            PutBehind(window, IntPtr.Zero);
        }

        public static bool IsTopMost(IntPtr h)
        {
            return (GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0;
        }

        public static void DropTopMost(IntPtr h)
        {
            PutBehind(h, new IntPtr(-2));
        }

        /// <summary>
        /// Reports whether some other visible window sits between upper and lower in z-order and
        /// overlaps lower's drawn area. The walk goes downward from upper for at most 500 steps and
        /// ignores windows that are hidden, minimized, DWM-cloaked or owned by a pid in mine. The
        /// answer counts only if lower is actually reached; if the chain ends or the limit is hit
        /// first, the result is false.
        /// </summary>
        public static bool Splits(IntPtr upper, IntPtr lower, List<int> mine)
        {
            var siblings = new HashSet<int>(mine);
            var area = VisibleBounds(lower);
            bool found = false;
            var h = GetWindow(upper, 2);                    // cua so ngay duoi
            for (int i = 0; i < 500 && h != IntPtr.Zero; i++, h = GetWindow(h, 2))
            {
                if (h == lower) return found;
                // Once an overlap is found, the loop keeps walking only to confirm that lower
                // really lies below.
                if (found || !IsWindowVisible(h) || IsIconic(h) || siblings.Contains(PidOf(h))) continue;
                // Attribute 14 reads the cloak state; a failed query treats the window as shown,
                // and a nonzero value means cloaked, so the window is skipped.
                int cloaked; bool shown = DwmGetWindowAttribute(h, 14, out cloaked, 4) != 0 || cloaked == 0;
                if (shown) found = VisibleBounds(h).IntersectsWith(area);
            }
            return false;
        }

        public static bool OffScreen(IntPtr h)
        {
            // Minimized windows are never reported; a restored window counts only when its whole
            // rectangle misses the virtual screen rectangle.
            return !IsIconic(h) && !SystemInformation.VirtualScreen.IntersectsWith(Bounds(h));
        }

        /// <summary>
        /// Sends a window 200 pixels past the right edge of the virtual screen and to the bottom of
        /// the z-order without activating it, then calls Cluster.Hide and removes its taskbar
        /// button. Hung windows are left alone.
        /// </summary>
        public static void Park(IntPtr h)
        {
            if (IsHungAppWindow(h)) return;          // SetWindowPos tren no treo ca phong
            int right = SystemInformation.VirtualScreen.Right + 200;
            // A hidden window is moved off-screen while still hidden and only then shown without
            // activation, so it never flashes on screen; Math.Max keeps Y from going negative.
            if (!IsWindowVisible(h)) { Cluster.Hide(h); SetWindowPos(h, new IntPtr(1), right, Math.Max(0, Bounds(h).Y), 0, 0, NOSIZE | NOACTIVATE | 0x0400); ShowWindow(h, SW_SHOWNA); }
            // Minimized or maximized windows are restored first, so the move below applies to a
            // normal-state rectangle.
            if (IsIconic(h) || IsZoomed(h)) ShowWindow(h, SW_SHOWNOACTIVATE);
            // new IntPtr(1) sends the window to the bottom; 0x0400 skips the position-changing
            // notification, so the window gets no chance to adjust the move.
            SetWindowPos(h, new IntPtr(1), right, Math.Max(0, Bounds(h).Y), 0, 0, NOSIZE | NOACTIVATE | 0x0400);
            Cluster.Hide(h);
            Taskbar.Show(h, false);
        }

        /// <summary>
        /// Centers the window on the primary monitor's working area and shrinks it to fit. Example:
        /// area 1920x1040 at 0,0 and window 2000x900 gives width 1920 at x 0, and y (1040-900)/2 =
        /// 70.
        /// </summary>
        public static void BringOnScreen(IntPtr h)
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            var full = Bounds(h);
            int width = Math.Min(full.Width, area.Width), height = Math.Min(full.Height, area.Height);
            SetWindowPos(h, IntPtr.Zero, area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2,
                width, height, NOZORDER | NOACTIVATE);
        }

        private const int GWL_STYLE = -16;
        private const int WS_THICKFRAME = 0x00040000;

        /// <summary>
        /// A window counts as resizable when it has a sizing border, or always when WebHost.IsHost
        /// accepts it.
        /// </summary>
        public static bool Resizable(IntPtr h)
        {
            if (WebHost.IsHost(h)) return true;
            return (GetWindowLong(h, GWL_STYLE) & WS_THICKFRAME) != 0;
        }

        // Cua so co ton tai va dang hien.
        public static bool Usable(IntPtr h)
        {
            return h != IntPtr.Zero && IsWindow(h) && IsWindowVisible(h);
        }

        public static int PidOf(IntPtr h)
        {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            return (int)pid;
        }

        public static string ClassOf(IntPtr h)
        {
            var name = new StringBuilder(128);
            // Class names longer than the 128-character buffer allows are cut short.
            GetClassName(h, name, name.Capacity);
            return name.ToString();
        }

        /// <summary>
        /// Walks message-only windows (parent -3) of the given class and maps each owning pid to
        /// its title when the title ends with suffix, ignoring case. If one process owns several
        /// matches, the last one found wins.
        /// </summary>
        public static Dictionary<int, string> MessageWindows(string className, string suffix)
        {
            var result = new Dictionary<int, string>();
            IntPtr h = IntPtr.Zero;
            while ((h = FindWindowEx(new IntPtr(-3), h, className, null)) != IntPtr.Zero)
            {
                var title = new StringBuilder(600);
                GetWindowText(h, title, title.Capacity);
                if (title.ToString().EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    result[PidOf(h)] = title.ToString();
            }
            return result;
        }

        /// <summary>
        /// Searches every descendant of parent for the class name. The callback keeps going past
        /// hidden matches, so the first visible match is returned; if every match is hidden, the
        /// last one is returned, and IntPtr.Zero when none match.
        /// </summary>
        public static IntPtr FindChild(IntPtr parent, string className)
        {
            IntPtr found = IntPtr.Zero;
            EnumChildWindows(parent, delegate(IntPtr h, IntPtr l)
            {
                if (ClassOf(h) != className) return true;
                found = h;
                return !IsWindowVisible(h);          // ban nay bi an thi tiep tuc tim ban hien
            }, IntPtr.Zero);
            return found;
        }

        // Moi cua so top-level cua cac pid, hien hay an.
        public static List<IntPtr> TopWindows(List<int> pids)
        {
            // Order follows EnumWindows, top of the z-order first; an empty pid list returns at
            // once without enumerating.
            var windows = new List<IntPtr>();
            if (pids.Count == 0) return windows;
            var mine = new HashSet<int>(pids);
            EnumWindows(delegate(IntPtr h, IntPtr l) { if (mine.Contains(PidOf(h))) windows.Add(h); return true; }, IntPtr.Zero);
            return windows;
        }

        /// <summary>
        /// Finds a hidden, resizable window that has no owner (GetWindow 4) or is joined in
        /// Cluster, whose title equals name exactly and whose outer size is at least 380x480; the
        /// first match in z-order wins.
        /// </summary>
        public static IntPtr FindTrayWindow(List<int> pids, string name)
        {
            foreach (var h in TopWindows(pids))
                if (!IsWindowVisible(h) && (GetWindow(h, 4) == IntPtr.Zero || Cluster.IsJoined(h)) && Resizable(h))
                {
                    var text = new StringBuilder(64);
                    GetWindowText(h, text, text.Capacity);
                    var r = Bounds(h);
                    if (text.ToString() == name && r.Width >= 380 && r.Height >= 480) return h;
                }
            return IntPtr.Zero;
        }

        private const int WS_EX_TOPMOST = 0x00000008;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// Picks the largest visible, non-topmost window of the pids that has no owner or is joined
        /// in Cluster; tool windows count only when Cluster contains them.
        /// </summary>
        public static IntPtr FindMainWindow(List<int> pids, int minWidth, int minHeight)
        {
            IntPtr best = IntPtr.Zero;
            long bestArea = 0;
            foreach (var h in TopWindows(pids))
            {
                if (!IsWindowVisible(h) || (GetWindow(h, 4) != IntPtr.Zero && !Cluster.IsJoined(h))) continue;
                if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0) continue;
                if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0 && !Cluster.Contains(h)) continue;
                // A minimized window skips the size check and scores area 1, so it wins only if no
                // restored window qualifies: a restored 1000x700 window scores 700000.
                long area = 1;
                if (!IsIconic(h))
                {
                    var r = Bounds(h);
                    if (r.Width < minWidth || r.Height < minHeight) continue;
                    area = (long)r.Width * r.Height;
                }
                if (area > bestArea) { best = h; bestArea = area; }
            }
            return best;
        }
    }
}
