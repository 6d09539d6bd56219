/*
 * The notice panel with the sidebar it belongs to: the panel's three widths and their memory
 * across a restart, notices counted until their tab is viewed, an account's notices folded into
 * one group, a notice of a removed tab dropped when opened, and the licence clock with its
 * countdown and the payment window. Each test starts a sidebar in the run's test folder, works
 * the panel with the mouse as Windows Forms delivers it, and quits the sidebar again.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DrateTra.Tests
{
    [Collection("Sidebar")]
    public class NoticePanelTests
    {
        /// <summary>
        /// NonPublic | Instance without Public finds only non-public instance members, which is why
        /// Get and Call are used for private fields and methods, and a public member is not found
        /// through them.
        /// </summary>
        private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;

        internal static Sidebar Started()
        {
            // The sidebar goes through SidebarTests.TakesItsWindows before Show, and DoEvents runs
            // the messages queued by showing it before the test reads its state.
            Sidebar bar = SidebarTests.TakesItsWindows(new Sidebar());
            bar.Show();
            Application.DoEvents();
            return bar;
        }

        internal static object Get(object o, string name)
        {
            // A field is tried first and then a property. If the name is neither, GetProperty
            // returns null and the call throws.
            FieldInfo f = o.GetType().GetField(name, Own);
            return f != null ? f.GetValue(o) : o.GetType().GetProperty(name, Own).GetValue(o);
        }

        internal static object Call(object o, string name, params object[] args)
        {
            // The overload is chosen from each argument's runtime type, so no argument may be
            // null. For example, Call(fireworks, "Explode", 200f, …) looks for a method taking
            // float first.
            return o.GetType().GetMethod(name, Own, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(o, args);
        }

        // A press and release at one point, as the form hears them.
        internal static void Click(Control c, Point p)
        {
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);
            // The protected OnMouseDown and OnMouseUp are invoked with the same one-click event,
            // so no real mouse or window message is needed. DoEvents then lets anything the
            // handlers started, such as a window opening, happen before the assertions.
            typeof(Control).GetMethod("OnMouseDown", Own).Invoke(c, new object[] { e });
            typeof(Control).GetMethod("OnMouseUp", Own).Invoke(c, new object[] { e });
            Application.DoEvents();
        }

        /// <summary>
        /// Integer division rounds down: a rectangle at X 10 with width 5 gives X 12.
        /// </summary>
        private static Point Middle(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        [Fact]
        public void PanelTakesItsThreeWidthsBesideTheBarAndKeepsThemAcrossARestart()
        {
            Sidebar bar = Started();
            NoticePanel panel = (NoticePanel)Get(bar, "noticePanel");
            Assert.True(panel.Visible);
            Assert.Equal(bar.Bounds.Right, panel.Left);
            // NextNoticeSize cycles 270, 92, then the collapsed 28, all scaled by Px. The panel
            // sits right against the bar's right edge.
            Assert.Equal(bar.Px(270), panel.Width);
            bar.NextNoticeSize();
            Assert.Equal(bar.Px(92), panel.Width);
            bar.NextNoticeSize();
            Assert.True(bar.NoticeCollapsed);
            Assert.Equal(bar.Px(28), panel.Width);
            bar.Quit(false);

            // A new sidebar after Quit starts collapsed again, so the chosen width is kept across
            // the restart.
            bar = Started();
            panel = (NoticePanel)Get(bar, "noticePanel");
            Assert.True(bar.NoticeCollapsed);
            Assert.Equal(bar.Px(28), panel.Width);
            // A click on the strip unfolds it.
            Click(panel, new Point(panel.Width / 2, panel.Height / 3));
            Assert.False(bar.NoticeCollapsed);
            // Unfolding from the strip goes straight back to the widest 270, not to 92.
            Assert.Equal(bar.Px(270), panel.Width);
            bar.Quit(false);
        }

        [Fact]
        public void NoticeOfATabCountsUntilTheTabIsViewed()
        {
            Sidebar bar = Started();
            Account messenger = bar.AccountOf("mess");
            messenger.UnreadText = "2";
            messenger.UnreadNumber = 2;
            Call(bar, "TrackWeb", messenger);
            // One tracked tab gives one notice and an UnseenCount of 1, although UnreadNumber is
            // 2; the six grouped notices below count 6.
            Assert.Equal(1, bar.UnseenCount);
            Assert.Equal("2 tin chưa đọc", bar.Notices.Single().Text);

            // Started a moment ago, so viewing it starts no browser.
            messenger.LaunchedAt = DateTime.Now;
            Call(bar, "Select", messenger);
            Assert.Equal(0, bar.UnseenCount);
            Assert.True(bar.Notices.Single().Seen);
            bar.ClearNotices();
            bar.Quit(false);
        }

        [Fact]
        public void SixNoticesOfOneAccountFoldIntoOneGroupAndTheClearMarkEmptiesThePanel()
        {
            Sidebar bar = Started();
            NoticePanel panel = (NoticePanel)Get(bar, "noticePanel");
            for (int i = 1; i <= 6; i++) Call(bar, "AddNotice", new Notice { Key = "mess", Chat = "Bạn " + i, Text = "Tin " + i });
            // The six notices share the key "mess", so they fold into one whose Count is 6 and
            // whose Text is the latest, "Tin 6".
            Notice group = bar.Notices.Single();
            Assert.True(group.Grouped);
            Assert.Equal(6, group.Count);
            Assert.Equal("Tin 6", group.Text);
            Assert.Equal(6, bar.UnseenCount);

            Click(panel, Middle((Rectangle)Get(panel, "ClearArea")));
            Assert.Empty(bar.Notices);
            bar.Quit(false);
        }

        [Fact]
        public void OpeningANoticeOfARemovedTabDropsIt()
        {
            Sidebar bar = Started();
            NoticePanel panel = (NoticePanel)Get(bar, "noticePanel");
            // The key "web-da-xoa" matches no tab the sidebar holds.
            Call(bar, "AddNotice", new Notice { Key = "web-da-xoa", Chat = "Khách", Text = "Còn hàng không?" });
            // Refresh forces a paint before ListArea is read.
            panel.Refresh();
            Rectangle list = (Rectangle)Get(panel, "ListArea");
            // The point lies Px(29) below the list's top, on the only notice. Opening it drops the
            // notice and leaves no tab active.
            Click(panel, new Point(list.X + list.Width / 3, list.Y + bar.Px(29)));
            Assert.Empty(bar.Notices);
            Assert.Null(Get(bar, "active"));
            bar.Quit(false);
        }

        [Fact]
        public void ClockShowsTheTrialCountdownAndOpensAndClosesThePaymentWindow()
        {
            Sidebar bar = Started();
            NoticePanel panel = (NoticePanel)Get(bar, "noticePanel");
            Point clock = Middle(panel.ClockArea);
            // The tooltip is set by a button-less move over the clock. It carries the countdown
            // and the machine code.
            typeof(Control).GetMethod("OnMouseMove", Own).Invoke(panel, new object[] { new MouseEventArgs(MouseButtons.None, 0, clock.X, clock.Y, 0) });
            string tip = ((ToolTip)Get(panel, "tips")).GetToolTip(panel);
            Assert.Contains("Còn lại: " + bar.Countdown, tip);
            Assert.Contains(bar.MachineCode, tip);

            Click(panel, clock);
            Assert.Single(Application.OpenForms.OfType<PayWindow>());
            // The clock toggles: the first click opens one PayWindow and the second closes it.
            Click(panel, clock);
            Assert.Empty(Application.OpenForms.OfType<PayWindow>());
            bar.Quit(false);
        }
    }
}
