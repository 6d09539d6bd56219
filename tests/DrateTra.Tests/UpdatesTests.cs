/*
 * Updates against the billing stand-in, which serves the newest version, its notes and its setup
 * file as each test sets them: the check's state for no server, nothing published, the same
 * version and a newer one; Download's percents, its stop, and a download cut off halfway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace DrateTra.Tests
{
    public class UpdatesTests : IDisposable
    {
        /// <summary>
        /// TestFolder.Billing starts one server for the run, so every test here shares whatever was
        /// last published on it.
        /// </summary>
        private readonly Stubs.BillingServer server = TestFolder.Billing;
        /// <summary>
        /// Only the build part goes up: if Current were 2.1.5, Newer would be 2.1.6, and Saved's
        /// three-part file name matches that.
        /// </summary>
        private static readonly Version Newer = new Version(Updates.Current.Major, Updates.Current.Minor, Updates.Current.Build + 1);

        // Nothing stays published: a sidebar started later would offer it in an UpdateWindow.
        public void Dispose() { server.Release(null, null, null); }

        private static byte[] Setup(int size)
        {
            var bytes = new byte[size];
            // Seeded with the size, the bytes are the same for each size, so Download's file can
            // be compared against them.
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Publishes Newer with these bytes and returns the UpdateInfo that Download needs, failing
        /// the test unless Check offers the update.
        /// </summary>
        private UpdateInfo Published(byte[] setup)
        {
            server.Release(Newer, "Sửa lỗi nhỏ.", setup);
            UpdateInfo info;
            Assert.Equal(UpdateState.Available, Updates.Check(out info));
            return info;
        }

        /// <summary>
        /// This is where Download writes the setup; the stop and broken tests check that nothing is
        /// left there.
        /// </summary>
        private static string Saved(UpdateInfo info) { return Path.Combine(Path.GetTempPath(), "DrateTraSetup-" + info.Version.ToString(3) + ".exe"); }

        [Fact]
        public void CheckWithNoServerIsNotConfigured()
        {
            // Billing reads its address once per app domain, so a domain of its own plays a build
            // that has neither may-chu.txt nor DRATETRA_SERVER.
            AppDomain build = AppDomain.CreateDomain("no-server", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs a static method in the other domain, which hands its state back
                // through SetData as an int.
                build.DoCallBack(CheckWithoutServer);
                Assert.Equal(UpdateState.NotConfigured, (UpdateState)build.GetData("state"));
            }
            finally { AppDomain.Unload(build); }
        }

        private static void CheckWithoutServer()
        {
            // Blanks Billing's private static server field in this domain only, so Check has no
            // address to use.
            typeof(Billing).GetField("server", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
            UpdateInfo info;
            AppDomain.CurrentDomain.SetData("state", (int)Updates.Check(out info));
        }

        [Fact]
        public void CheckOffersOnlyANewerVersion()
        {
            UpdateInfo info;
            server.Release(null, null, null);
            // A reachable server with nothing published gives Failed, not NotConfigured.
            Assert.Equal(UpdateState.Failed, Updates.Check(out info));

            server.Release(Updates.Current, "", Setup(10));
            Assert.Equal(UpdateState.UpToDate, Updates.Check(out info));
            Assert.Null(info);

            server.Release(Newer, "Thêm theme Tết.\nSửa lỗi.", Setup(10));
            Assert.Equal(UpdateState.Available, Updates.Check(out info));
            Assert.Equal(Newer, info.Version);
            Assert.Equal("Thêm theme Tết.\nSửa lỗi.", info.Notes);
        }

        [Fact]
        public void DownloadReportsWholePercents()
        {
            // 1 << 20 is 1,048,576 bytes, enough for more than ten percent reports.
            byte[] setup = Setup(1 << 20);
            var percents = new List<int>();
            string file = Updates.Download(Published(setup), percents.Add, () => false);
            try
            {
                Assert.Equal(setup, File.ReadAllBytes(file));
                Assert.True(percents.Count > 10);
                Assert.Equal(100, percents[percents.Count - 1]);
                // Each percent is larger than the one before, so no whole percent is reported
                // twice.
                for (int i = 1; i < percents.Count; i++) Assert.True(percents[i] > percents[i - 1]);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void DownloadStopsWhenAsked()
        {
            UpdateInfo info = Published(Setup(1 << 20));
            var percents = new List<int>();
            // The stop check turns true once a percent is in, so Download throws after exactly one
            // report.
            Exception stopped = Record.Exception(() => Updates.Download(info, percents.Add, () => percents.Count > 0));
            Assert.IsType<OperationCanceledException>(stopped);
            Assert.True(Updates.Expected(stopped));
            Assert.Single(percents);
            Assert.False(File.Exists(Saved(info)));
        }

        [Fact]
        public void BrokenDownloadIsExpected()
        {
            UpdateInfo info = Published(Setup(1 << 20));
            Exception broken;
            // Broken is reset in finally, so a failing Download cannot leave the shared server
            // broken for the next test.
            server.Broken = true;
            try { broken = Record.Exception(() => Updates.Download(info, delegate { }, () => false)); }
            finally { server.Broken = false; }
            Assert.NotNull(broken);
            // The exception's text is the assert message, so a failure shows what Download threw.
            Assert.True(Updates.Expected(broken), broken.ToString());
            Assert.False(File.Exists(Saved(info)));
        }
    }
}
