/*
 * Lets snow fall over one window: the sidebar's bar and the notice panel each have a layer. The
 * caller builds the flake pictures once with Sprites and calls Step on every frame with the seconds
 * since the last one. Step spreads flakes over the window's area, moves them down with a slow sway
 * and draws them into an Overlay shown above the window. A flake that leaves the bottom comes back
 * at the top and one that drifts off a side comes in at the other, so every flake stays inside the
 * window. While the window is hidden, or covered by other programs' windows, nothing moves.
 * Covered, which the fireworks ask as well, looks at what lies on top of a few points of the area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace DrateTra
{
    internal class SnowLayer : IDisposable
    {
        internal class Flake
        {
            public float X, Y;
            /// <summary>
            /// Falling speed and sway in pixels per second; the sway's phase turns at Turn radians
            /// per second.
            /// </summary>
            public float Speed, Sway, Phase, Turn;
            public int Sprite;
        }

        // Design sizes of the flake pictures, from a speck to a large soft flake.
        private static readonly float[] FlakeSizes = { 3f, 4f, 5.5f, 7f };
        private static readonly int OwnPid = Process.GetCurrentProcess().Id;
        // Shared by both layers, so the bar and the panel don't get the same pattern.
        private static readonly Random random = new Random();

        private readonly Form host;
        /// <summary>
        /// When positive, caps the width snowed on, as the bar's part of the sidebar window.
        /// </summary>
        private readonly int widest;
        private readonly float scale;
        private readonly List<Flake> flakes = new List<Flake>();
        /// <summary>
        /// The area the flakes are spread over; a new size moves them to the same relative places.
        /// </summary>
        private Size area;
        private Overlay overlay;
        /// <summary>
        /// Frames left before the covered test runs again, so it is not made on every frame.
        /// </summary>
        private int look;
        private bool covered;

        public SnowLayer(Form host, int widest, float scale)
        {
            this.host = host;
            this.widest = widest;
            this.scale = scale;
        }

        /// <summary>
        /// One picture per flake size: a soft white disc fading out to its rim, around a faint
        /// blue edge that keeps it visible over white cards.
        /// </summary>
        public static Bitmap[] Sprites(float scale)
        {
            Bitmap[] sprites = new Bitmap[FlakeSizes.Length];
            for (int i = 0; i < sprites.Length; i++)
            {
                int size = Math.Max(2, (int)Math.Ceiling(FlakeSizes[i] * scale));
                Bitmap b = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(b))
                using (GraphicsPath disc = new GraphicsPath())
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    disc.AddEllipse(0, 0, size, size);
                    using (Brush edge = new SolidBrush(Color.FromArgb(90, 176, 198, 228))) g.FillPath(edge, disc);
                    using (PathGradientBrush glow = new PathGradientBrush(disc))
                    {
                        glow.CenterColor = Color.FromArgb(245, 255, 255, 255);
                        glow.SurroundColors = new[] { Color.FromArgb(40, 255, 255, 255) };
                        g.FillPath(glow, disc);
                    }
                }
                sprites[i] = b;
            }
            return sprites;
        }

        public void Step(bool shown, float dt, Bitmap[] sprites)
        {
            Rectangle bounds = shown ? HostBounds() : Rectangle.Empty;
            // Hidden, or a window with no size: the overlay goes and the flakes stay where they are.
            if (bounds.Width <= 0 || bounds.Height <= 0) { Hide(); return; }
            // A newly shown overlay draws at once; after that coverage is checked every 21 frames,
            // and a covered window gets no moves and no drawing until it shows again.
            bool created = overlay == null || !overlay.Visible;
            if (created || --look < 0)
            {
                look = 20;
                covered = !created && Covered(bounds);
            }
            if (covered) return;

            Spread(bounds.Size, sprites.Length);
            Fall(dt);

            if (overlay == null) overlay = new Overlay();
            bool fresh;
            Graphics g = overlay.Canvas(bounds.Size, out fresh);
            g.Clear(Color.Transparent);
            foreach (Flake f in flakes)
            {
                Bitmap b = sprites[f.Sprite % sprites.Length];
                g.DrawImage(b, new Rectangle((int)(f.X - b.Width / 2f), (int)(f.Y - b.Height / 2f), b.Width, b.Height));
            }
            if (created)
            {
                overlay.Bounds = bounds;
                overlay.Show(host);
            }
            overlay.Present(bounds.Location);
        }

        private Rectangle HostBounds()
        {
            if (!host.IsHandleCreated || !host.Visible) return Rectangle.Empty;
            Rectangle bounds = host.Bounds;
            if (widest > 0) bounds.Width = Math.Min(bounds.Width, widest);
            return bounds;
        }

        // One flake per 48 × 48 design pixels, at least 4 and at most 160.
        private void Spread(Size size, int kinds)
        {
            if (size == area) return;
            foreach (Flake f in flakes)
            {
                f.X = Wrap(f.X * size.Width / area.Width, size.Width);
                f.Y = Wrap(f.Y * size.Height / area.Height, size.Height);
            }
            float cell = 48f * scale;
            int want = Math.Max(4, Math.Min(160, (int)(size.Width * (float)size.Height / (cell * cell))));
            if (flakes.Count > want) flakes.RemoveRange(want, flakes.Count - want);
            while (flakes.Count < want)
            {
                int kind = random.Next(kinds);
                flakes.Add(new Flake {
                    X = (float)random.NextDouble() * size.Width,
                    Y = (float)random.NextDouble() * size.Height,
                    // Bigger flakes fall faster, 16 to 53 pixels a second at scale 1, so the
                    // small ones read as farther away.
                    Speed = (16f + 9f * kind + (float)random.NextDouble() * 10f) * scale,
                    Sway = (6f + (float)random.NextDouble() * 8f) * scale,
                    Phase = (float)(random.NextDouble() * Math.PI * 2),
                    Turn = 0.8f + (float)random.NextDouble() * 0.8f,
                    Sprite = kind
                });
            }
            area = size;
        }

        private void Fall(float dt)
        {
            foreach (Flake f in flakes)
            {
                f.Phase += f.Turn * dt;
                f.X = Wrap(f.X + (float)Math.Cos(f.Phase) * f.Sway * dt, area.Width);
                f.Y = Wrap(f.Y + f.Speed * dt, area.Height);
            }
        }

        // Into 0 ≤ v < size: 95 in a width of 92 gives 3, and −2 gives 90.
        private static float Wrap(float v, int size)
        {
            v %= size;
            if (v < 0) v += size;
            // Adding size to a tiny negative v can round up to size itself.
            return v < size ? v : 0f;
        }

        /// <summary>
        /// Whether other programs' windows lie over the area: the window on top at the centre and
        /// at the middle of each quarter belongs to another program. A point with this program's
        /// window, or with no window at all, leaves the area uncovered. Overlays let the mouse
        /// through, so they are never the one found.
        /// </summary>
        public static bool Covered(Rectangle bounds)
        {
            for (int i = 0; i < 5; i++)
            {
                // i = 0..3 are the quarters' middles, at 1/4 and 3/4 of each side; i = 4 the centre.
                int fx = i == 4 ? 2 : 1 + (i % 2) * 2, fy = i == 4 ? 2 : 1 + (i / 2) * 2;
                IntPtr h = Win.WindowFromPoint(new Point(bounds.X + bounds.Width * fx / 4, bounds.Y + bounds.Height * fy / 4));
                if (h == IntPtr.Zero || Win.PidOf(h) == OwnPid) return false;
            }
            return true;
        }

        public void Hide()
        {
            if (overlay != null && overlay.Visible) overlay.Hide();
        }

        public void Dispose()
        {
            if (overlay != null) { overlay.Dispose(); overlay = null; }
        }
    }
}
