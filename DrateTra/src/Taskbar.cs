/*
 * Shows or hides a window's taskbar button and sets a red unread-count badge as its overlay icon
 * through the shell's taskbar COM object. One object is created lazily and shared by every call;
 * COM failures are swallowed, so a restarted or missing taskbar never breaks the caller.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace DrateTra
{
    internal static class Taskbar
    {
        // CLSID_TaskbarList
        private static readonly Guid Cls = new Guid("56FDF344-FD6D-11d0-958A-006097C9A090");

        private static ITaskbarList list;

        /// <summary>
        /// The object is cached only after HrInit succeeds, so a failed init is tried again on the
        /// next call.
        /// </summary>
        private static ITaskbarList List()
        {
            if (list == null)
            {
                var created = (ITaskbarList)Activator.CreateInstance(Type.GetTypeFromCLSID(Cls));
                created.HrInit();
                list = created;
            }
            return list;
        }

        public static void Show(IntPtr h, bool visible)
        {
            try { if (visible) List().AddTab(h); else List().DeleteTab(h); }
            catch (COMException) { /* Explorer vua khoi dong lai */ }
            catch (NotImplementedException) { /* may bo qua COM taskbar */ }
        }

        public static void Count(IntPtr h, int count, int size)
        {
            try
            {
                var bar = (ITaskbarList3)List();
                // A count of zero or less removes the overlay.
                if (count <= 0) { bar.SetOverlayIcon(h, IntPtr.Zero, ""); return; }
                using (var picture = CountPicture(count, size))
                {
                    // GetHicon makes a new icon handle owned here; it is destroyed right after the
                    // shell receives it.
                    var icon = picture.GetHicon();
                    try { bar.SetOverlayIcon(h, icon, count + " tin chưa xem"); }
                    finally { Win.DestroyIcon(icon); }
                }
            }
            catch (COMException) { } catch (NotImplementedException) { } catch (InvalidCastException) { }
        }

        // anh so dem tin: nen tron do, so trang o giua. Tach rieng de kiem thu duoc.
        public static Bitmap CountPicture(int count, int size)
        {
            // Counts above 99 show as 99+. On a 16-pixel badge, two digits use a 16*0.66 = 10.56
            // pixel bold font. The caller owns the returned bitmap and must dispose it.
            string text = count > 99 ? "99+" : count.ToString();
            // 99+ co 3 ky tu, can nho hon mot chu so
            float scale = text.Length == 1 ? 0.78f : text.Length == 2 ? 0.66f : 0.48f;
            var picture = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(picture))
            using (var font = new Font("Segoe UI", size * scale, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var red = new SolidBrush(Color.FromArgb(214, 30, 30)))
            using (var format = new StringFormat(StringFormat.GenericTypographic)
                { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                format.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The ellipse is half a pixel short, so the antialiased edge stays inside the
                // bitmap.
                g.FillEllipse(red, 0, 0, size - 0.5f, size - 0.5f);
                g.DrawString(text, font, Brushes.White,
                    new RectangleF(0, 0, size, size), format);
            }
            return picture;
        }
    }
}
