/*
 * Draws the festive decorations. Pine paints a tree scaled to any rectangle from a 96-unit design
 * grid. Its snow level comes from one stopwatch: full until shaken, zero while the dropped snow
 * animates away, then regrowing linearly. Its timer only asks the owner to repaint through the
 * callback, quickly during the fall, then every few seconds until regrowth ends. Gift paints a
 * striped red ribbon band and a bow made of wings, tails and a knot, using a shared routine that
 * fills a shape, overlays a clipped weave and outlines it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrateTra
{
    // Cay thong phu tuyet: rung thi tuyet roi het, roi phu lai dan trong 300 giay. Chi ve.
    internal class Pine : IDisposable
    {
        /// <summary>
        /// Snow rises linearly from 0 to full over this many seconds, counted from the start of the
        /// fall.
        /// </summary>
        internal const double RegrowSeconds = 300;
        const double FallSeconds = 1.4;
        const float Apex = 14.5f;   // dinh tang la tren cung

        /// <summary>
        /// Supplied by the owner; called on every tick and shake, and expected to cause a repaint
        /// that calls Draw.
        /// </summary>
        readonly Action repaint;
        readonly Timer timer = new Timer();
        readonly System.Diagnostics.Stopwatch since = new System.Diagnostics.Stopwatch();
        float dropped;              // phan tuyet vua roi ra, giu cho hoat canh

        public Pine(Action repaint)
        {
            this.repaint = repaint;
            timer.Tick += delegate { Tick(); };
        }

        /// <summary>
        /// True only during the first 1.4 s after a shake; a stopwatch that has never started means
        /// there has been no shake yet.
        /// </summary>
        bool Falling { get { return since.IsRunning && since.Elapsed.TotalSeconds < FallSeconds; } }

        /// <summary>
        /// Clamped to 0..1, e.g. 150 s gives 0.5 and anything past 300 s gives 1.
        /// </summary>
        internal static float Regrown(double seconds)
        {
            return (float)Math.Max(0, Math.Min(1, seconds / RegrowSeconds));
        }

        internal float Snow
        {
            get
            {
                // Full snow until the first shake. During the fall it is zero, so the resting
                // lumps vanish while the falling copies animate.
                if (!since.IsRunning) return 1f;
                return Falling ? 0f : Regrown(since.Elapsed.TotalSeconds);
            }
        }

        public void Shake()
        {
            // Regrowth counts from the previous shake, so another shake needs at least 45 s (0.15
            // × 300). During the fall Snow is 0 and the shake is ignored.
            float current = Snow;
            if (current < 0.15f) return;            // chua du tuyet de roi ra
            // The amount shaken off sizes the falling lumps, and Restart starts both the fall and
            // the regrowth clock.
            dropped = current;
            since.Restart();
            // 40 ms ticks animate the fall, and Tick slows them once the fall ends.
            timer.Interval = 40; timer.Start();
            repaint();
        }

        void Tick()
        {
            if (!Falling) timer.Interval = 3000;    // ve thua hon khi cay nam yen
            if (since.Elapsed.TotalSeconds >= RegrowSeconds) timer.Stop();      // phu kin, thoi ve
            repaint();
        }

        public void Draw(Graphics g, Rectangle r)
        {
            // u maps the 96-unit design height onto the rectangle, and everything is centered
            // horizontally on cx. The star and its glow sit at starY.
            float u = r.Height / 96f;
            float cx = r.X + r.Width / 2f, cy = r.Y, starY = cy + 11 * u;

            // Quang vang sau ngoi sao
            using (GraphicsPath glow = new GraphicsPath())
            {
                glow.AddEllipse(cx - 15 * u, starY - 15 * u, 30 * u, 30 * u);
                using (PathGradientBrush brush = new PathGradientBrush(glow))
                {
                    brush.CenterColor = Color.FromArgb(190, 255, 232, 150);
                    brush.SurroundColors = new[] { Color.FromArgb(0, 255, 232, 150) };
                    g.FillPath(brush, glow);
                }
            }

            // Than cay + tang la + qua chau
            using (Brush trunk = new SolidBrush(Color.FromArgb(126, 80, 46))) g.FillRectangle(trunk, cx - 5 * u, cy + 80 * u, 10 * u, 15 * u);

            // Each row is the top y, bottom y and half width of a triangle. The bottom tier is
            // drawn first so higher tiers overlap lower ones.
            float[,] tiers = { { 40, 84, 31 }, { 27, 65, 25 }, { Apex, 45, 17 } };
            using (Brush leaf = new SolidBrush(Color.FromArgb(36, 128, 74)))
                for (int t = 0; t < 3; t++)
                {
                    float top = cy + tiers[t, 0] * u, bottom = cy + tiers[t, 1] * u, half = tiers[t, 2] * u;
                    g.FillPolygon(leaf, new[] { new PointF(cx, top), new PointF(cx + half, bottom), new PointF(cx - half, bottom) });
                }

            // Bulb centers as x offset and y; even indexes are gold and odd ones red.
            float[,] bulbs = { { -13, 74 }, { 12, 71 }, { 1, 55 }, { -6, 35 } };
            using (Brush a = new SolidBrush(Color.FromArgb(255, 208, 82)), b = new SolidBrush(Color.FromArgb(226, 52, 62)))
                for (int k = 0; k < 4; k++) g.FillEllipse(k % 2 == 0 ? a : b, cx + (bulbs[k, 0] - 3.5f) * u, cy + (bulbs[k, 1] - 3.5f) * u, 7 * u, 7 * u);

            // Resting snow is drawn in place (t = 0) at the current size. During the fall a second
            // set moves away, sized by the amount dropped. Presents and the star come last so they
            // cover the snow.
            float amount = Snow;
            if (amount > 0) Lumps(g, r, amount, 0);
            if (Falling) Lumps(g, r, dropped, (float)since.Elapsed.TotalSeconds);

            Present(g, cx - 33 * u, cy + 85 * u, 18 * u, 15 * u, Color.FromArgb(76, 170, 96), Color.FromArgb(224, 44, 52), u);
            Present(g, cx + 11 * u, cy + 83 * u, 21 * u, 17 * u, Color.FromArgb(255, 246, 236), Color.FromArgb(224, 44, 52), u);
            Present(g, cx - 11 * u, cy + 90 * u, 14 * u, 11 * u, Color.FromArgb(248, 190, 62), Color.FromArgb(36, 128, 74), u);
            Star(g, cx, starY, u);
        }

        // Ngoi sao vang 5 canh tren dinh cay
        static void Star(Graphics g, float x, float y, float u)
        {
            using (Brush fill = new SolidBrush(Color.FromArgb(255, 204, 66)))
            using (Brush shine = new SolidBrush(Color.FromArgb(255, 236, 158)))
            using (Pen edge = new Pen(Color.FromArgb(224, 150, 34), Math.Max(1f, 0.8f * u)) { LineJoin = LineJoin.Round })
            {
                PointF[] points = FivePoints(x, y, 10.5f * u);
                g.FillPolygon(fill, points); g.DrawPolygon(edge, points);
                g.FillPolygon(shine, FivePoints(x, y, 5.5f * u));
            }
        }

        /// <summary>
        /// Ten vertices alternate between the full radius and 45% of it, 36° apart, starting
        /// straight up at −90°, to form a five-pointed star.
        /// </summary>
        static PointF[] FivePoints(float x, float y, float radius)
        {
            PointF[] points = new PointF[10];
            for (int k = 0; k < 10; k++)
            {
                double angle = k * Math.PI / 5 - Math.PI / 2;
                float reach = k % 2 == 0 ? radius : radius * 0.45f;
                points[k] = new PointF(x + reach * (float)Math.Cos(angle), y + reach * (float)Math.Sin(angle));
            }
            return points;
        }

        static void Present(Graphics g, float x, float y, float w, float h, Color box, Color ribbon, float u)
        {
            // lip is the lid depth, 28% of the box height. A faint shadow strip sits just below
            // it, and the lid overhangs the box by u on each side.
            float mid = x + w / 2f, lip = h * .28f;
            using (Brush a = new SolidBrush(box))
            using (Brush b = new SolidBrush(ribbon))
            {
                using (Brush shade = new SolidBrush(Color.FromArgb(45, 40, 0, 0)))
                {
                    g.FillRectangle(a, x, y, w, h);
                    g.FillRectangle(shade, x, y + lip, w, 1.5f * u);
                    g.FillRectangle(a, x - u, y, w + 2 * u, lip);          // nap rong hon hop
                    g.FillRectangle(b, mid - 1.6f * u, y, 3.2f * u, h);    // day
                    g.FillEllipse(b, mid - 5.5f * u, y - 3.5f * u, 6 * u, 4.5f * u);   // no
                    // The two ribbon loops sit left and right of mid and overlap it by half a
                    // unit.
                    g.FillEllipse(b, mid - .5f * u, y - 3.5f * u, 6 * u, 4.5f * u);
                }
            }
        }

        static void Lumps(Graphics g, Rectangle r, float size, float t)
        {
            float u = r.Height / 96f, cx = r.X + r.Width / 2f;
            for (int pass = 0; pass < 2; pass++)            // vien xanh ben duoi, tuyet trang ben tren
                for (int k = 0; k < Lump.GetLength(0); k++)
                {
                    // Each lump starts falling after its own delay of (k·7 mod 10)·0.03 s, which
                    // ranges from 0 to 0.27 s, and lag is the time since then. A lump is fully
                    // faded after 1 s of lag.
                    float lag = Math.Max(0, t - (k * 7 % 10) * .03f);
                    int alpha = (int)(255 * Math.Max(0, 1 - lag));
                    if (alpha == 0) continue;
                    // While falling, x drifts by (k·5 mod 7 − 3)·6 units per second of lag and y
                    // drops by 130·lag². For example, k = 1 at t = 0.71 s has lag 0.5 and alpha
                    // 127, drifts 6 units right and drops 32.5 units.
                    float x = cx + (Lump[k, 0] + ((k * 5 % 7) - 3) * 6 * lag) * u;
                    float y = r.Y + (Lump[k, 1] + 130 * lag * lag) * u;
                    // Radius scales with size, so thin snow gives small lumps. The first pass is
                    // at least one pixel larger and tinted blue at two-thirds opacity, which
                    // outlines the white second pass.
                    float rr = Lump[k, 2] * size * u + (pass == 0 ? Math.Max(1, .8f * u) : 0);
                    Color color = pass == 0 ? Color.FromArgb(alpha * 2 / 3, 176, 198, 228) : Color.FromArgb(alpha, 255, 255, 255);
                    using (Brush b = new SolidBrush(color)) g.FillEllipse(b, x - rr, y - rr, 2 * rr, 2 * rr);
                }
        }

        public void Dispose() { timer.Dispose(); }

        /// <summary>
        /// Rows are x offset from the center, y from the top and radius, in design units. The three
        /// groups sit near the bottoms of the three tiers (84, 65 and 45).
        /// </summary>
        static readonly float[,] Lump = { { -28, 83, 3 }, { -21, 81, 4.5f }, { -13, 82, 3.5f }, { -5, 80, 4.5f }, { 4, 82, 3.5f },
            { 12, 80, 4.5f }, { 20, 82, 4 }, { 28, 83, 3 }, { -22, 63, 3 }, { -15, 61, 4.5f }, { -7, 62, 3.5f },
            { 1, 60, 4 }, { 9, 62, 3.5f }, { 16, 61, 4.5f }, { 22, 63, 3 }, { -15, 43, 3 }, { -8, 41, 4 }, { 0, 42, 3.5f }, { 8, 41, 4 }, { 15, 43, 3 } };
    }

    // Ruy bang do va no qua.
    internal static class Gift
    {
        static readonly Color Red = Color.FromArgb(212, 40, 46), RedDark = Color.FromArgb(132, 14, 24), Gold = Color.FromArgb(255, 208, 112);
        static readonly Color Green = Color.FromArgb(76, 170, 96), GreenDark = Color.FromArgb(24, 92, 48);

        public static void Band(Graphics g, Rectangle r)
        {
            // Draws a translucent shadow a fifth of the band's height just below the band, then
            // the red band itself. Over it come vertical stripes, half a period wide every max(4,
            // height/2) pixels, a horizontal stripe over the middle quarter, and gold lines along
            // both edges.
            using (Brush shade = new SolidBrush(Color.FromArgb(45, 40, 0, 0))) g.FillRectangle(shade, r.X, r.Bottom, r.Width, r.Height / 5);
            using (Brush red = new SolidBrush(Red)) g.FillRectangle(red, r);
            using (Brush stripe = new SolidBrush(Color.FromArgb(50, 255, 190, 170)))
            {
                int period = Math.Max(4, r.Height / 2);
                for (int x = r.X; x < r.Right; x += period) g.FillRectangle(stripe, x, r.Y, period / 2, r.Height);
                g.FillRectangle(stripe, r.X, r.Y + r.Height * 3 / 8, r.Width, r.Height / 4);
            }
            using (Pen gold = new Pen(Gold, Math.Max(1, r.Height / 14f)))
            {
                g.DrawLine(gold, r.X, r.Y + 1, r.Right, r.Y + 1);
                g.DrawLine(gold, r.X, r.Bottom - 2, r.Right, r.Bottom - 2);
            }
        }

        public static void Bow(Graphics g, float cx, float cy, float u)
        {
            // at maps bow design units, measured from the knot center, to device points, so the
            // whole bow scales with u.
            Func<float, float, PointF> at = (x, y) => new PointF(cx + x * u, cy + y * u);

            // side −1 and 1 mirror each shape. The wings are drawn first, the green tails over
            // them, and the knot last on top.
            for (int side = -1; side <= 1; side += 2)
            {
                using (GraphicsPath wing = new GraphicsPath())
                {
                    wing.AddPolygon(new[] { at(side * 2, 0), at(side * 18, 4), at(side * 42, 40), at(side * 29, 38), at(side * 25, 47), at(side * 2, 10) });
                    Cloth(g, wing, Red, RedDark, u);
                }
            }

            for (int side = -1; side <= 1; side += 2)
            using (GraphicsPath tail = new GraphicsPath())
            using (GraphicsPath shadow = new GraphicsPath())
            using (Brush fold = new SolidBrush(Color.FromArgb(165, GreenDark)))
            {
                // Each tail is a closed loop of two Bézier curves running out to x = 62 units and
                // back. The darker shadow path inside it suggests a fold.
                tail.AddBezier(at(side * 6, -6), at(side * 24, -30), at(side * 62, -38), at(side * 62, -10));
                tail.AddBezier(at(side * 62, -10), at(side * 62, 18), at(side * 30, 18), at(side * 6, 6));
                tail.CloseFigure(); Cloth(g, tail, Green, GreenDark, u);
                shadow.AddBezier(at(side * 7, -3), at(side * 22, -15), at(side * 42, -15), at(side * 44, -6));
                shadow.AddBezier(at(side * 44, -6), at(side * 34, 2), at(side * 22, 3), at(side * 7, 3));
                shadow.CloseFigure(); g.FillPath(fold, shadow);
            }

            Rectangle body = Rectangle.Round(new RectangleF(cx - 10 * u, cy - 11 * u, 20 * u, 22 * u));
            // The corner radius is 7 units, but never less than 2 pixels.
            using (GraphicsPath knot = Images.RoundRect(body, Math.Max(2, (int)(7 * u)))) Cloth(g, knot, Red, RedDark, u);
        }

        // To nen, ke soc det trong hinh dang cho truoc, roi ve vien
        static void Cloth(Graphics g, GraphicsPath shape, Color fill, Color edge, float u)
        {
            using (Brush b = new SolidBrush(fill)) g.FillPath(b, shape);
            // The clip is saved and restored so the weave stays inside this shape and later
            // drawing is not clipped. The outline is drawn after restoring, so the clip does not
            // cut off the outer half of the stroke.
            GraphicsState state = g.Save(); g.SetClip(shape, CombineMode.Intersect);
            RectangleF box = shape.GetBounds();
            using (Brush weave = new SolidBrush(Color.FromArgb(55, edge)))
            {
                // Bars 5 units wide every 10 units, in both directions across the shape's bounds,
                // form the weave.
                for (float x = box.X; x < box.Right; x += 10 * u) g.FillRectangle(weave, x, box.Y, 5 * u, box.Height);
                for (float y = box.Y; y < box.Bottom; y += 10 * u) g.FillRectangle(weave, box.X, y, box.Width, 5 * u);
            }
            g.Restore(state);
            using (Pen pen = new Pen(edge, Math.Max(1, 1.3f * u))) g.DrawPath(pen, shape);
        }
    }
}
