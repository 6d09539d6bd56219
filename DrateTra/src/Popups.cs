/*
 * Tells the small windows Zalo, Lark and a browser show for a new message from the other windows
 * of their program, and turns pictures into prints the notice panel can compare. Match judges a
 * window by its process, its topmost style and its size; Capture has the window paint itself into a
 * bitmap. Print cuts a popup's picture into a grid of grey levels, so that Same can tell whether a
 * popup still shows what a notice recorded. BadgePrint does the same for the white digits inside
 * Zalo's red unread badge, so that SameBadge can tell two readings of one badge from a new count.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DrateTra
{
    internal static class Popups
    {
        // A message popup of Zalo, Lark or Chrome is about 360 wide and 90 to 180 high at 96 dpi;
        // these bounds keep tooltips, menus and full windows out.
        private const int MinWidth = 160, MaxWidth = 560, MinHeight = 48, MaxHeight = 400;

        // Chrome's own popups are 360 wide and start with a header line that names the site and
        // counts the time since the message, so the line changes by itself and is left out.
        private const int ChromeWidth = 360, ChromeHeader = 28;

        // A popup's print is its width, its height and this grid of grey levels (0..255).
        private const int Columns = 32, Rows = 12;

        // A badge's print is the red area's width and height and this grid of digit ink (0..3).
        private const int BadgeColumns = 8, BadgeRows = 8;

        /// <summary>
        /// A popup is a visible topmost window of the account's processes, other than its main
        /// window, whose size at the window's own dpi is that of a message popup.
        /// </summary>
        public static bool Match(IntPtr window, Account account)
        {
            if (account == null || window == IntPtr.Zero || window == account.Window) return false;
            if (account.Host != null && window == account.Host.Handle) return false;
            if (!account.Pids.Contains(Win.PidOf(window)) || !Win.IsTopMost(window)) return false;
            float s = Scale(window);
            Rectangle r = Win.Bounds(window);
            return r.Width >= MinWidth * s && r.Width <= MaxWidth * s
                && r.Height >= MinHeight * s && r.Height <= MaxHeight * s;
        }

        /// <summary>The window's picture as it paints itself, or null when it cannot.</summary>
        public static Bitmap Capture(IntPtr window)
        {
            Rectangle r = Win.Bounds(window);
            if (r.Width <= 0 || r.Height <= 0) return null;
            Bitmap picture = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            bool drawn;
            using (Graphics g = Graphics.FromImage(picture))
            {
                IntPtr dc = g.GetHdc();
                // 2 (PW_RENDERFULLCONTENT) makes Chromium windows, Zalo and Lark among them, paint
                // their composed content instead of a black frame.
                try { drawn = Win.PrintWindow(window, dc, 2); }
                finally { g.ReleaseHdc(dc); }
            }
            if (drawn) return picture;
            picture.Dispose();
            return null;
        }

        /// <summary>The window's scale against 96 dpi; 1 when Windows does not say.</summary>
        internal static float Scale(IntPtr window)
        {
            uint dpi = Win.GetDpiForWindow(window);
            return dpi == 0 ? 1f : dpi / 96f;
        }

        /// <summary>
        /// The popup's size followed by the mean grey level of each grid cell. A web account's
        /// popup is Chrome's, whose header line is left out.
        /// </summary>
        public static int[] Print(Bitmap picture, Account account)
        {
            int w = picture.Width, h = picture.Height;
            int top = account != null && account.Kind == Kind.Web ? Math.Min(h - 1, ChromeHeader * w / ChromeWidth) : 0;
            int[] px = Pixels(picture);
            int[] print = new int[2 + Columns * Rows];
            print[0] = w;
            print[1] = h;
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col < Columns; col++)
                {
                    Rectangle cell = Cell(new Rectangle(0, top, w, h - top), col, row, Columns, Rows);
                    long sum = 0;
                    for (int y = cell.Top; y < cell.Bottom; y++)
                        for (int x = cell.Left; x < cell.Right; x++)
                            sum += Grey(px[y * w + x]);
                    int count = Math.Max(1, cell.Width * cell.Height);
                    print[2 + row * Columns + col] = (int)(sum / count);
                }
            return print;
        }

        /// <summary>
        /// Two prints show the same thing when the sizes agree and no more than one cell in 128
        /// moved by more than 4 grey levels, which allows for smoothing but not for new text.
        /// </summary>
        public static bool Same(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length != b.Length || a.Length < 2) return false;
            if (a[0] != b[0] || a[1] != b[1]) return false;
            int moved = 0;
            for (int i = 2; i < a.Length; i++)
                if (Math.Abs(a[i] - b[i]) > 4) moved++;
            return moved * 128 <= a.Length - 2;
        }

        /// <summary>
        /// The red area's size followed by how much white digit ink each grid cell of it holds;
        /// empty when the picture holds no red.
        /// </summary>
        public static int[] BadgePrint(Bitmap badge)
        {
            int w = badge.Width, h = badge.Height;
            int[] px = Pixels(badge);
            int left = w, top = h, right = -1, bottom = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (IsRed(px[y * w + x]))
                    {
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
            if (right < 0) return new int[0];
            Rectangle red = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            int[] print = new int[2 + BadgeColumns * BadgeRows];
            print[0] = red.Width;
            print[1] = red.Height;
            for (int row = 0; row < BadgeRows; row++)
                for (int col = 0; col < BadgeColumns; col++)
                {
                    Rectangle cell = Cell(red, col, row, BadgeColumns, BadgeRows);
                    int ink = 0;
                    for (int y = cell.Top; y < cell.Bottom; y++)
                        for (int x = cell.Left; x < cell.Right; x++)
                            if (IsLight(px[y * w + x])) ink++;
                    print[2 + row * BadgeColumns + col] = ink * 4 / (cell.Width * cell.Height + 1);
                }
            return print;
        }

        /// <summary>
        /// Two readings show the same badge when the red areas differ by a pixel at most and the
        /// digit ink by no more than two steps in all.
        /// </summary>
        public static bool SameBadge(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length != b.Length || a.Length < 2) return false;
            if (Math.Abs(a[0] - b[0]) > 1 || Math.Abs(a[1] - b[1]) > 1) return false;
            int off = 0;
            for (int i = 2; i < a.Length; i++)
                off += Math.Abs(a[i] - b[i]);
            return off <= 2;
        }

        /// <summary>Cell (col, row) of an area cut into columns by rows, never empty.</summary>
        internal static Rectangle Cell(Rectangle area, int col, int row, int columns, int rows)
        {
            int left = area.Left + area.Width * col / columns, right = area.Left + area.Width * (col + 1) / columns;
            int top = area.Top + area.Height * row / rows, bottom = area.Top + area.Height * (row + 1) / rows;
            return Rectangle.FromLTRB(left, top, Math.Max(right, left + 1), Math.Max(bottom, top + 1));
        }

        /// <summary>The picture's pixels as ARGB values, row after row.</summary>
        internal static int[] Pixels(Bitmap picture)
        {
            int w = picture.Width, h = picture.Height;
            int[] px = new int[w * h];
            BitmapData data = picture.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < h; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w, w);
            }
            finally { picture.UnlockBits(data); }
            return px;
        }

        internal static int Grey(int argb)
        {
            return (((argb >> 16) & 255) * 299 + ((argb >> 8) & 255) * 587 + (argb & 255) * 114) / 1000;
        }

        /// <summary>The red of an unread badge: strong red, little green and blue.</summary>
        internal static bool IsRed(int argb)
        {
            int r = (argb >> 16) & 255, g = (argb >> 8) & 255, b = argb & 255;
            return r >= 180 && g <= 120 && b <= 120 && r - g >= 80;
        }

        private static bool IsLight(int argb)
        {
            return ((argb >> 16) & 255) >= 180 && ((argb >> 8) & 255) >= 180 && (argb & 255) >= 180;
        }
    }
}
