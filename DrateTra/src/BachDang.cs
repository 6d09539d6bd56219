/*
 * Draws a decorative countdown banner: a script-font title above line art of a skyline, a cable
 * bridge and a river. The art is traced from SVG-style path strings and stroked with gradient pens
 * that fade out at both sides. Measure turns the control size, a narrow flag and a DPI scale into
 * a layout. Draw renders the art once into an ARGB bitmap and reuses it until one of those inputs
 * changes, so repeated paints only copy pixels. The countdown strings are separate static helpers,
 * and the cached bitmap is owned by the instance and freed by ClearCache or Dispose.
 */
using System;
using System.Drawing;

namespace DrateTra
{
    // Đếm ngược 2027 + hình thành phố, cầu và sông.
    class BachDang : IDisposable
    {
        /// <summary>
        /// Kind is Unspecified and subtraction ignores kind, so callers must pass a clock value in
        /// the time zone they mean.
        /// </summary>
        public static readonly DateTime Target2027 = new DateTime(2027, 1, 1, 0, 0, 0);

        /// <summary>
        /// Coordinates are in a 256 by 112 unit art box; ParseSvgPath scales them by the layout's
        /// SvgScale and offsets them to SvgRect. Only uppercase M, L, C and Q commands appear in
        /// these strings.
        /// </summary>
        const string SkylinePath = "M 4 75.4 C 9 75.2, 13.5 75.3, 17 75.1 C 17.2 73.6, 17.4 72.4, 17.8 71.8 C 19.2 71.7, 20.5 71.7, 21.4 71.6 C 21.7 66.2, 22.0 60.5, 22.4 55.6 C 21.8 55.4, 21.5 55.0, 21.6 54.4 C 22.6 54.3, 23.6 54.2, 24.4 54.2 C 24.1 51.4, 24.0 49.0, 24.5 47.4 C 23.9 46.2, 24.6 44.8, 25.8 44.8 C 27.0 44.8, 27.6 46.1, 27.0 47.3 C 28.8 47.4, 30.8 47.0, 32.6 46.2 C 31.2 47.5, 29.4 48.4, 27.5 48.9 C 27.7 50.8, 27.6 52.6, 27.4 54.2 C 28.2 54.2, 29.1 54.3, 29.8 54.5 C 29.9 55.0, 29.6 55.4, 29.1 55.6 C 29.4 60.5, 29.7 66.2, 30.0 71.6 C 31.0 71.7, 32.2 71.7, 33.4 71.9 C 33.7 72.6, 33.9 73.8, 34.1 75.1 C 37.5 75.0, 40.5 75.1, 43.2 75.0 C 43.2 70.5, 43.3 66.2, 43.6 62.6 C 44.1 61.3, 45.8 61.1, 46.7 62.1 C 46.2 62.8, 45.2 62.9, 44.3 62.7 C 44.0 66.2, 43.9 70.6, 43.9 75.0 C 47.5 74.9, 51.0 75.0, 54.5 75.0 C 55.0 67.5, 55.2 60.2, 55.5 53.5 C 58.8 52.8, 62.4 52.7, 65.8 53.2 C 66.1 60.2, 66.2 67.6, 66.3 75.0 C 68.5 75.1, 70.5 74.9, 72.2 75.0 C 71.8 58.0, 73.8 39.0, 78.6 21.8 C 80.5 21.0, 82.8 22.4, 84.4 24.6 C 86.2 28.8, 87.3 33.0, 88.2 37.2 C 92.8 36.8, 97.4 37.0, 100.2 37.8 C 101.0 38.5, 100.6 39.8, 98.8 40.3 C 95.4 41.0, 91.8 41.8, 89.0 43.2 C 90.0 53.8, 90.3 64.5, 89.8 75.0 C 92.2 75.0, 94.4 74.9, 96.2 75.0 C 96.3 68.5, 96.4 62.0, 96.6 56.2 C 99.6 56.0, 102.6 56.0, 105.4 56.3 C 105.5 62.2, 105.6 68.5, 105.7 75.0 C 107.0 75.0, 107.6 74.9, 108.2 74.9 C 108.3 70.5, 108.4 66.2, 108.6 62.4 C 111.2 62.2, 113.8 62.3, 116.2 62.5 C 116.3 66.6, 116.4 70.8, 116.5 75.0 C 119.2 75.1, 121.6 74.9, 124.2 75.0 C 124.3 69.2, 124.4 63.6, 124.6 58.2 Q 126.2 57.9, 127.8 58.0 C 128.0 52.0, 128.1 46.2, 128.3 40.5 Q 129.8 40.2, 131.3 40.3 C 131.5 34.4, 131.6 28.8, 131.8 23.6 Q 133.2 23.3, 134.6 23.3 C 134.8 19.2, 135.0 15.6, 135.4 12.8 C 136.0 11.4, 136.6 10.4, 137.0 9.6 L 137.1 5.5 L 137.4 9.8 C 138.1 11.0, 138.8 12.6, 139.2 14.4 C 139.4 19.8, 139.5 25.4, 139.7 30.6 Q 141.1 30.7, 142.5 30.9 C 142.7 36.8, 142.8 42.6, 143.0 48.2 Q 144.4 48.3, 145.8 48.5 C 146.0 54.4, 146.1 60.4, 146.3 66.2 Q 147.6 66.3, 148.9 66.5 C 149.1 69.4, 149.2 72.2, 149.3 75.0 C 151.0 75.0, 152.5 74.9, 153.8 75.0 C 153.9 71.5, 154.0 68.5, 154.2 66.4 C 156.2 66.2, 158.0 66.3, 159.6 66.6 C 159.7 69.2, 159.8 72.0, 159.9 75.0 C 172.0 72.2, 188.0 68.2, 206.0 67.2 C 203.2 53.5, 199.6 39.2, 195.6 25.8 C 195.3 24.6, 196.8 24.4, 197.6 25.5 C 204.2 41.2, 211.2 57.8, 218.2 75.0 C 216.2 75.1, 214.0 75.1, 212.2 75.0 C 212.8 72.2, 213.4 69.5, 214.0 67.3 C 226.5 67.6, 239.0 69.8, 252.5 73.2";
        const string CablesPath = "M 196.2 28.5 L 166.5 73.2 M 197.4 33.2 L 173.2 71.6 M 198.7 38.0 L 180.0 70.1 M 200.0 42.8 L 186.8 68.9 M 201.1 47.6 L 193.5 68.0 M 202.3 52.4 L 200.0 67.5 M 199.9 31.0 L 240.5 70.5 M 202.6 37.5 L 233.2 69.2 M 205.5 44.5 L 225.2 68.1 M 34.4 73.0 C 40.5 72.9, 47.5 72.9, 54.0 73.0";
        /// <summary>
        /// Begins with a long waterline near y 77, just under the skyline base near y 75, followed
        /// by shorter strokes lower in the river band.
        /// </summary>
        const string RiverPath = "M 7 77.6 C 56 77.2, 118 78.0, 176 77.4 C 204 77.2, 228 77.6, 249 77.3 M 74.0 90.2 C 77.5 92.2, 89.0 92.4, 94.5 90.0 C 92.2 89.2, 89.8 88.8, 87.6 88.6 C 87.2 86.8, 85.2 86.2, 81.2 86.4 C 79.4 86.5, 78.2 87.4, 77.4 88.8 C 76.0 89.1, 74.8 89.6, 74.0 90.2 M 66.5 92.8 Q 82.0 93.7, 100.5 92.7 M 18 83.2 Q 37 82.5, 57 83.4 M 130 82.8 Q 156 83.6, 182 82.6 M 204 84.5 Q 223 83.8, 242 84.6 M 26 98.2 Q 48 99.0, 70 98.0 M 112 96.8 Q 140 96.0, 168 97.0 M 186 99.4 Q 210 100.1, 234 99.2 M 76 105.5 Q 107 104.7, 138 105.6 M 166 106.4 Q 188 107.0, 210 106.2";

