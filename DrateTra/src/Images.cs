/*
 * Shapes and pictures every painter shares. FramePath is a rectangle with one corner radius on
 * the left and another on the right, each kept within half the shorter side, and RoundRect is the
 * same radius on all four. DrawRainbowBorder strokes that frame with a rainbow running corner to
 * corner, for the flat theme. DrawShaped paints a picture into a rounded rectangle with smooth
 * edges. Load reads an avatar the picker offers into a bitmap of its own, and Square crops the
 * middle square and scales it to a size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace DrateTra
{
    static class Images
    {
        static readonly Color[] Rainbow =
        {
            Color.FromArgb(239, 68, 68), Color.FromArgb(249, 115, 22), Color.FromArgb(234, 179, 8),
            Color.FromArgb(34, 197, 94), Color.FromArgb(59, 130, 246), Color.FromArgb(99, 102, 241),
            Color.FromArgb(168, 85, 247)
        };

        public static GraphicsPath RoundRect(Rectangle r, int radius)
        {
            return FramePath(r, radius, radius);
        }

        public static GraphicsPath FramePath(RectangleF r, float leftRadius, float rightRadius)
        {
            // Diameters, so a radius larger than half the shorter side still draws a pill.
            float most = Math.Min(r.Width, r.Height);
            float left = Math.Max(0, Math.Min(leftRadius * 2, most));
            float right = Math.Max(0, Math.Min(rightRadius * 2, most));
            GraphicsPath path = new GraphicsPath();
            if (right > 0)
            {
                path.AddArc(r.Right - right, r.Y, right, right, 270, 90);
                path.AddArc(r.Right - right, r.Bottom - right, right, right, 0, 90);
            }
            else path.AddLine(r.Right, r.Y, r.Right, r.Bottom);
            if (left > 0)
            {
                path.AddArc(r.X, r.Bottom - left, left, left, 90, 90);
                path.AddArc(r.X, r.Y, left, left, 180, 90);
            }
            else path.AddLine(r.X, r.Bottom, r.X, r.Y);
            path.CloseFigure();
            return path;
        }

        public static void DrawRainbowBorder(Graphics g, RectangleF r, float width, float leftRadius, float rightRadius)
        {
            // The brush area is one pixel larger all round, so an empty rectangle still gives one.
            RectangleF area = RectangleF.Inflate(r, 1, 1);
            using (GraphicsPath path = FramePath(r, leftRadius, rightRadius))
            using (LinearGradientBrush brush = new LinearGradientBrush(area, Rainbow[0], Rainbow[Rainbow.Length - 1], LinearGradientMode.ForwardDiagonal))
            {
                float[] at = new float[Rainbow.Length];
                for (int i = 0; i < at.Length; i++) at[i] = (float)i / (at.Length - 1);
                brush.InterpolationColors = new ColorBlend { Colors = Rainbow, Positions = at };
                using (Pen pen = new Pen(brush, width)) g.DrawPath(pen, path);
            }
        }

        // The picture is scaled to the rectangle first, so the rounded edge is antialiased and
        // the picture itself keeps its quality.
        public static void DrawShaped(Graphics g, Bitmap image, Rectangle r, int radius)
        {
            using (Bitmap fit = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics f = Graphics.FromImage(fit)) Draw(f, image, new Rectangle(0, 0, r.Width, r.Height), new Rectangle(0, 0, image.Width, image.Height));
                using (GraphicsPath path = RoundRect(r, radius))
                using (TextureBrush brush = new TextureBrush(fit, WrapMode.Clamp))
                {
                    brush.TranslateTransform(r.X, r.Y);
                    SmoothingMode was = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.FillPath(brush, path);
                    g.SmoothingMode = was;
                }
            }
        }

        // A copy that holds no lock on the file. What GDI+ cannot read (WebP, HEIC on most PCs)
        // gives an exception whose message says so.
        public static Bitmap Load(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Bitmap src = new Bitmap(ms)) return new Bitmap(src);
            }
            catch (ArgumentException)
            {
                string kind = Path.GetExtension(file).TrimStart('.').ToUpperInvariant();
                throw new NotSupportedException("Chưa đọc được ảnh dạng " + (kind.Length > 0 ? kind : "này")
                    + ". Hãy lưu ảnh thành PNG hoặc JPG rồi chọn lại.");
            }
        }

        // The middle square of the picture at size x size.
        public static Bitmap Square(Bitmap source, int size)
        {
            int side = Math.Min(source.Width, source.Height);
            Bitmap result = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
                Draw(g, source, new Rectangle(0, 0, size, size), new Rectangle((source.Width - side) / 2, (source.Height - side) / 2, side, side));
            return result;
        }

        // High quality scaling; the flipped wrap keeps the edges from fading to transparent.
        static void Draw(Graphics g, Image image, Rectangle to, Rectangle from)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (ImageAttributes wrap = new ImageAttributes())
            {
                wrap.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(image, to, from.X, from.Y, from.Width, from.Height, GraphicsUnit.Pixel, wrap);
            }
        }
    }
}
