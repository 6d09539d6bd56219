/*
 * Billing against the billing stand-in (stubs/BillingServer) on the run's DRATETRA_SERVER: the
 * payment window's bank details and QR, the sync report and what Billing.Read keeps of the
 * answer, the old server's path, and the news going into License the way Sidebar.ApplyNews hands
 * it on. Each test reports under a machine code of its own, so the stand-in answers it unpaid until
 * the test adds something for that code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Xunit;

namespace DrateTra.Tests
{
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
        private static License Licensed(DateTime installed)
        {
            License license = License.Fresh(installed);
            Assert.True(license.Rename(NewCode()));
            return license;
        }

        // What Sidebar.LicenseReport sends, less the theme and the name hint.
        private static Report ReportOf(License license)
        {
            return new Report { Code = license.Code, Version = Updates.Shown, Until = license.Until,
                PaidMode = license.PaidMode, LastChange = license.LastChange };
        }

        private static ServerNews Sync(License license)
        {
            ServerNews news = Billing.Sync(ReportOf(license));
            Assert.NotNull(news);
            return news;
        }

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
        public void SyncSendsTheReportAndGetsUnpaidNews()
        {
            License license = Licensed(DateTime.UtcNow.AddDays(-1));
            ServerNews news = Sync(license);
            Assert.Empty(news.Payments);
            Assert.Empty(news.Changes);
            Assert.False(news.Banned.Value);
            Assert.Null(news.NewCode);
            Assert.Equal(0, news.ThemeSeq);
            Assert.Equal(DateTime.UtcNow, news.Now.Value, TimeSpan.FromMinutes(1));

            Stubs.Seen seen = server.Last(license.Code);
            Assert.Equal("/may", seen.Path);
            Assert.Equal(license.Until.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture), seen.Body["han"]);
            Assert.Equal(Updates.Shown, seen.Body["phienBan"]);
            Assert.Equal(true, seen.Body["tinhPhi"]);
        }

        [Fact]
        public void ReadDropsMalformedItems()
        {
            License license = Licensed(DateTime.UtcNow.AddDays(-1));
            string code = license.Code;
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

            ServerNews news = Sync(license);
            Payment payment = Assert.Single(news.Payments);
            Assert.Equal(new object[] { paid, 24000L, at }, new object[] { payment.Id, payment.Amount, payment.At });
            Assert.Equal(new[] { given, 900004L }, news.Changes.ConvertAll(c => c.Id).ToArray());
            Adjustment last = news.Changes[1];
            Assert.Equal(new object[] { -3, at, 0L }, new object[] { last.Days, last.At, last.Cancels });
        }

        [Fact]
        public void OldServerIsAskedByCodeAfter404()
        {
            License license = Licensed(DateTime.UtcNow.AddDays(-1));
            server.Pay(license.Code, 12000, DateTime.UtcNow);
            ServerNews news;
            server.Old = true;
            try { news = Sync(license); }
            finally { server.Old = false; }
            Assert.Equal("/kiem-tra", server.Last(license.Code).Path);
            Assert.Single(news.Payments);
        }

        [Fact]
        public void PaymentAddsThirtyDays()
        {
            License license = Licensed(DateTime.UtcNow.AddDays(-10));
            Assert.False(license.Active);
            server.Pay(license.Code, License.Price, DateTime.UtcNow);

            ServerNews news = Sync(license);
            Assert.Equal(30, license.Apply(news.Payments, news.Now));
            Assert.True(license.Active);
            Assert.Equal(30, license.Left.TotalDays, 0);
            // The next sync brings the same payment back: nothing more.
            news = Sync(license);
            Assert.Equal(0, license.Apply(news.Payments, news.Now));
        }

        [Fact]
        public void AdjustmentAndItsUndo()
        {
            License license = Licensed(DateTime.UtcNow.AddDays(-1));
            DateTime trial = license.Until;
            long given = server.Adjust(license.Code, 5, DateTime.UtcNow);
            license.Adjust(Sync(license).Changes);
            Assert.Equal(trial.AddDays(5), license.Until);
            Assert.Equal(given, license.LastChange);

            server.Adjust(license.Code, -5, DateTime.UtcNow, given);
            license.Adjust(Sync(license).Changes);
            Assert.Equal(given, Convert.ToInt64(server.Last(license.Code).Body["daNhan"]));
            Assert.Equal(trial, license.Until);
        }

        [Fact]
        public void BanAndItsLift()
        {
            License license = Licensed(DateTime.UtcNow.AddDays(-1));
            server.Ban(license.Code, true);
            license.Banned = Sync(license).Banned.Value;
            Assert.False(license.Active);
            Assert.Equal("Đã khóa", license.Countdown);

            server.Ban(license.Code, false);
            license.Banned = Sync(license).Banned.Value;
            Assert.True(license.Active);
        }

        [Fact]
        public void NewCodeOnlyWhenValid()
        {
            License license = Licensed(DateTime.UtcNow.AddDays(-1));
            string old = license.Code;
            server.ChangeCode(old, "BAIO0000000I");
            Assert.Null(Sync(license).NewCode);

            string next = NewCode();
            server.ChangeCode(old, next);
            Assert.True(license.Rename(Sync(license).NewCode));
            Assert.Equal(next, license.Code);
            Sync(license);
            Assert.NotNull(server.Last(next));
        }
    }
}
