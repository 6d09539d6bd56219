/*
 * DrateTraSetup's modes, run as the program itself under DRATETRA_TEST, so every place it writes is
 * inside a scratch folder and the test registry keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DrateTra.Tests
{
    /// <summary>
    /// Each test starts DrateTraSetup.exe under mono as a child process, with DRATETRA_TEST set to
    /// a new folder in the temp directory. It reads the child's error stream to the end, waits up
    /// to a minute, and returns the exit code. The checks then look at the files written into that
    /// folder and at the key HKCU\Software\DrateTraSetupTest. The install test removes what it
    /// installed with /go. The update test hands over a copy of the setup file as the update's
    /// target and compares its bytes before and after.
    /// </summary>
    public class SetupTests
    {
        /// <summary>
        /// The setup program is expected next to the test assembly.
        /// </summary>
        private static readonly string Setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DrateTraSetup.exe");

        private static int Run(string test, params string[] args)
        {
            // The arguments are joined with spaces and not quoted, so any caller passing a path
            // quotes it itself, as UpdateRefusesBadArguments does.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Setup + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["DRATETRA_TEST"] = test;
            using (Process setup = Process.Start(start))
            {
                // Draining the error stream before waiting keeps the child from stalling on a full
                // pipe. The text itself is thrown away.
                setup.StandardError.ReadToEnd();
                // If the setup takes longer than 60 seconds the test fails here, rather than the
                // exit code being read from a process that is still running.
                Assert.True(setup.WaitForExit(60000));
                return setup.ExitCode;
            }
        }

        private static string Scratch()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dratetra-setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void QuietInstallThenQuietRemove()
        {
            string test = Scratch();
            // /im runs the install without asking anything, and it must exit with 0.
            Assert.Equal(0, Run(test, "/im"));
            string app = Path.Combine(test, "Programs", "DrateTra Messenger.exe");
            Assert.Equal("DrateTra Messenger", FileVersionInfo.GetVersionInfo(app).ProductName);
            Assert.True(File.Exists(Path.Combine(test, "Programs", "uninstall.exe")));
            Assert.True(File.Exists(Path.Combine(test, "StartMenu", "DrateTra Messenger.lnk")));
            using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(@"Software\DrateTraSetupTest"))
            {
                // The uninstall entry runs the installed uninstall.exe with /go, the same mode
                // used for the removal below.
                Assert.Equal("\"" + Path.Combine(test, "Programs", "uninstall.exe") + "\" /go", entry.GetValue("UninstallString"));
                long bytes = new FileInfo(app).Length + new FileInfo(Path.Combine(test, "Programs", "uninstall.exe")).Length;
                // EstimatedSize is the two files' combined size in KB, rounded down by integer
                // division. For example, 2,500,000 bytes gives 2441.
                Assert.Equal((int)(bytes / 1024), entry.GetValue("EstimatedSize"));
            }

            // The app's data: root files and profiles go, the user's files in Data stay.
            File.WriteAllText(Path.Combine(test, "tabs.txt"), "x");
            // ho-so holds profile folders, here one for zalo2 with a file inside it.
            Directory.CreateDirectory(Path.Combine(test, "ho-so", "zalo2"));
            File.WriteAllText(Path.Combine(test, "ho-so", "zalo2", "a.dat"), "x");
            Directory.CreateDirectory(Path.Combine(test, "Data"));
            File.WriteAllText(Path.Combine(test, "Data", "mine.txt"), "x");

            // /go together with /im removes everything quietly and must also exit with 0.
            Assert.Equal(0, Run(test, "/go", "/im"));
            Assert.False(File.Exists(Path.Combine(test, "tabs.txt")));
            Assert.False(Directory.Exists(Path.Combine(test, "ho-so")));
            Assert.True(File.Exists(Path.Combine(test, "Data", "mine.txt")));
            Assert.False(File.Exists(app));
            Assert.False(File.Exists(Path.Combine(test, "StartMenu", "DrateTra Messenger.lnk")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\DrateTraSetupTest"));
        }

        [Fact]
        public void UpdateRefusesBadArguments()
        {
            string test = Scratch();
            string other = Path.Combine(test, "other.exe");
            // The copy stands in as the program being updated, so any write to it would show up in
            // the byte comparison.
            File.Copy(Setup, other);
            byte[] before = File.ReadAllBytes(other);
            // A process id that is not a number is refused with exit code 5.
            Assert.Equal(5, Run(test, "/cap-nhat", "abc", "\"" + other + "\""));
            // A numeric id of 1 is refused with the same code.
            Assert.Equal(5, Run(test, "/cap-nhat", "1", "\"" + other + "\""));
            // After both refusals the target file is byte for byte what it was.
            Assert.Equal(before, File.ReadAllBytes(other));
        }
    }
}
