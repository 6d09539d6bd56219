/*
 * The festive layers: a SnowLayer's flakes over a shown window, and SnowLayer.Covered, which the
 * snow and the fireworks ask before they draw. Another program's window is a picture that
 * ImageMagick's display shows on the same X display.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DrateTra.Tests
{
    public class FestiveTests
    {
        private static Form Shown(Rectangle bounds)
        {
            Form host = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false, Bounds = bounds };
            host.Show();
            Application.DoEvents();
            return host;
        }

        // The layer keeps its flakes to itself; the test reads them from its private list.
        private static PointF[] Places(SnowLayer snow)
        {
            var flakes = (System.Collections.Generic.List<SnowLayer.Flake>)typeof(SnowLayer)
                .GetField("flakes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(snow);
            return flakes.Select(f => new PointF(f.X, f.Y)).ToArray();
        }

        [Fact]
        public void FlakesStayInsideTheirWindowAndRestWhenHidden()
        {
            using (Form host = Shown(new Rectangle(40, 30, 300, 420)))
            {
                // Capped at 120 pixels, as the bar's layer is capped at the bar's width.
                SnowLayer snow = new SnowLayer(host, 120, 1f);
                Bitmap[] sprites = SnowLayer.Sprites(1f);
                int width = Math.Min(120, host.Width), height = host.Height;
                PointF[] before = null;
                for (int i = 0; i < 300; i++)
                {
                    snow.Step(true, 0.1f, sprites);
                    PointF[] now = Places(snow);
                    Assert.NotEmpty(now);
                    Assert.All(now, p => Assert.True(p.X >= 0 && p.X < width && p.Y >= 0 && p.Y < height, p.ToString()));
                    if (before != null) Assert.NotEqual(before, now);
                    before = now;
                }

                for (int i = 0; i < 10; i++) snow.Step(false, 0.1f, sprites);
                host.Hide();
                for (int i = 0; i < 10; i++) snow.Step(true, 0.1f, sprites);
                Assert.Equal(before, Places(snow));
                snow.Dispose();
            }
        }

        [Fact]
        public void CoveredOnlyWhereAnotherProgramsWindowLiesOnTop()
        {
            using (Form host = Shown(new Rectangle(500, 60, 200, 300)))
            using (Process left = Cover(new Rectangle(480, 40, 120, 340)))
            {
                try
                {
                    Assert.False(SnowLayer.Covered(new Rectangle(100, 60, 200, 300)));
                    // The left half goes under the other program; the right quarters still show this one.
                    Assert.True(Becomes(() => SnowLayer.Covered(new Rectangle(500, 60, 90, 300))));
                    Assert.False(SnowLayer.Covered(host.Bounds));
                    using (Process right = Cover(new Rectangle(600, 40, 120, 340)))
                    {
                        try { Assert.True(Becomes(() => SnowLayer.Covered(host.Bounds))); }
                        finally { right.Kill(); }
                    }
                }
                finally { left.Kill(); }
            }
        }

        private static Process Cover(Rectangle r)
        {
            return Process.Start("display", "-size " + r.Width + "x" + r.Height + " -geometry +" + r.X + "+" + r.Y + " xc:gray");
        }

        // The other program's window shows up a moment after it starts.
        private static bool Becomes(Func<bool> check)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!check())
            {
                if (waited.Elapsed.TotalSeconds > 15) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
