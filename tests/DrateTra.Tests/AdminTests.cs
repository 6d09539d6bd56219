/*
 * The guide and the admin panel on a started sidebar. The guide opens from the bar's "?" button
 * with a label for every spot and closes on a click. The admin panel is opened directly (the
 * master password stays unknown) and worked through its own controls: the fee switch and a day
 * shift change the licence and survive License.Save/Load, and clearing the user's password
 * unlocks a locked sidebar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DrateTra.Tests
{
    [Collection("Sidebar")]
    public class AdminTests
    {
        private static Button Named(Form f, string text) { return f.Controls.OfType<Button>().Single(b => b.Text == text); }

        private static AdminDialog Shown(Sidebar bar)
        {
            AdminDialog admin = new AdminDialog(bar, 1f);
            admin.Show(bar);
            Application.DoEvents();
            return admin;
        }

        [Fact]
        public void QuestionButtonShowsTheGuideWithEverySpotAndAClickClosesIt()
        {
            Sidebar bar = NoticePanelTests.Started();
            Rectangle button = (Rectangle)NoticePanelTests.Get(bar, "AboutArea");
            NoticePanelTests.Click(bar, new Point(button.X + button.Width / 2, button.Y + button.Height / 2));
            AboutWindow guide = Application.OpenForms.OfType<AboutWindow>().Single();
            // Four on the bar, three on the panel: the notice list, the gear and the clock.
            List<GuideSpot> spots = (List<GuideSpot>)NoticePanelTests.Get(guide, "spots");
            Assert.Equal(7, spots.Count);
            Assert.Equal(7, ((Rectangle[])NoticePanelTests.Get(guide, "labels")).Count(r => !r.IsEmpty));
            Assert.Equal(bar.Bounds.Left, guide.Left);

            NoticePanelTests.Click(guide, new Point(guide.Width / 2, guide.Height / 2));
            Assert.True(guide.IsDisposed);
            bar.Quit(false);
        }

        [Fact]
        public void FeeSwitchAndDayShiftChangeTheLicenceAndSurviveSaveAndLoad()
        {
            // The next sidebars start on the deadline found here.
            using (TestFolder.Keep(Paths.LicenseFile))
            {
                Sidebar bar = NoticePanelTests.Started();
                using (AdminDialog admin = Shown(bar))
                {
                    CheckBox paid = admin.Controls.OfType<CheckBox>().Single();
                    Assert.True(paid.Checked);
                    paid.Checked = false;
                    Assert.True(bar.Unlimited);
                    Assert.Equal("∞", bar.Countdown);
                    Assert.False(License.Load().PaidMode);

                    paid.Checked = true;
                    DateTime until = License.Load().Until;
                    admin.Controls.OfType<NumericUpDown>().Single().Value = 5;
                    Named(admin, "Áp dụng").PerformClick();
                    Assert.Equal(until.AddDays(5), License.Load().Until, TimeSpan.FromSeconds(5));
                    Assert.Contains(bar.Countdown, admin.Controls.OfType<Label>().First().Text);
                }
                bar.Quit(false);
            }
        }

        [Fact]
        public void ClearingTheUserPasswordUnlocksALockedSidebar()
        {
            Password.Set("khoa-thu");
            Sidebar bar = NoticePanelTests.Started();
            NoticePanelTests.Call(bar, "Lock");
            Assert.True((bool)NoticePanelTests.Get(bar, "locked"));
            using (AdminDialog admin = Shown(bar))
            {
                Button clear = Named(admin, "Xóa mật khẩu khóa của người dùng");
                Assert.True(clear.Enabled);
                clear.PerformClick();
                Assert.False(clear.Enabled);
            }
            Assert.False((bool)NoticePanelTests.Get(bar, "locked"));
            Assert.False(Password.Exists);
            Assert.True(((NoticePanel)NoticePanelTests.Get(bar, "noticePanel")).Visible);
            bar.Quit(false);
        }
    }
}
