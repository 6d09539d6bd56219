/*
 * The start and the sidebar it opens: a second start while the app's mutex is held, the welcome
 * page beside the bar with the notice panel after it, a tab's unread badge, the unit moved, sized,
 * maximized and minimized as one, and the close question. Every test starts its own sidebar in the
 * run's test folder and ends it through Quit, so nothing asks. The class is the "Sidebar"
 * collection, which runs alone: the forms and the mouse of one test must not meet another's.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DrateTra.Tests
{
    [CollectionDefinition("Sidebar", DisableParallelization = true)]
    public class SidebarCollection { }

    [Collection("Sidebar")]
    public class SidebarTests
    {
        internal static Sidebar Started()
        {
            Sidebar bar = TakesItsWindows(new Sidebar());
            bar.Show();
            Pump(300);
            return bar;
        }

        // Windows closes the windows a form owns (payment, update) along with it; Mono leaves them
        // open, so here the sidebar closes them as it closes, and the next test meets none.
        internal static Sidebar TakesItsWindows(Sidebar bar)
        {
            bar.FormClosed += delegate { foreach (Form f in bar.OwnedForms) f.Close(); };
            return bar;
        }

        // Runs the sidebar's timers for a while on this thread.
        internal static void Pump(int ms)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        // Runs the timers until the check holds, for at most ten seconds.
        internal static void Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) Pump(50);
            Assert.True(done());
        }

        // Drags with a held button from one screen point to another, then lets go.
        static void Drag(Action begin, Point from, Point to)
        {
            Func<bool> was = Sidebar.MouseHeld;
            bool down = true;
            Sidebar.MouseHeld = () => down;
            try
            {
                Cursor.Position = from;
                begin();
                Pump(100);
                Cursor.Position = to;
                Pump(200);
                down = false;
                Pump(200);
            }
            finally { Sidebar.MouseHeld = was; }
        }

        [Fact]
        public void ASecondStartEndsAtOnceWhileTheMutexSetupLooksForIsHeld()
        {
            bool first;
            // The name DrateTraSetup opens to tell whether the test copy runs.
            using (Mutex running = new Mutex(true, @"Local\ZaloGop-chay-thu", out first))
            {
                Assert.True(first);
                Thread start = new Thread(Program.Main);
                start.SetApartmentState(ApartmentState.STA);
                start.Start();
                Assert.True(start.Join(5000));
                running.ReleaseMutex();
            }
        }

        [Fact]
        public void StartsOnTheWelcomePageWithThePanelBesideIt()
        {
            Sidebar bar = Started();
            try
            {
                Assert.NotNull(bar.AccountOf("mess"));
                Rectangle unit = bar.Unit(), core = bar.Core();
                // The page fills the core: the bar is as wide as it, and the panel takes the rest.
                Assert.Equal(bar.Bounds, core);
                Assert.True(unit.Width > core.Width);
                Assert.Equal(core.Height, unit.Height);
            }
            finally { bar.Quit(false); }
        }

        [Fact]
        public void AnUnreadCountShowsARedBadgeOnTheTab()
        {
            Sidebar bar = Started();
            try
            {
                Color red = Color.FromArgb(214, 30, 30);
                Assert.Equal(0, Count(bar, red));
                Account mess = bar.AccountOf("mess");
                mess.UnreadText = "3";
                mess.UnreadNumber = 3;
                Assert.True(Count(bar, red) > 20);
            }
            finally { bar.Quit(false); }
        }

        // Pixels of one colour in the bar's column.
        static int Count(Sidebar bar, Color c)
        {
            int n = 0;
            using (Bitmap shot = new Bitmap(bar.Width, bar.Height))
            {
                bar.DrawToBitmap(shot, new Rectangle(0, 0, bar.Width, bar.Height));
                for (int x = 0; x < Math.Min(bar.Width, bar.Px(92)); x++)
                    for (int y = 0; y < shot.Height; y++)
                        if (shot.GetPixel(x, y).ToArgb() == c.ToArgb()) n++;
            }
            return n;
        }

        [Fact]
        public void TheUnitMovesAsOneAndAMovedLeftEdgeStopsAtTheSmallestSize()
        {
            Sidebar bar = Started();
            try
            {
                Rectangle before = bar.Unit();
                Point grab = new Point(before.X + 20, before.Y + before.Height / 2);
                Drag(bar.BeginMove, grab, new Point(grab.X + 40, grab.Y - 25));
                Rectangle moved = bar.Unit();
                Assert.Equal(new Rectangle(before.X + 40, before.Y - 25, before.Width, before.Height), moved);

                // Dragged far past the right edge: the width stops at the least the unit needs and
                // the right edge stays where it was.
                Drag(delegate { bar.BeginResize(Edges.Left); }, new Point(moved.X, grab.Y), new Point(moved.Right + 500, grab.Y));
                Rectangle narrow = bar.Unit();
                Assert.Equal(moved.Right, narrow.Right);
                Assert.True(narrow.Width < moved.Width && narrow.Width > bar.Px(92));
            }
            finally { bar.Quit(false); }
        }

        [Fact]
        public void MaximizeFillsTheWorkAreaAndComesBack()
        {
            Sidebar bar = Started();
            try
            {
                Rectangle before = bar.Unit();
                bar.ToggleMaximize();
                Assert.Equal(Screen.FromControl(bar).WorkingArea, bar.Unit());
                bar.ToggleMaximize();
                Assert.Equal(before, bar.Unit());
            }
            finally { bar.Quit(false); }
        }

        [Fact]
        public void MinimizeTakesThePanelAlongAndRestoreBringsItBack()
        {
            Sidebar bar = Started();
            try
            {
                Form panel = Panel(bar);
                Assert.True(panel.Visible);
                bar.WindowButton(0);
                Assert.False(panel.Visible);
                bar.WindowState = FormWindowState.Normal;
                Pump(200);
                Assert.True(panel.Visible);
                Assert.Equal(bar.Right, panel.Left);
            }
            finally { bar.Quit(false); }
        }

        static Form Panel(Sidebar bar)
        {
            foreach (Form f in Application.OpenForms)
                if (f is NoticePanel && f.Owner == bar) return f;
            return null;
        }

        [Fact]
        public void CloseAsksStaysOnCancelAndEndsOnOnlyDrateTra()
        {
            Sidebar bar = Started();
            Answer("Tắt DrateTra", "Hủy");
            bar.AskClose();
            Assert.False(bar.IsDisposed);
            Answer("Tắt DrateTra", "Chỉ đóng DrateTra");
            bar.AskClose();
            Assert.True(bar.IsDisposed);
        }

        // Presses a button of the dialog with this title as soon as it shows.
        internal static void Answer(string title, string button)
        {
            System.Windows.Forms.Timer wait = new System.Windows.Forms.Timer { Interval = 50 };
            wait.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Text == title)
                        foreach (Control c in f.Controls)
                            if (c is Button && c.Text == button)
                            {
                                wait.Stop();
                                wait.Dispose();
                                ((Button)c).PerformClick();
                                return;
                            }
            };
            wait.Start();
        }
    }
}
