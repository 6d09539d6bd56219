/*
 * Store's account lists in the run's test folder (TestFolder): what Save writes Load reads back,
 * removed keys and where the installed Cluega goes, the one-time Upgrade, the numbers NextNumber
 * hands out and the lines Load skips. The tests that use the list files share the "Data folder"
 * collection, so they never run at the same time; Fresh clears those files first.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace DrateTra.Tests
{
    [Collection("Data folder")]
    public class StoreTests
    {
        // Every list file Store and Programs keep, and the profile folders; the upgrade stamp is
        // written so Load skips Upgrade unless a test removes it.
        internal static void Fresh()
        {
            // Every delete below goes under Paths.Root, so this check fails the test before
            // anything is removed if Paths.Root is not the run's test folder.
            Assert.Equal(TestFolder.Path, Paths.Root);
            foreach (string file in new[] { Paths.NamesFile, Paths.AppsFile, Paths.OrderFile, Paths.RemovedFile, Paths.ZaloFile,
                Paths.LarkFile, Paths.PcAppFile, Paths.BrowserFile, Paths.SizeFile, Paths.MutedFile, Paths.ExtensionFile, Paths.ProgramFile })
                File.Delete(file);
            // Profile folders count toward NextZaloNumber (a zalo7 folder makes the next number
            // 8), so folders one test leaves would shift another test's numbers.
            string ho = Path.Combine(Paths.Root, "ho-so");
            if (Directory.Exists(ho)) Directory.Delete(ho, true);
            File.WriteAllText(Paths.UpgradeFile, "1.9");
        }

        /// <summary>
        /// Joined with spaces, the keys compare a whole list and its order in one assert, as in
        /// "zalo2 mess larkpc2".
        /// </summary>
        private static string Keys(List<Account> list)
        {
            return string.Join(" ", list.ConvertAll(a => a.Key));
        }

        private static Account Find(List<Account> list, string key)
        {
            return list.Find(a => a.Key == key);
        }

        [Fact]
        public void SaveThenLoadKeepsTabsNamesOrderAndSizes()
        {
            Fresh();
            List<Account> list = Store.Load();
            Assert.Equal("mess", Keys(list));
            // Beside only mess, the next Zalo number is 2, so this tab's key is zalo2; the Lark
            // tab saved below becomes larkpc2 the same way.
            Account zalo = Store.Zalo(Store.NextZaloNumber(list));
            zalo.Name = "Zalo bán hàng";
            zalo.WindowSize = new Size(900, 700);
            // The bar in the name comes back as a slash, since the apps file separates its fields
            // with bars.
            Account web = Account.Web("web20250101120000", "Tele|gram", "https://web.telegram.org/", false);
            web.BrowserId = "chrome";
            // On a profile other than its default, the tab still comes back under its own key.
            web.ProfileName = "webkhac";
            Account pc = Account.Pc("pc1", "Ghi chú", @"C:\Apps\Notes.exe");
            list[0].Maximized = true;
            // The tabs are saved out of the loaded order, so the keys read back show that Load
            // follows the saved order.
            Store.Save(new List<Account> { web, zalo, list[0], Store.Lark(Store.NextLarkNumber(list)), pc });

            List<Account> back = Store.Load();
            Assert.Equal("web20250101120000 zalo2 mess larkpc2 pc1", Keys(back));
            Assert.Equal("Tele/gram", back[0].Name);
            Assert.Equal("https://web.telegram.org/", back[0].Url);
            Assert.Equal("chrome", back[0].BrowserId);
            Assert.Equal("Zalo bán hàng", back[1].Name);
            Assert.Equal(new Size(900, 700), back[1].WindowSize);
            Assert.False(back[1].Maximized);
            Assert.True(back[2].Maximized);
            Assert.True(back[2].WindowSize.IsEmpty);
            Assert.Equal(Kind.LarkApp, back[3].Kind);
            Assert.Equal(@"C:\Apps\Notes.exe", back[4].Program);
        }

        [Fact]
        public void LoadLeavesOutRemovedKeysAndPutsCluegaAfterLark()
        {
            Fresh();
            File.WriteAllLines(Paths.ZaloFile, new[] { "zalo2", "zalo3" });
            File.WriteAllLines(Paths.LarkFile, new[] { "larkpc2" });
            Store.MarkRemoved("zalo3", true);
            string cluega = Path.Combine(Paths.Root, "cluega-im-desktop.exe");
            // The file is empty; RememberCluega is given only a path that exists, and its true
            // result shows it took it.
            File.WriteAllText(cluega, "");
            Assert.True(Programs.RememberCluega(cluega));
            // With no order file, Cluega's tab cluegapc comes right after the Lark tab, and the
            // removed zalo3 is missing though the Zalo file still names it.
            Assert.Equal("zalo2 mess larkpc2 cluegapc", Keys(Store.Load()));

            Store.MarkRemoved("mess", true);
            Store.MarkRemoved(Store.CluegaKey, true);
            Assert.Equal("zalo2 larkpc2", Keys(Store.Load()));
        }

        [Fact]
        public void UpgradeTakesOldZaloWindowsAndDropsRetiredServicesOnce()
        {
            Fresh();
            File.Delete(Paths.UpgradeFile);
            File.WriteAllLines(Paths.OrderFile, new[] { "zalo2" });
            Directory.CreateDirectory(Paths.Profile("zalo3"));
            // After Upgrade, the Zalo file holds its own keys (zalo5, zalo2), the order file's
            // zalo2 and the zalo3 profile folder, sorted and with zalo2 once.
            File.WriteAllLines(Paths.ZaloFile, new[] { "zalo5", "zalo2" });
            File.WriteAllLines(Paths.RemovedFile, new[] { "lark" });
            string[] apps = { "web1|Ads|https://ads.cluega.com/", "web2|Lark|https://www.larksuite.com/", "web3|Tele|https://web.telegram.org/" };
            File.WriteAllLines(Paths.AppsFile, apps);

            Store.Load();
            Assert.Equal(new[] { "zalo2", "zalo3", "zalo5" }, File.ReadAllLines(Paths.ZaloFile));
            // Cluega's tab goes; Lark's stays, its key being removed.
            Assert.Equal(new[] { apps[1], apps[2] }, File.ReadAllLines(Paths.AppsFile));

            // After the first Load, Upgrade does not run again: the same three lines, Cluega's
            // included, come through unchanged.
            File.WriteAllLines(Paths.AppsFile, apps);
            Store.Load();
            Assert.Equal(apps, File.ReadAllLines(Paths.AppsFile));
        }

        [Fact]
        public void NextNumberSkipsRemovedListedAndFolderNumbers()
        {
            Fresh();
            Assert.Equal(2, Store.NextZaloNumber(new List<Account>()));
            Store.MarkRemoved("zalo5", true);
            Directory.CreateDirectory(Paths.Profile("zalo7"));
            List<Account> list = new List<Account> { Store.Zalo(2), Store.Lark(3) };
            // The result is one past the highest Zalo number seen: listed 2, removed 5 and folder
            // 7 give 8.
            Assert.Equal(8, Store.NextZaloNumber(list));
            // Lark counts only Lark numbers here: Lark(3) gives 4, untouched by the Zalo 5 and 7.
            Assert.Equal(4, Store.NextLarkNumber(list));
        }

        [Fact]
        public void LoadSkipsLinesItCannotUse()
        {
            Fresh();
            // Only web1 is kept: abc's key does not start with web, web2 has no name and web3's
            // address has no scheme.
            File.WriteAllLines(Paths.AppsFile, new[] { "web1|Tele|https://web.telegram.org/", "abc|Bad|https://x.com/", "web2||https://x.com/", "web3|Rel|telegram.org" });
            // pc2 points at a .txt file and x3's key does not start with pc, so neither loads.
            File.WriteAllLines(Paths.PcAppFile, new[] { "pc1|Notes|C:\\Notes.exe", "pc2|Doc|C:\\a.txt", "x3|Bad|C:\\b.exe" });
            File.WriteAllLines(Paths.BrowserFile, new[] { "web1|msedge", "mess|chrome" });
            // An empty name leaves the default Messenger, a line with no key is skipped, and only
            // the first = splits, so pc1 is named Sổ=Ghi.
            File.WriteAllLines(Paths.NamesFile, new[] { "mess=", "=Nobody", "pc1=Sổ=Ghi" });
            // The fields are key, width, height and a maximized flag: mess is maximized, while a
            // width of 30000 and a width that is not a number both leave no size.
            File.WriteAllLines(Paths.SizeFile, new[] { "mess|0|0|1", "web1|30000|500|0", "pc1|x|1|0" });

            List<Account> list = Store.Load();
            Assert.Equal("mess web1 pc1", Keys(list));
            Assert.Null(Find(list, "web1").BrowserId);
            Assert.Null(Find(list, "mess").BrowserId);
            Assert.Equal("Messenger", Find(list, "mess").Name);
            Assert.Equal("Sổ=Ghi", Find(list, "pc1").Name);
            Assert.True(Find(list, "mess").Maximized);
            Assert.True(Find(list, "web1").WindowSize.IsEmpty);
        }
    }
}