        /// <summary>
        /// Rendered art plus the four inputs it was made for; Draw compares them all before reusing
        /// it.
        /// </summary>
        Bitmap cache;
        int cachedWidth, cachedHeight;
        bool cachedNarrow; float cachedScale;

        // Dạng 157d 02:08:48, hoặc 02:08:48 khi còn dưới một ngày.
        public static string CountdownDigits(DateTime now)
        {
            // Drops milliseconds so the text only changes on whole seconds: a time of 23:59:59.900
            // counts as 23:59:59 and leaves exactly 1 second, shown as 00:00:01.
            DateTime n = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            TimeSpan left = Target2027 - n;
            // At or after the target an empty string is returned, which CountdownText turns into
            // its greeting.
            if (left <= TimeSpan.Zero) return "";
            // For example, 1 day, 2 h, 3 min and 4 s left give 1d 02:03:04. Under one day the day
            // part is dropped, so 59 s left give 00:00:59; the invariant culture keeps digits and
            // separators fixed.
            if (left.Days > 0)
                return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}d {1:00}:{2:00}:{3:00}", left.Days, left.Hours, left.Minutes, left.Seconds);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:00}:{1:00}:{2:00}", left.Hours, left.Minutes, left.Seconds);
        }

        public static string CountdownText(DateTime now)
        {
            string d = CountdownDigits(now);
            if (d.Length == 0) return "Happy New Year 2027";
            return "Countdown 2027 · " + d;
        }

        /// <summary>
        /// All sizes are pixels, with scale as the DPI factor. Trace for width 300, height 200, not
        /// narrow, scale 1: margin 6, subtitle band 14, drawW 280, maxH 164. svgScale is
        /// min(280/256, 1) = 1, so the art is 256 by 112 at x 6 + 24/2 = 18 and y 164 - 112 = 52.
        /// The title band is max(14, 20) = 20 tall, starting at 32.
        /// </summary>
        public static BachDangLayout Measure(int width, int height, bool narrow, float scale)
        {
            BachDangLayout m = new BachDangLayout();
            float margin = 6f * scale;
            float subtitleH = (narrow ? 12f : 14f) * scale;
            float drawW = width - margin - subtitleH;
            float maxH = height - (narrow ? 60f : 36f) * scale;
            // Too small an area returns the default layout with Valid false, and Draw then paints
            // nothing; at scale 1 that means under 48 px wide or 130 px high after the reserved
            // bands.
            if (drawW < 48f * scale || maxH < 130f * scale) return m;
            // The art shrinks to fit the width but never grows past the DPI scale.
            float svgScale = Math.Min(drawW / 256f, scale);
            float artW = 256f * svgScale;
            float artH = 112f * svgScale;
            float x = margin + (drawW - artW) / 2f;
            float y = maxH - artH;
            float titleH = Math.Max(14f * scale, 20f * svgScale);
            m.SvgScale = svgScale;
            m.SvgRect = new RectangleF(x, y, artW, artH);
            // The river band starts 75.5 units down and is 36.5 units tall, so it ends exactly at
            // the 112-unit art height.
            m.RiverRect = new RectangleF(x, y + 75.5f * svgScale, artW, 36.5f * svgScale);
            m.TitleHeight = titleH;
            m.TitleTop = y - titleH;
            m.CenterX = x + artW / 2f;
            m.Valid = true;
            return m;
        }

        public void Draw(System.Drawing.Graphics g, int width, int height, bool narrow, float scale)
        {
            BachDangLayout m = Measure(width, height, narrow, scale);
            if (!m.Valid) return;
            // A scale change under 0.001 counts as unchanged, so tiny float differences between
            // paints do not force a re-render.
            if (cache == null || cachedWidth != width || cachedHeight != height ||
                cachedNarrow != narrow || Math.Abs(cachedScale - scale) > 0.001f)
            {
                // Frees the old bitmap before the new one replaces it.
                ClearCache();
                cache = Render(width, height, m, scale);
                cachedWidth = width; cachedHeight = height; cachedNarrow = narrow; cachedScale = scale;
            }
            // Render returns null for a zero or negative size, and then nothing is drawn.
            // Otherwise the bitmap covers the whole control and is placed at its top-left at 1:1.
            if (cache != null) g.DrawImageUnscaled(cache, 0, 0);
        }

        // Render ra Bitmap ARGB. Dùng DrawImageUnscaled để blit 1:1 (không zoom/smooth).
        static Bitmap Render(int width, int height, BachDangLayout lay, float scale)
        {
            if (width <= 0 || height <= 0) return null;
            Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                // The title follows the larger of the DPI and art scales; at both scales 1 it is
                // 13.5 px.
                float titlePx = Math.Max(9.5f * scale, 13.5f * lay.SvgScale);
                using (System.Drawing.Font font = CreateScriptFont(titlePx))
                using (System.Drawing.Brush tb = new System.Drawing.SolidBrush(
                    System.Drawing.Color.FromArgb(202, 228, 212, 162)))
                using (System.Drawing.StringFormat sf = new System.Drawing.StringFormat())
                {
                    sf.Alignment = System.Drawing.StringAlignment.Center;
                    // Centered and aligned to the bottom of its box, so the title sits just above
                    // the art. At scale 1 the box reaches 8 px past each side of the art and 4 px
                    // above TitleTop.
                    sf.LineAlignment = System.Drawing.StringAlignment.Far;
                    System.Drawing.RectangleF tr = new System.Drawing.RectangleF(
                        lay.SvgRect.X - 8 * scale, lay.TitleTop - 4 * scale,
                        lay.SvgRect.Width + 16 * scale, lay.TitleHeight + 2 * scale);
                    g.DrawString("Vietnam 2027", font, tb, tr, sf);
                }

                float sc = lay.SvgScale;
                float ox = lay.SvgRect.X;
                float oy = lay.SvgRect.Y;
                System.Drawing.RectangleF box = new System.Drawing.RectangleF(
                    ox, oy, Math.Max(4, lay.SvgRect.Width), Math.Max(4, lay.SvgRect.Height));

                using (System.Drawing.Drawing2D.GraphicsPath skyline = ParseSvgPath(SkylinePath, ox, oy, sc))
                using (System.Drawing.Drawing2D.LinearGradientBrush sb = SkylineBrush(box, 0.86f))
                using (System.Drawing.Pen sp = new System.Drawing.Pen(sb, Math.Max(0.9f, 1.1f * sc)))
                {
                    sp.StartCap = sp.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    sp.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    g.DrawPath(sp, skyline);
                }
                // The cables use a thinner pen and a lower opacity factor than the skyline, and
                // are drawn after it.
                using (System.Drawing.Drawing2D.GraphicsPath cables = ParseSvgPath(CablesPath, ox, oy, sc))
                using (System.Drawing.Drawing2D.LinearGradientBrush cb = SkylineBrush(box, 0.559f))
                using (System.Drawing.Pen cp = new System.Drawing.Pen(cb, Math.Max(0.65f, 0.72f * sc)))
                {
                    cp.StartCap = cp.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    cp.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    g.DrawPath(cp, cables);
                }
                using (System.Drawing.Drawing2D.GraphicsPath river = ParseSvgPath(RiverPath, ox, oy, sc))
                using (System.Drawing.Drawing2D.LinearGradientBrush rb = RiverBrush(box, 0.86f))
                using (System.Drawing.Pen rp = new System.Drawing.Pen(rb, Math.Max(0.7f, 0.82f * sc)))
                {
                    rp.StartCap = rp.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    rp.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    g.DrawPath(rp, river);
                }
            }
            return bmp;
        }

        public void ClearCache()
        {
            if (cache != null) { cache.Dispose(); cache = null; }
            cachedWidth = cachedHeight = 0;
            cachedScale = 0;
        }

        /// <summary>
        /// GDI+ quietly substitutes another family when the requested one is missing, so Name is
        /// compared to detect that. The second face is asked for at 1.15 times the size, and the
        /// italic serif is the last choice, returned without a check.
        /// </summary>
        static System.Drawing.Font CreateScriptFont(float pixelSize)
        {
            System.Drawing.Font f = new System.Drawing.Font("Segoe Script", pixelSize,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            if (string.Equals(f.Name, "Segoe Script", StringComparison.OrdinalIgnoreCase)) return f;
            f.Dispose();
            f = new System.Drawing.Font("Brush Script MT", pixelSize * 1.15f,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            if (string.Equals(f.Name, "Brush Script MT", StringComparison.OrdinalIgnoreCase)) return f;
            f.Dispose();
            return new System.Drawing.Font("Georgia", pixelSize, System.Drawing.FontStyle.Italic,
                System.Drawing.GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Maps a 0 to 1 opacity to an alpha clamped to 0..255; for example 0.54 × 0.86 = 0.4644
        /// gives 118.
        /// </summary>
        static int Alpha(float a)
        {
            int v = (int)Math.Round(a * 255d);
            if (v < 0) v = 0; else if (v > 255) v = 255;
            return v;
        }

        /// <summary>
        /// Horizontal gradient, at angle 0, across the box: fully transparent at both ends, fading
        /// in over the first 15 percent and out over the last 15 percent. The opacity argument
        /// scales the alpha of every stop.
        /// </summary>
        internal static System.Drawing.Drawing2D.LinearGradientBrush SkylineBrush(
            System.Drawing.RectangleF box, float opacity)
        {
            System.Drawing.Drawing2D.LinearGradientBrush brush =
                new System.Drawing.Drawing2D.LinearGradientBrush(
                    box, System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, 0f);
            System.Drawing.Drawing2D.ColorBlend blend = new System.Drawing.Drawing2D.ColorBlend();
            // Positions and Colors must have the same length, with 0 first and 1 last, or
            // assigning InterpolationColors fails.
            blend.Positions = new float[] { 0f, 0.06f, 0.15f, 0.52f, 0.85f, 0.94f, 1f };
            blend.Colors = new System.Drawing.Color[]
            {
                System.Drawing.Color.FromArgb(0, 0xe5, 0xd3, 0x9c),
                System.Drawing.Color.FromArgb(Alpha(0.54f * opacity), 0xe5, 0xd3, 0x9c),
                System.Drawing.Color.FromArgb(Alpha(0.92f * opacity), 0xe7, 0xd6, 0xa3),
                System.Drawing.Color.FromArgb(Alpha(0.95f * opacity), 0xe2, 0xd5, 0xae),
                System.Drawing.Color.FromArgb(Alpha(0.92f * opacity), 0xd4, 0xdf, 0xef),
                System.Drawing.Color.FromArgb(Alpha(0.54f * opacity), 0xd4, 0xdf, 0xef),
                System.Drawing.Color.FromArgb(0, 0xd4, 0xdf, 0xef)
            };
            brush.InterpolationColors = blend;
            return brush;
        }

        /// <summary>
        /// Same horizontal scheme with five stops: transparent at both ends, peaking at 0.62 times
        /// the opacity in the middle.
        /// </summary>
        internal static System.Drawing.Drawing2D.LinearGradientBrush RiverBrush(
            System.Drawing.RectangleF box, float opacity)
        {
            System.Drawing.Drawing2D.LinearGradientBrush brush =
                new System.Drawing.Drawing2D.LinearGradientBrush(
                    box, System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, 0f);
            System.Drawing.Drawing2D.ColorBlend blend = new System.Drawing.Drawing2D.ColorBlend();
            blend.Positions = new float[] { 0f, 0.10f, 0.5f, 0.9f, 1f };
            blend.Colors = new System.Drawing.Color[]
            {
                System.Drawing.Color.FromArgb(0, 0xd4, 0xdf, 0xef),
                System.Drawing.Color.FromArgb(Alpha(0.55f * opacity), 0xe4, 0xd4, 0xa2),
                System.Drawing.Color.FromArgb(Alpha(0.62f * opacity), 0xd4, 0xdf, 0xef),
                System.Drawing.Color.FromArgb(Alpha(0.52f * opacity), 0xd4, 0xdf, 0xef),
                System.Drawing.Color.FromArgb(0, 0xd4, 0xdf, 0xef)
            };
            brush.InterpolationColors = blend;
            return brush;
        }

        /// <summary>
        /// Converts a path string of absolute commands into a GraphicsPath, mapping each point (x,
        /// y) to (ox + x·s, oy + y·s). cx and cy hold the current point in unscaled units. A
        /// command letter stays active, so number groups with no new letter repeat the last
        /// command.
        /// </summary>
        internal static System.Drawing.Drawing2D.GraphicsPath ParseSvgPath(
            string d, float ox, float oy, float s)
        {
            System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath();
            int i = 0;
            int n = d.Length;
            char cmd = ' ';
            float cx = 0, cy = 0;
            while (i < n)
            {
                SkipSep(d, ref i);
                if (i >= n) break;
                char ch = d[i];
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                {
                    cmd = ch;
                    i++;
                }
                if (cmd == 'M')
                {
                    float x = ReadFloat(d, ref i);
                    float y = ReadFloat(d, ref i);
                    // StartFigure keeps the new subpath from joining the previous one; as in SVG,
                    // pairs after M with no new letter are drawn as lines.
                    p.StartFigure();
                    cx = x; cy = y;
                    cmd = 'L';
                }
                else if (cmd == 'L')
                {
                    float x = ReadFloat(d, ref i);
                    float y = ReadFloat(d, ref i);
                    p.AddLine(ox + cx * s, oy + cy * s, ox + x * s, oy + y * s);
                    cx = x; cy = y;
                }
                else if (cmd == 'C')
                {
                    float x1 = ReadFloat(d, ref i);
                    float y1 = ReadFloat(d, ref i);
                    float x2 = ReadFloat(d, ref i);
                    float y2 = ReadFloat(d, ref i);
                    float x = ReadFloat(d, ref i);
                    float y = ReadFloat(d, ref i);
                    p.AddBezier(
                        ox + cx * s, oy + cy * s,
                        ox + x1 * s, oy + y1 * s,
                        ox + x2 * s, oy + y2 * s,
                        ox + x * s, oy + y * s);
                    cx = x; cy = y;
                }
                else if (cmd == 'Q')
                {
                    float x1 = ReadFloat(d, ref i);
                    float y1 = ReadFloat(d, ref i);
                    float x = ReadFloat(d, ref i);
                    float y = ReadFloat(d, ref i);
                    // Quadratic to cubic: each cubic control lies two thirds of the way from an
                    // end point toward the quadratic control. For start (0,0), control (3,0) and
                    // end (3,3), c1 is (2,0) and c2 is (3,1).
                    float c1x = cx + 2f / 3f * (x1 - cx);
                    float c1y = cy + 2f / 3f * (y1 - cy);
                    float c2x = x + 2f / 3f * (x1 - x);
                    float c2y = y + 2f / 3f * (y1 - y);
                    p.AddBezier(
                        ox + cx * s, oy + cy * s,
                        ox + c1x * s, oy + c1y * s,
                        ox + c2x * s, oy + c2y * s,
                        ox + x * s, oy + y * s);
                    cx = x; cy = y;
                }
                else
                {
                    // Letters other than M, L, C and Q draw nothing and are passed over one
                    // character at a time.
                    i++;
                }
            }
            return p;
        }

        static void SkipSep(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == ',' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n'))
                i++;
        }

        /// <summary>
        /// Reads an optional sign, then digits and dots. When no number is at the cursor it returns
        /// 0, and a lone sign also parses as 0.
        /// </summary>
        static float ReadFloat(string s, ref int i)
        {
            SkipSep(s, ref i);
            int start = i;
            if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
            while (i < s.Length && ((s[i] >= '0' && s[i] <= '9') || s[i] == '.')) i++;
            if (i <= start) return 0;
            float v;
            if (!float.TryParse(s.Substring(start, i - start),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v))
                return 0;
            return v;
        }

        /// <summary>
        /// Only the cached bitmap needs freeing; the instance stays usable, and the next Draw
        /// renders again.
        /// </summary>
        public void Dispose()
        {
            ClearCache();
        }
    }
}
