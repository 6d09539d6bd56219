/*
 * The tabs through the started sidebar: a tab's click starts its program and the page says it is
 * opening it, or what is missing; with little memory left a start is asked about first; a program
 * added from its file; the split view items; a web tab's extension switch; a new toast that
 * becomes a notice; an update handed to the setup; the Data folder button. A program here is a
 * small shell script under the program's file name that notes how it was started. Each test starts
 * its own sidebar and ends it through Quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using Timer = System.Windows.Forms.Timer;

namespace DrateTra.Tests
{
    /// <summary>
    /// Each test gets a Sidebar from SidebarTests.Started and closes it with Quit(false) in a
    /// finally block. It reaches the Sidebar's private methods through Call and its private fields
    /// through Get, both by reflection on the names. Programs are shell scripts saved under a
    /// program's file name and marked executable. When one runs, it writes its arguments, working
    /// folder and USERPROFILE to a .ran file, and Ran waits for that file while pumping the
    /// sidebar's messages. ProgramFiles and PATH are pointed at test folders to choose which script
    /// gets started, and are put back afterwards.
    /// </summary>
    [Collection("Sidebar")]
    public class SidebarTabsTests : IDisposable
    {
        // Enough free memory for a tab to start without asking, unless a test says otherwise.
        private readonly Func<double> memory = Sidebar.FreeMemory;

        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts with 64 unless it sets
        /// a lower value, as the low-memory test does.
        /// </summary>
        public SidebarTabsTests() { Sidebar.FreeMemory = () => 64; }

        public void Dispose() { Sidebar.FreeMemory = memory; }

        // A stand-in program: writes its arguments, its folder and USERPROFILE to <file>.ran.
        static string Script(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name);
            // The line has three fields split by a bar: index 0 holds the arguments, index 1 the
            // working folder, and index 2 USERPROFILE. The file name is the script's own path with
            // .ran added.
            File.WriteAllText(file, "#!/bin/sh\necho \"$*|$(pwd)|$USERPROFILE\" > \"$0.ran\"\n");
            // The script must be executable before anything starts it, so the test waits for chmod
            // to finish.
            using (Process chmod = Process.Start("chmod", "+x \"" + file + "\"")) chmod.WaitForExit();
            // Deleting an old .ran file makes Ran wait for the output of this run.
            File.Delete(file + ".ran");
            return file;
        }

        // What the program noted once it ran; the sidebar's timers go on meanwhile.
        static string[] Ran(string file)
        {
            // This waits up to 100 rounds of 100 ms, about ten seconds. If the file never appears,
            // ReadAllText throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(file + ".ran"); i++) SidebarTests.Pump(100);
            // One more round after the file appears gives the script time to finish writing its
            // line.
            SidebarTests.Pump(100);
            // Trim drops the newline that echo adds.
            return File.ReadAllText(file + ".ran").Trim().Split('|');
        }

        static object Call(Sidebar bar, string name, params object[] args)
        {
            // Methods are matched by name and argument count only, and the first match is invoked.
            // If nothing matches, MissingMethodException is thrown.
            foreach (MethodInfo m in typeof(Sidebar).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance))
                if (m.Name == name && m.GetParameters().Length == args.Length) return m.Invoke(bar, args);
            throw new MissingMethodException(name);
        }

        static T Get<T>(Sidebar bar, string field)
        {
            return (T)typeof(Sidebar).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bar);
        }

        [Fact]
        public void ATabsClickStartsItsBrowserAndThePageSaysItIsOpening()
        {
            string root = Path.Combine(TestFolder.Path, "programmi");
            // Edge is looked up at Microsoft\Edge\Application under ProgramFiles, so the script is
            // placed there.
            string edge = Script(Path.Combine(root, "Microsoft", "Edge", "Application"), "msedge.exe");
            string was = Environment.GetEnvironmentVariable("ProgramFiles");
            Sidebar bar = SidebarTests.Started();
            try
            {
                Account mess = bar.AccountOf("mess");
                // ProgramFiles is changed only after the sidebar has started, so only this Select
                // sees the test folder.
                Environment.SetEnvironmentVariable("ProgramFiles", root);
                Call(bar, "Select", mess);
                string args = Ran(edge)[0];
                // The browser gets its own profile folder from Paths.Profile and opens the
                // Messenger page as an app window.
                Assert.Contains("--user-data-dir=" + Paths.Profile("messenger"), args);
                Assert.Contains("--app=https://www.facebook.com/messages", args);
                // In hand with no window yet, started just now: the page says "Đang mở Messenger…".
                Assert.Same(mess, Get<Account>(bar, "active"));
                Assert.True(Get<bool>(bar, "welcome"));
                // LaunchedAt was set moments ago, well within 25 seconds.
                Assert.True((DateTime.Now - mess.LaunchedAt).TotalSeconds < 25);
                Assert.Null(Get<string>(bar, "notice"));

                // With no browser on the machine the page says what is missing instead.
                Environment.SetEnvironmentVariable("ProgramFiles", null);
                // The launch time from the first start is cleared, so this Select tries to start
                // the tab again.
                mess.LaunchedAt = DateTime.MinValue;
                Call(bar, "Select", mess);
                // Without ProgramFiles no Edge is found, and the notice is flagged as bad.
                Assert.StartsWith("Không tìm thấy Microsoft Edge.", Get<string>(bar, "notice"));
                Assert.True(Get<bool>(bar, "noticeBad"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramFiles", was);
                bar.Quit(false);
            }
        }

        [Fact]
        public void WithLittleMemoryLeftATabStartsOnlyWhenSheSaysSo()
        {
            string exe = Script(Path.Combine(TestFolder.Path, "ram"), "Nang.exe");
            // With 0.5 as the free memory, Select asks before starting.
            Sidebar.FreeMemory = () => 0.5;
            Sidebar bar = SidebarTests.Started();
            try
            {
                Account pc = Account.Pc("pc91", "Nang", exe);
                Get<List<Account>>(bar, "accounts").Add(pc);
                // Answer sets the reply for the dialog with this title. Hủy bỏ leaves LaunchedAt
                // at MinValue, so nothing was started.
                SidebarTests.Answer("Máy sắp hết RAM", "Hủy bỏ");
                Call(bar, "Select", pc);
                Assert.Equal(DateTime.MinValue, pc.LaunchedAt);

                // With Vẫn mở the program starts, and its working folder is the folder its file is
                // in.
                SidebarTests.Answer("Máy sắp hết RAM", "Vẫn mở");
                Call(bar, "Select", pc);
                Assert.Equal(Path.GetDirectoryName(exe), Ran(exe)[1]);
            }
            finally { bar.Quit(false); }
        }

        [Fact]
        public void AProgramAddedFromItsFileGetsATabAndStartsInItsFolder()
        {
            // Both the folder name and the file name contain a space.
            string exe = Script(Path.Combine(TestFolder.Path, "ung dung"), "Ghi chu.exe");
            Sidebar bar = SidebarTests.Started();
            List<Account> accounts = Get<List<Account>>(bar, "accounts");
            try
            {
                Call(bar, "AddProgram", exe);
                Account pc = accounts.Find(x => x.Program == exe);
                // The key is pc followed by digits. The name is the file name without .exe, and
                // the tab is saved as key, name and path separated by bars.
                Assert.Matches(@"^pc\d+$", pc.Key);
                Assert.Equal("Ghi chu", pc.Name);
                Assert.Contains(pc.Key + "|Ghi chu|" + exe, File.ReadAllText(Paths.PcAppFile));
                Assert.Equal(Path.GetDirectoryName(exe), Ran(exe)[1]);
                Assert.Same(pc, Get<Account>(bar, "active"));

                // The same file again is the tab already there.
                int count = accounts.Count;
                // Adding the same file a second time leaves the number of tabs unchanged.
                Call(bar, "AddProgram", exe);
                Assert.Equal(count, accounts.Count);
            }
            finally
            {
                // The tab is removed and the store saved, so the tab does not stay on disk for
                // later tests.
                accounts.RemoveAll(x => x.Program == exe);
                Store.Save(accounts);
                bar.Quit(false);
            }
        }

        [Fact]
        public void AMissingProgramsPageShowsAllOfItsAdvice()
        {
            Sidebar bar = SidebarTests.Started();
            try
            {
                // The program's folder is never created, so Select ends with advice about a
                // missing program.
                Account pc = Account.Pc("pc92", "Da go", Path.Combine(TestFolder.Path, "da go", "Da go.exe"));
                Get<List<Account>>(bar, "accounts").Add(pc);
                Call(bar, "Select", pc);
                string advice = Get<string>(bar, "notice");
                Assert.EndsWith("xóa tab này rồi thêm lại bằng nút +.", advice);
                int top = -1, bottom = -1;
                // The page is captured with the notice shown, and again after Say(null, false)
                // clears it. For each row, only the first differing pixel right of Px(92) is
                // looked for, and top and bottom keep the first and last rows that differ.
                using (Bitmap with = Page(bar))
                {
                    Call(bar, "Say", null, false);
                    // The rows the message changes on the page span all its lines but the last's height.
                    using (Bitmap without = Page(bar))
                        for (int y = 0; y < with.Height; y++)
                            for (int x = bar.Px(92); x < with.Width; x++)
                                if (with.GetPixel(x, y) != without.GetPixel(x, y)) { if (top < 0) top = y; bottom = y; break; }
                }
                using (Font small = new Font("Segoe UI", 8.5f))
                {
                    // The advice is measured wrapped to the width the page gives it. For example,
                    // with a measured height of 60 and a small.Height of 15, the changed rows must
                    // span more than 45 pixels.
                    Size need = TextRenderer.MeasureText(advice, small, new Size(bar.Width - bar.Px(132), 0),
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    Assert.True(bottom - top > need.Height - small.Height, (bottom - top) + " of " + need.Height);
                }
            }
            finally { bar.Quit(false); }
        }

        static Bitmap Page(Sidebar bar)
        {
            // DrawToBitmap renders the whole form at its current size.
            Bitmap shot = new Bitmap(bar.Width, bar.Height);
            bar.DrawToBitmap(shot, new Rectangle(0, 0, bar.Width, bar.Height));
            return shot;
        }

        [Fact]
        public void SplitItemsPairTwoZaloTabsAndTurnTheSplitOff()
        {
            Sidebar bar = SidebarTests.Started();
            try
            {
                List<Account> accounts = Get<List<Account>>(bar, "accounts");
                // Store.Zalo(7) and Store.Zalo(8) are Zalo tabs numbered 7 and 8, and their pair
                // is shown as Zalo 7 | Zalo 8.
                Account left = Store.Zalo(7), right = Store.Zalo(8);
                accounts.Add(left);
                Assert.False(SplitItems(bar).DropDownItems[0].Enabled);   // one Zalo tab: nothing to pair
                accounts.Add(right);
                ToolStripItem pair = SplitItems(bar).DropDownItems[0];
                Assert.Equal("Zalo 7 | Zalo 8", pair.Text);
                // Clicking the pair makes the left tab splitLeft, the right tab splitRight, and
                // the left tab active.
                pair.PerformClick();
                Assert.Same(left, Get<Account>(bar, "splitLeft"));
                Assert.Same(right, Get<Account>(bar, "splitRight"));
                Assert.Same(left, Get<Account>(bar, "active"));

                // The menu is built again so the item shows the current split as checked. Its last
                // item turns the split off.
                ToolStripMenuItem items = SplitItems(bar);
                Assert.True(((ToolStripMenuItem)items.DropDownItems[0]).Checked);
                items.DropDownItems[items.DropDownItems.Count - 1].PerformClick();   // "Tắt chia đôi"
                Assert.Null(Get<Account>(bar, "splitLeft"));
            }
            finally { bar.Quit(false); }
        }

        static ToolStripMenuItem SplitItems(Sidebar bar)
        {
            // Each call builds a new menu, so the items reflect the tabs and split at that moment.
            // The split submenu is the menu's first item.
            ContextMenuStrip menu = new ContextMenuStrip();
            Call(bar, "AddSplitItems", menu);
            return (ToolStripMenuItem)menu.Items[0];
        }

        [Fact]
        public void ABuiltInWebTabsExtensionSwitchIsKeptForItsNextStart()
        {
            Sidebar bar = SidebarTests.Started();
            Account mess = bar.AccountOf("mess");
            // The current switch is kept so that the finally block can store it again through
            // MarkExtensions.
            bool was = mess.Extensions;
            try
            {
                ContextMenuStrip menu = new ContextMenuStrip();
                Call(bar, "AddExtensionItems", menu);
                // The first submenu lists the web tabs. Under each tab, the first entry is the
                // switch and the second opens its extensions page.
                ToolStripMenuItem tab = (ToolStripMenuItem)((ToolStripMenuItem)menu.Items[0]).DropDownItems[0];
                Assert.Equal("Messenger", tab.Text);
                ToolStripMenuItem on = (ToolStripMenuItem)tab.DropDownItems[0];
                Assert.Equal(was, on.Checked);
                Assert.Equal(was, tab.DropDownItems[1].Enabled);   // its extensions page only while they are on
                on.PerformClick();
                Assert.Equal(!was, mess.Extensions);
                // RestoredMessenger reads the tab back from the store, which shows the new value
                // was saved.
                Assert.Equal(!was, Store.RestoredMessenger().Extensions);
            }
            finally
            {
                Store.MarkExtensions("mess", was);
                bar.Quit(false);
            }
        }

        [Fact]
        public void ANewToastOfATabsProgramBecomesANoticeThatNamesItsChat()
        {
            Sidebar bar = SidebarTests.Started();
            try
            {
                Get<List<Account>>(bar, "accounts").Add(Account.Pc("pc90", "Ghi chu", "/khong/co/ghichu.exe"));
                // The map ties a notification's AppId to the key of the tab that owns it.
                Dictionary<string, string> owners = new Dictionary<string, string> { { "GhiChu.App", "pc90" } };
                List<Toast> center = new List<Toast> { new Toast { Id = 1, AppId = "GhiChu.App", Title = "Lan", Body = "Tin cũ" } };
                // The first read only notes what the notification centre already held.
                Call(bar, "TakeToasts", center, owners);
                Assert.DoesNotContain(bar.Notices, n => n.Key == "pc90");

                // Only toast 2 belongs to a tab. Toast 3's AppId is not in the map, so it makes no
                // notice.
                center.Add(new Toast { Id = 2, AppId = "GhiChu.App", Title = "Minh", Body = "Tối nay họp nhé", At = DateTime.Now });
                center.Add(new Toast { Id = 3, AppId = "Khac.App", Title = "Ai đó", Body = "Không phải tab nào" });
                Call(bar, "TakeToasts", center, owners);
                Notice notice = Assert.Single(bar.Notices.FindAll(n => n.Key == "pc90"));
                // The toast's Title becomes the notice's chat and its Body becomes the text.
                Assert.Equal("Minh", notice.Chat);
                Assert.Equal("Tối nay họp nhé", notice.Text);
                Assert.Single(bar.Notices);
            }
            finally { bar.Quit(false); }
        }

        [Fact]
        public void AnUpdateGoesToTheSetupWithThisProcessAndExeAndTheAppCloses()
        {
            // The script carries the setup's file name, and whatever arguments it is given end up
            // in its .ran file.
            string setup = Script(Path.Combine(TestFolder.Path, "cap nhat"), "DrateTraSetup.exe");
            Sidebar bar = SidebarTests.Started();
            // A setup that is not there: the problem comes back as text and the app stays.
            Assert.NotNull(bar.InstallUpdate(Path.Combine(TestFolder.Path, "khong-co.exe")));
            Assert.False(bar.IsDisposed);

            // On success InstallUpdate returns null and the sidebar disposes itself. The setup is
            // given /cap-nhat, this process's id and the app's path.
            Assert.Null(bar.InstallUpdate(setup));
            Assert.True(bar.IsDisposed);
            Assert.Equal("/cap-nhat " + Process.GetCurrentProcess().Id + " " + Application.ExecutablePath, Ran(setup)[0]);
        }

        [Fact]
        public void TheDataFolderButtonOpensTheFolderInTheFileManager()
        {
            string bin = Path.Combine(TestFolder.Path, "may");
            // Putting the test folder first on PATH makes this script the explorer.exe that gets
            // found.
            string explorer = Script(bin, "explorer.exe");
            string path = Environment.GetEnvironmentVariable("PATH");
            Sidebar bar = SidebarTests.Started();
            try
            {
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
                Call(bar, "OpenDataFolder");
                // The script received the Data folder's path as its only argument, and the folder
                // exists afterwards.
                Assert.Equal(Paths.DataFolder, Ran(explorer)[0]);
                Assert.True(Directory.Exists(Paths.DataFolder));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                bar.Quit(false);
            }
        }
    }
}
