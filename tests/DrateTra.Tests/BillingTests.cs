/*
 * Billing against the billing stand-in (stubs/BillingServer) on the run's DRATETRA_SERVER: the
 * payment window's bank details and QR, what Billing.Read keeps of an answer, the old server's
 * path, and the news as the program takes it: the sidebar's own sync (SyncPayments, Billing.Sync,
 * ApplyNews) and the payment window's ask, read where the program shows them (the licence, the
 * hint, the window). Each sidebar starts on a licence with a machine code of its own, so the
 * stand-in answers it unpaid until the test adds something for that code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DrateTra.Tests
{
    [Collection("Sidebar")]
    public class BillingTests
    {
        private readonly Stubs.BillingServer server = TestFolder.Billing;
        private static readonly Random random = new Random();

        private static string NewCode()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var code = new char[8];
            lock (random) for (int i = 0; i < code.Length; i++) code[i] = letters[random.Next(letters.Length)];
            return "BAIO" + new string(code);
        }

        // A licence installed at the given time that goes by a code of its own.
        private static License Licence(DateTime installed)
        {
            License license = License.Fresh(installed);
            Assert.True(license.Rename(NewCode()));
            return license;
        }

        private static ServerNews Sync(string code)
        {
            ServerNews news = Billing.Sync(new Report { Code = code });
            Assert.NotNull(news);
            return news;
        }

        // A test on a sidebar that starts on this licence, saved where License.Load finds it; the
        // licence file is put back after.
        private static void OnSidebar(License license, Action<Sidebar> test)
        {
            using (TestFolder.Keep(Paths.LicenseFile))
            {
                license.Save();
                Sidebar bar = SidebarTests.Started();
                try { test(bar); }
                finally { bar.Quit(false); }
            }
        }

        // The sidebar's own sync, as its clock starts it, waited out with any sync it forces.
        private static void Synced(Sidebar bar)
        {
            SidebarTests.Until(() => !(bool)NoticePanelTests.Get(bar, "syncing"));
            NoticePanelTests.Call(bar, "SyncPayments");
            SidebarTests.Until(() => !(bool)NoticePanelTests.Get(bar, "syncing"));
        }

        private static DateTime Deadline(Sidebar bar) { return ((License)NoticePanelTests.Get(bar, "license")).Until; }

        private static string Said(Sidebar bar) { return (string)NoticePanelTests.Get(NoticePanelTests.Get(bar, "noticePanel"), "said"); }

        [Fact]
        public void PayWindowGetsBankDetailsAndQr()
        {
            PayInfo info = Billing.Info();
            Assert.Equal(new[] { server.Bank, server.Account, server.Holder, server.Prefix },
                new[] { info.Bank, info.Account, info.Holder, info.Prefix });
            string code = NewCode();
            Assert.StartsWith(server.Address + "/qr?", Billing.QrUrl(info, code));
            using (Bitmap qr = Billing.Qr(info, code))
            {
                Assert.NotNull(qr);
                Assert.True(qr.Width > 100 && qr.Width == qr.Height);
            }
        }

        [Fact]
        public void ReadDropsMalformedItems()
        {
            string code = NewCode();
            DateTime at = new DateTime(2025, 5, 1, 9, 30, 0, DateTimeKind.Utc);
            string paid = server.Pay(code, 24000, at);
            server.Add(code, "giaoDich", new Dictionary<string, object> { { "soTien", 12000 }, { "luc", "2025-05-01T09:30:00Z" } });
            server.Add(code, "giaoDich", new Dictionary<string, object> { { "id", "GD-x" }, { "soTien", "nhiều" }, { "luc", "2025-05-01T09:30:00Z" } });
            server.Add(code, "giaoDich", new Dictionary<string, object> { { "id", "GD-y" }, { "soTien", 12000 }, { "luc", "hôm qua" } });
            long given = server.Adjust(code, 5, at);
            server.Add(code, "dieuChinh", new Dictionary<string, object> { { "id", 0 }, { "soNgay", 2 }, { "luc", "2025-05-01T09:30:00Z" } });
            server.Add(code, "dieuChinh", new Dictionary<string, object> { { "id", 900001 }, { "soNgay", 0 }, { "luc", "2025-05-01T09:30:00Z" } });
            server.Add(code, "dieuChinh", new Dictionary<string, object> { { "id", 900002 }, { "soNgay", 3651 }, { "luc", "2025-05-01T09:30:00Z" } });
            server.Add(code, "dieuChinh", new Dictionary<string, object> { { "id", 900003 }, { "soNgay", 2 }, { "luc", "" } });
            server.Add(code, "dieuChinh", new Dictionary<string, object> { { "id", 900004 }, { "soNgay", -3 }, { "luc", "2025-05-01T16:30:00+07:00" }, { "buCho", -8 } });

            ServerNews news = Sync(code);
            Payment payment = Assert.Single(news.Payments);
            Assert.Equal(new object[] { paid, 24000L, at }, new object[] { payment.Id, payment.Amount, payment.At });
            Assert.Equal(new[] { given, 900004L }, news.Changes.ConvertAll(c => c.Id).ToArray());
            Adjustment last = news.Changes[1];
            Assert.Equal(new object[] { -3, at, 0L }, new object[] { last.Days, last.At, last.Cancels });
        }

        [Fact]
        public void OldServerIsAskedByCodeAfter404()
        {
            string code = NewCode();
            server.Pay(code, 12000, DateTime.UtcNow);
            ServerNews news;
            server.Old = true;
            try { news = Sync(code); }
            finally { server.Old = false; }
            Assert.Equal("/kiem-tra", server.Last(code).Path);
            Assert.Single(news.Payments);
        }

        [Fact]
        public void APaymentCountsFromTheLaterOfTheDeadlineAndItsTimeAndOnlyOnce()
        {
            // The trial ended a week ago, so the first tick opens the payment window.
            OnSidebar(Licence(DateTime.UtcNow.AddDays(-10)), bar =>
                {
                string code = bar.MachineCode;
                PayWindow pay = null;
                SidebarTests.Until(() => (pay = Application.OpenForms.OfType<PayWindow>().SingleOrDefault()) != null
                    && !(bool)NoticePanelTests.Get(pay, "asking") && !(bool)NoticePanelTests.Get(bar, "syncing"));
                // Paid now: 30 days from now, which the window's own ask says.
                server.Pay(code, License.Price, DateTime.UtcNow);
                NoticePanelTests.Call(pay, "Ask");
                SidebarTests.Until(() => !(bool)NoticePanelTests.Get(pay, "asking"));
                Assert.Equal("✔ Đã nhận thanh toán: +30 ngày", NoticePanelTests.Get(pay, "state"));
                Assert.Equal(30, bar.TimeLeft.TotalDays, 0);
                pay.Close();

                // Paid again before the deadline: 30 more from the deadline, said on the panel.
                server.Pay(code, License.Price, DateTime.UtcNow);
                Synced(bar);
                Assert.Equal(60, bar.TimeLeft.TotalDays, 0);
                Assert.Equal("Đã nhận thanh toán: +30 ngày sử dụng.", Said(bar));
                // The next sync brings both back: nothing more. Its report tells the deadline, the
                // version and the fee switch.
                Synced(bar);
                Assert.Equal(60, bar.TimeLeft.TotalDays, 0);
                Dictionary<string, object> report = server.Last(code).Body;
                Assert.Equal(Deadline(bar).ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture), report["han"]);
                Assert.Equal(Updates.Shown, report["phienBan"]);
                Assert.Equal(true, report["tinhPhi"]);
            });
        }

        [Fact]
        public void AnUndoAfterTheAdminsCutoffStillTakesItsDaysOff()
        {
            OnSidebar(Licence(DateTime.UtcNow.AddDays(-1)), bar =>
                {
                string code = bar.MachineCode;
                DateTime trial = Deadline(bar);
                long given = server.Adjust(code, 5, DateTime.UtcNow.AddMinutes(-1));
                Synced(bar);
                Assert.Equal(trial.AddDays(5), Deadline(bar));

                // The admin panel's shift bakes the +5 into its own deadline, so the undo that comes
                // after it no longer drops the pair: it takes its 5 days off that deadline.
                bar.AdminShift(1);
                long undo = server.Adjust(code, -5, DateTime.UtcNow.AddMinutes(1), given);
                Synced(bar);
                Assert.Equal(trial.AddDays(1), Deadline(bar));
                Assert.Equal(undo, Convert.ToInt64(server.Last(code).Body["daNhan"]));
            });
        }

        [Fact]
        public void ABanLocksEvenAFreeLicenceUntilItIsLifted()
        {
            License free = Licence(DateTime.UtcNow.AddDays(-1));
            free.PaidMode = false;
            OnSidebar(free, bar =>
                {
                string code = bar.MachineCode;
                server.Ban(code, true);
                Synced(bar);
                Assert.Equal("Đã khóa", bar.Countdown);
                Assert.False(bar.Unlimited);
                Assert.True(Application.OpenForms.OfType<PayWindow>().Single().ForBan);

                server.Ban(code, false);
                Synced(bar);
                Assert.Equal("∞", bar.Countdown);
                Assert.Equal("Máy đã được mở khóa.", Said(bar));
                Assert.Empty(Application.OpenForms.OfType<PayWindow>());
            });
        }

        [Fact]
        public void ANewCodeIsTakenOnlyWhenValid()
        {
            OnSidebar(Licence(DateTime.UtcNow.AddDays(-1)), bar =>
                {
                string old = bar.MachineCode;
                server.ChangeCode(old, "BAIO0000000I");
                Synced(bar);
                Assert.Equal(old, bar.MachineCode);

                string next = NewCode();
                server.ChangeCode(old, next);
                Synced(bar);
                Assert.Equal(next, bar.MachineCode);
                Assert.StartsWith("Mã máy này trùng với máy khác", Said(bar));
                Synced(bar);
                Assert.NotNull(server.Last(next));
            });
        }
    }
}
