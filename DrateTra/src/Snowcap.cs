/*
 * Paints the Noel lid with GDI+: Snowcap.Roof lays a band of snow along a window's top edge,
 * heaped into mounds above it with icicles hanging below, as Tinsel.Roof lays the New Year cord.
 * The shapes come from fixed per-index patterns, so a lid redrawn at the same width looks the same.
 * Like Pine's snow, everything is filled twice: a pale blue copy grown by about a pixel first,
 * then the white snow over it, so the lid keeps an edge against a light window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DrateTra
{
    internal static class Snowcap
    {
        // top is where the window's top edge lies on the canvas; the mounds rise up to about
        // 5 × scale above it, so the caller leaves that much room.
        public static void Roof(Graphics g, int width, int top, float scale)
        {
            // Below 12 pixels there is no room for even one mound, so nothing is drawn.
            if (width < 12) return;
            SmoothingMode oldSmoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = scale;
            List<GraphicsPath> shapes = new List<GraphicsPath>();

            // The band: from 2 units above the edge to 3 below it, inset one unit at each end.
            shapes.Add(Images.RoundRect(Rectangle.Round(new RectangleF(s, top - 2 * s, width - 2 * s, 5 * s)),
                Math.Max(1, (int)(2.5f * s))));

            // Mounds about 9 units apart, radius 2.8 to 4.3 units, shifted up to 1.6 units
            // sideways. Their centres sit 0.6 units above the edge, so the tallest reaches 4.9
            // units above it.
            int mounds = Math.Max(1, (int)Math.Round((width - 4 * s) / (9 * s)));
            float step = (width - 4 * s) / mounds;
            for (int i = 0; i < mounds; i++)
            {
                float r = (2.8f + (i * 7 % 4) * 0.5f) * s;
                float cx = 2 * s + step * (i + 0.5f) + ((i * 3 % 5) - 2) * 0.8f * s;
                GraphicsPath mound = new GraphicsPath();
                mound.AddEllipse(cx - r, top - 0.6f * s - r, 2 * r, 2 * r);
                shapes.Add(mound);
            }

            // Icicles about 16 units apart, 3 units wide and 3 to 7.8 units long, hanging from the
            // band's lower side.
            int icicles = Math.Max(1, (int)((width - 8 * s) / (16 * s)));
            for (int j = 0; j < icicles; j++)
            {
                float x = 4 * s + (width - 8 * s) * (j + 0.5f) / icicles + ((j * 5 % 3) - 1) * 2 * s;
                float length = (3 + (j * 7 % 5) * 1.2f) * s;
                GraphicsPath icicle = new GraphicsPath();
                icicle.AddPolygon(new[] { new PointF(x - 1.5f * s, top + 2 * s), new PointF(x + 1.5f * s, top + 2 * s), new PointF(x, top + 2 * s + length) });
                shapes.Add(icicle);
            }

            float grow = Math.Max(1, 0.8f * s);
            using (Brush rim = new SolidBrush(Color.FromArgb(170, 176, 198, 228)))
            using (Pen rimPen = new Pen(Color.FromArgb(170, 176, 198, 228), 2 * grow) { LineJoin = LineJoin.Round })
            using (Brush snow = new SolidBrush(Color.White))
            {
                // Every rim comes before any snow, so no rim line is left across the white where
                // two shapes overlap.
                foreach (GraphicsPath p in shapes) { g.FillPath(rim, p); g.DrawPath(rimPen, p); }
                foreach (GraphicsPath p in shapes) g.FillPath(snow, p);
            }
            foreach (GraphicsPath p in shapes) p.Dispose();
            g.SmoothingMode = oldSmoothing;
        }
    }
}
