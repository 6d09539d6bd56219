/*
 * The snow of the Noel theme on a started sidebar, through its ApplySnow and SnowStep: another
 * theme stops it and the flakes fall inside the bar's column. SnowLayer.Covered, which the snow and
 * the fireworks ask before they draw, counts the bar as covered only where another program's
 * window lies on top; that program is a picture that ImageMagick's display shows on the same X
 * display. (Mono shows no overlay, so Step never asks it here.) A burst over a window too short for
 * the river still fades out, so the fireworks run out of work.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DrateTra.Tests
{
    [Collection("Sidebar")]
    public class FestiveTests
    {
        // The layer keeps its flakes to itself; the test reads them from its private list.
        private static PointF[] Places(SnowLayer snow)
        {
            var flakes = (System.Collections.Generic.List<SnowLayer.Flake>)NoticePanelTests.Get(snow, "flakes");
            return flakes.Select(f => new PointF(f.X, f.Y)).ToArray();
        }

        // Whether the flakes move while the sidebar's timers run.
        private static bool Falling(SnowLayer snow)
        {
            PointF[] before = Places(snow);
            SidebarTests.Pump(300);
            return !before.SequenceEqual(Places(snow));
        }

        [Fact]
        public void NoelSnowFallsInsideTheBarWhichIsCoveredOnlyUnderAnotherProgram()
        {
            using (TestFolder.Keep(Paths.ThemeFile))
            {
                Sidebar bar = SidebarTests.Started();
                try
                {
                    NoticePanelTests.Call(bar, "ChangeTheme", Theme.Find("dem"));
                    Assert.False(((Timer)NoticePanelTests.Get(bar, "snowTimer")).Enabled);
                    NoticePanelTests.Call(bar, "ChangeTheme", Theme.Find("noel"));
                    SnowLayer snow = (SnowLayer)NoticePanelTests.Get(bar, "barSnow");
                    Assert.True(Falling(snow));
                    Assert.All(Places(snow), p => Assert.True(p.X >= 0 && p.X < bar.Px(92) && p.Y >= 0 && p.Y < bar.Height, p.ToString()));

                    // What the snow and the fireworks ask before they draw: the left half of the bar
                    // under another program's window is covered, the whole bar is not.
                    Rectangle column = new Rectangle(bar.Left, bar.Top, bar.Px(92), bar.Height);
                    using (Process left = Cover(new Rectangle(column.X, column.Y, column.Width / 2, column.Height)))
                    {
                        try
                        {
                            SidebarTests.Until(() => SnowLayer.Covered(new Rectangle(column.X, column.Y, column.Width / 3, column.Height)));
                            Assert.False(SnowLayer.Covered(column));
                        }
                        finally { left.Kill(); }
                    }
                }
                finally { bar.Quit(false); }
            }
        }

        [Fact]
        public void ABurstOverAWindowTooShortForTheRiverFadesOut()
        {
            // The stand-in host gives no window its bounds, so Launch and Step never fire here: the
            // burst and the frames go in through the layer's own Explode and StepFireworks.
            BachDangLayout lay = BachDang.Measure(400, 165, false, 1f);
            Assert.False(lay.Valid);
            using (Form host = new Form())
            using (FireworkLayer fireworks = new FireworkLayer(host, 0, false, 1f, new Random(1)))
            using (Bitmap frame = new Bitmap(400, 165))
            using (Graphics g = Graphics.FromImage(frame))
            {
                NoticePanelTests.Call(fireworks, "Explode", 200f, 80f, new[] { Color.Gold }, false, false);
                Assert.True(fireworks.HasWork);
                // Ten seconds of frames; no spark lives past 2.1 s.
                for (int i = 0; i < 200 && fireworks.HasWork; i++)
                    NoticePanelTests.Call(fireworks, "StepFireworks", g, 400, 165, 0.05f, false, lay);
                Assert.False(fireworks.HasWork);
            }
        }

        private static Process Cover(Rectangle r)
        {
            return Process.Start("display", "-size " + r.Width + "x" + r.Height + " -geometry +" + r.X + "+" + r.Y + " xc:gray");
        }
    }
}
