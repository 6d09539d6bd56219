/*
 * The readers the notice panel points at other programs' windows, on pictures the tests draw: a
 * popup's print and Zalo's badge print, Zalo's chat list found again after it scrolled, and what a
 * chat search answers when the list holds no match, one match or two.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using Xunit;

namespace DrateTra.Tests
{
    /// <summary>
    /// Pictures drawn with GDI+ in one fixed font give the same pixels for the same arguments, so a
    /// redraw counts as the same window. Popup pictures go to Popups.Print and Same. Zalo pictures
    /// go to ZaloReading.Read, whose Badge goes to BadgePrint and SameBadge. ZaloList.Read turns a
    /// Zalo picture into a list, and Locate on a later list returns where an earlier list's unread
    /// row now starts, or -1. PcChats.Pick and MessengerList.Pick take plain strings and return a
    /// Result together with an index through out.
    /// </summary>
    public class ReadersTests
    {
        /// <summary>
        /// This is the colour of the left bar in the drawn Zalo window.
        /// </summary>
        private static readonly Color ZaloBlue = Color.FromArgb(0, 104, 255);

        /// <summary>A message popup: the sender's avatar, the sender, the message.</summary>
        private static Bitmap Popup(string header, string message)
        {
            // The picture is 360 by 110 pixels. The header line sits at y 6, the avatar covers x
            // 12 to 60, and the name and message start at x 72 beside it.
            Bitmap picture = new Bitmap(360, 110);
            using (Graphics g = Graphics.FromImage(picture))
            using (Font font = new Font("DejaVu Sans", 10f))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.Clear(Color.White);
                g.DrawString(header, font, Brushes.Gray, 10, 6);
                g.FillEllipse(Brushes.SeaGreen, 12, 40, 48, 48);
                g.DrawString("Lan", font, Brushes.Black, 72, 44);
                g.DrawString(message, font, Brushes.DimGray, 72, 68);
            }
            return picture;
        }

        /// <summary>
        /// Zalo's window: the blue left bar with the account's avatar and, when given, a red badge
        /// over the messages button; the chat list's header; and the rows under it, scrolled up by
        /// scrolled pixels, with the unread one carrying a red count.
        /// </summary>
        private static Bitmap Zalo(string badge, int scrolled, string[] chats, string unread)
        {
            // The picture is 700 by 560 pixels. The left bar is 64 pixels wide, the header takes
            // the top 96 rows, and each chat row below it is 72 pixels tall.
            Bitmap picture = new Bitmap(700, 560);
            using (Graphics g = Graphics.FromImage(picture))
            using (Font font = new Font("DejaVu Sans", 10f))
            using (Font bold = new Font("DejaVu Sans", 10f, FontStyle.Bold))
            using (Font small = new Font("DejaVu Sans", 8f, FontStyle.Bold))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.Clear(Color.White);
                for (int i = 0; i < chats.Length; i++)
                {
                    // For example, row 2 with scrolled 100 starts at 96 - 100 + 144 = 140. Rows
                    // pushed above 96 end up under the header, which is drawn afterwards.
                    int top = 96 - scrolled + i * 72;
                    // Zalo colours a plain avatar by the name's first letter.
                    int hue = chats[i][0];
                    // The fill depends only on the first character, so Lan and Lan Anh get the
                    // same avatar colour.
                    using (Brush face = new SolidBrush(Color.FromArgb(hue * 37 % 128, hue * 91 % 256, 160)))
                        g.FillEllipse(face, 80, top + 12, 48, 48);
                    // The unread chat is the only row whose name is drawn in bold.
                    g.DrawString(chats[i], chats[i] == unread ? bold : font, Brushes.Black, 140, top + 14);
                    g.DrawString("5 phút", font, Brushes.Gray, 350, top + 14);
                    g.DrawString("Tin nhắn mới", font, Brushes.DimGray, 140, top + 40);
                    if (chats[i] == unread)
                    {
                        // The red circle holding the count of 1 sits at x 372, on the row's
                        // message line.
                        g.FillEllipse(Brushes.Red, 372, top + 40, 18, 18);
                        g.DrawString("1", small, Brushes.White, 376, top + 41);
                    }
                }
                // The header covers the rows that scrolled up under it.
                g.FillRectangle(Brushes.White, 64, 0, 344, 96);
                // This grey box inside the header plays the part of the search field.
                using (Brush box = new SolidBrush(Color.FromArgb(234, 237, 240)))
                    g.FillRectangle(box, 80, 24, 300, 32);
                // The bar is drawn after the rows and the header, so nothing drawn earlier covers
                // it.
                using (Brush bar = new SolidBrush(ZaloBlue))
                    g.FillRectangle(bar, 0, 0, 64, 560);
                // This orange circle at the top of the bar is the account avatar that ZaloReading
                // reports as Avatar.
                g.FillEllipse(Brushes.Orange, 8, 12, 48, 48);
                // With a null badge no red circle is drawn at all, which is the case
                // ZaloWithoutARedBadgeGivesNoBadge checks.
                if (badge != null)
                {
                    g.FillEllipse(Brushes.Red, 36, 76, 20, 20);
                    g.DrawString(badge, small, Brushes.White, 40, 78);
                }
            }
            return picture;
        }

        /// <summary>
        /// Lan is at index 2, which puts her row top at 240 before any scrolling.
        /// </summary>
        private static readonly string[] Chats = { "Minh", "Nhóm lớp 12A", "Lan", "Tuấn", "Hà" };

        [Fact]
        public void PopupPrintTellsTheSameMessageFromANewOne()
        {
            Account zalo = Account.Create("zalo", "Zalo", "Z", Kind.ZaloDefault);
            using (Bitmap shown = Popup("Zalo", "Hẹn 8 giờ nhé"), again = Popup("Zalo", "Hẹn 8 giờ nhé"),
                   other = Popup("Zalo", "Đổi sang 9 giờ"))
            {
                // The print of the first picture is compared with an identical redraw and with a
                // popup whose message differs.
                int[] print = Popups.Print(shown, zalo);
                Assert.True(Popups.Same(print, Popups.Print(again, zalo)));
                Assert.False(Popups.Same(print, Popups.Print(other, zalo)));
            }
        }

        [Fact]
        public void PopupPrintOfAWebTabLeavesOutChromesHeader()
        {
            // The two headers differ only in the time after the site name. They count as the same
            // popup for the web tab but not for Zalo, so the header strip is left out only for web
            // accounts.
            Account web = Account.Web("mess", "Messenger", "https://www.messenger.com/", true);
            Account zalo = Account.Create("zalo", "Zalo", "Z", Kind.ZaloDefault);
            using (Bitmap now = Popup("messenger.com • bây giờ", "Hẹn 8 giờ nhé"),
                   later = Popup("messenger.com • 1 phút", "Hẹn 8 giờ nhé"))
            {
                Assert.True(Popups.Same(Popups.Print(now, web), Popups.Print(later, web)));
                Assert.False(Popups.Same(Popups.Print(now, zalo), Popups.Print(later, zalo)));
            }
        }

        [Fact]
        public void BadgePrintChangesWithTheCount()
        {
            // Two pictures carry the badge 3 and one carries 5. No chat is unread, so only the
            // badge differs between them.
            using (Bitmap three = Zalo("3", 0, Chats, null), threeAgain = Zalo("3", 0, Chats, null), five = Zalo("5", 0, Chats, null))
            {
                ZaloReading first = ZaloReading.Read(three, 1f), second = ZaloReading.Read(threeAgain, 1f),
                    changed = ZaloReading.Read(five, 1f);
                Assert.NotNull(first.Avatar);
                int[] print = Popups.BadgePrint(first.Badge);
                Assert.True(Popups.SameBadge(print, Popups.BadgePrint(second.Badge)));
                Assert.False(Popups.SameBadge(print, Popups.BadgePrint(changed.Badge)));
            }
        }

        [Fact]
        public void ZaloWithoutARedBadgeGivesNoBadge()
        {
            using (Bitmap clear = Zalo(null, 0, Chats, null))
                Assert.Null(ZaloReading.Read(clear, 1f).Badge);
        }

        [Fact]
        public void LocateFindsTheUnreadRowAfterTheListScrolled()
        {
            ZaloList before, after;
            using (Bitmap shot = Zalo(null, 0, Chats, "Lan")) before = ZaloList.Read(shot, 1f);
            // The second picture is the same list scrolled up by 100 pixels. Minh's row, now at
            // -4, is hidden under the header.
            using (Bitmap shot = Zalo(null, 100, Chats, "Lan")) after = ZaloList.Read(shot, 1f);
            // Lan's row started at 96 + 2 * 72 = 240 and has moved up by 100.
            Assert.Equal(140, after.Locate(before));
        }

        [Fact]
        public void LocateTellsAChatFromOneWithASimilarNameAndAvatar()
        {
            ZaloList before, after;
            using (Bitmap shot = Zalo(null, 0, Chats, "Lan")) before = ZaloList.Read(shot, 1f);
            // Lan Anh sits in Lan's old row with the same avatar colour and the same bold unread
            // name, yet Locate answers -1.
            using (Bitmap shot = Zalo(null, 0, new[] { "Minh", "Nhóm lớp 12A", "Lan Anh", "Tuấn" }, "Lan Anh"))
                after = ZaloList.Read(shot, 1f);
            Assert.Equal(-1, after.Locate(before));
        }

        [Fact]
        public void ChatSearchOpensTheOnlyChatOfThatName()
        {
            // Only the second entry's name is Lan when case is ignored. Lan Anh, and a line that
            // only contains Lan, are passed over, so the search returns Done at index 1.
            string[] list = { "Lan Anh\nChào bạn", "Lan\nHẹn 8 giờ nhé", "Nhóm Lan, ok" };
            int index;
            Assert.Equal(PcChats.Result.Done, PcChats.Pick(list, "lan", null, out index));
            Assert.Equal(1, index);
        }

        [Fact]
        public void TwoChatsOfOneNameAreTwinsUnlessTheMessageTellsThemApart()
        {
            string[] list = { "Lan, Chào bạn, 10:05", "Lan, Hẹn 8 giờ nhé anh nhé, 10:07" };
            int index;
            // Cảm ơn matches neither message, so the two chats named Lan come back as Twins with
            // index -1.
            Assert.Equal(PcChats.Result.Twins, PcChats.Pick(list, "Lan", "Cảm ơn", out index));
            Assert.Equal(-1, index);
            // This message begins with the second entry's whole text, which picks that entry
            // alone.
            Assert.Equal(PcChats.Result.Done, PcChats.Pick(list, "Lan", "Hẹn 8 giờ nhé anh nhé, được không?", out index));
            Assert.Equal(1, index);
        }

        [Fact]
        public void MessengerSearchWantsTheWholeId()
        {
            // The ID 123 matches only the second link and not the 1234 link that starts with it.
            // The ID 12 matches no whole ID and gives NotShown.
            string[] links = { "https://www.messenger.com/t/1234/", "https://www.messenger.com/e2ee/t/123/" };
            int index;
            Assert.Equal(PcChats.Result.Done, MessengerList.Pick(links, "123", out index));
            Assert.Equal(1, index);
            Assert.Equal(PcChats.Result.NotShown, MessengerList.Pick(links, "12", out index));
        }
    }
}
