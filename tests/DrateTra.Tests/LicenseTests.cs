/*
 * The licence rules of License.cs: the trial from install, what an admin deadline folds in, the
 * signed record and Load's answer to a wiped copy, and the forms of the countdown (payments, undo
 * changes and bans go through the sidebar in BillingTests). Load and Save use the licence file in
 * the run's test folder (TestFolder).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DrateTra.Tests
{
    public class LicenseTests
    {
        private static readonly DateTime Day = new DateTime(2025, 3, 10, 8, 0, 0, DateTimeKind.Utc);

        private static Payment Paid(DateTime at) { return new Payment { Id = "GD-" + at.Ticks, Amount = License.Price, At = at }; }

        [Fact]
        public void TrialRunsThreeDaysFromInstall()
        {
            License fresh = License.Fresh(DateTime.UtcNow.AddHours(-1));
            Assert.Equal(DateTime.UtcNow.AddHours(-1).AddDays(3), fresh.Until, TimeSpan.FromSeconds(5));
            Assert.True(fresh.Active);

            License old = License.Fresh(DateTime.UtcNow.AddDays(-3).AddMinutes(-1));
            Assert.False(old.Active);
            Assert.Equal(TimeSpan.Zero, old.Left);
        }

        [Fact]
        public void AdminDeadlineFoldsInWhatCameBeforeIt()
        {
            DateTime adminAt = Day.AddDays(5), adminUntil = Day.AddDays(20);
            var payments = new List<Payment> { Paid(Day.AddDays(1)), Paid(Day.AddDays(6)) };
            var changes = new List<Adjustment> { new Adjustment { Id = 1, Days = 7, At = Day.AddDays(2) } };
            // Only the payment after adminAt counts, from the later of the 30th and the 16th.
            Assert.Equal(adminUntil.AddDays(30), License.Compute(Day, adminUntil, adminAt, payments, changes));
        }

        [Fact]
        public void WriteThenReadKeepsTheRecordAndRefusesAChangedLine()
        {
            License license = License.Fresh(Day);
            license.Apply(new List<Payment> { Paid(Day.AddDays(2)) }, null);
            license.Adjust(new List<Adjustment> { new Adjustment { Id = 4, Days = -2, At = Day.AddDays(3), Cancels = 0 } });
            license.Rename("BAIOABCDEFGH");
            license.Banned = true;
            license.PaidMode = false;
            string text = license.Write();

            License back = License.Read(text.Replace("\n", "\r\n") + "\n");
            Assert.NotNull(back);
            Assert.Equal(text, back.Write());
            Assert.Equal(license.Until, back.Until);
            Assert.Equal("BAIOABCDEFGH", back.Code);

            Assert.Null(License.Read(text.Replace("thu-phi=0", "thu-phi=1")));
        }

        [Fact]
        public void LoadAfterAWipedCopyStartsWithTheTrialOver()
        {
            // The sidebars of later tests start on the licence found here, not on the ended trial.
            using (TestFolder.Keep(Paths.LicenseFile))
            {
                File.Delete(Paths.LicenseFile);
                License first = License.Load();
                Assert.True(License.FreshInstall);
                Assert.True(first.Active);
                Assert.True(File.Exists(Paths.LicenseFile));

                File.WriteAllText(Paths.LicenseFile, "");
                License wiped = License.Load();
                Assert.False(License.FreshInstall);
                Assert.False(wiped.Active);
                Assert.Equal("Hết hạn", wiped.Countdown);
                // Load saved a good record again, which the next Load keeps.
                Assert.Equal(wiped.Until, License.Load().Until);
            }
        }

        [Fact]
        public void CountdownForms()
        {
            DateTime start = DateTime.UtcNow.AddDays(-3);
            Assert.Equal("2 ngày 05:07", License.Fresh(start.Add(new TimeSpan(2, 5, 7, 30))).Countdown);
            // Under a day the seconds round up.
            Assert.Equal("01:02:04", License.Fresh(start.Add(new TimeSpan(0, 1, 2, 3, 500))).Countdown);
            Assert.Equal("Hết hạn", License.Fresh(start.AddMinutes(-1)).Countdown);

            License free = License.Fresh(start.AddMinutes(-1));
            free.PaidMode = false;
            Assert.Equal("∞", free.Countdown);
            Assert.True(free.Active);
        }
    }
}
