/*
 * Downloads.Prepare in the test folder: a web tab's browser preferences point at the shared
 * folder, and a Zalo window's profile gets its Downloads linked there (through cmd.exe's mklink)
 * and its config.json the folder only where it held a default one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace DrateTra.Tests
{
    /// <summary>
    /// The "Sidebar" and "Data folder" names are xUnit collections, and tests in one collection
    /// never run at the same time; each test here resets the store with StoreTests.Fresh before it
    /// works in the shared test folder.
    /// </summary>
    [Collection("Data folder")]
    public class DownloadsTests
    {
        [Fact]
        public void WebRoutePointsTheBrowserAtTheSharedFolder()
        {
            StoreTests.Fresh();
            // The last argument is false here and true for builtIn below, and only this tab is
            // expected to get the session setting.
            Account added = Account.Web("webtai", "Tele", "https://web.telegram.org/", false);
            string profile = Paths.Profile(added.ProfileName);
            // The profile is made by hand with a lockfile in it, and after Prepare that lockfile
            // must be gone.
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, "lockfile"), "");
            Downloads.Prepare(added);

            Dictionary<string, object> json = WebPermission.Load(profile);
            Dictionary<string, object> download = WebPermission.Child(json, "download", false);
            Assert.Equal(Downloads.Folder, download["default_directory"]);
            Assert.Equal(false, download["prompt_for_download"]);
            Assert.Equal(Downloads.Folder, WebPermission.Child(json, "savefile", false)["default_directory"]);
            Assert.Equal(5, WebPermission.Child(json, "session", false)["restore_on_startup"]);
            Assert.False(File.Exists(Path.Combine(profile, "lockfile")));

            // A built-in tab keeps restoring its session.
            Account builtIn = Account.Web("webgoc", "Gốc", "https://web.telegram.org/", true);
            Downloads.Prepare(builtIn);
            json = WebPermission.Load(Paths.Profile(builtIn.ProfileName));
            Assert.Equal(Downloads.Folder, WebPermission.Child(json, "download", false)["default_directory"]);
            // For the built-in tab Child finds no "session" entry and returns null, while the
            // download folder is still set.
            Assert.Null(WebPermission.Child(json, "session", false));
        }

        // A Zalo window's profile with config.json holding text.
        private static string ZaloConfig(Account zalo, string text)
        {
            // Backslashes become forward slashes, so the home path uses the same separator as the
            // relative config path that Path.Combine joins to it.
            string home = Paths.Profile(zalo.ProfileName).Replace('\\', '/');
            string config = Path.Combine(home, "AppData/Roaming/ZaloData/config.json");
            // CreateDirectory makes every missing folder of AppData/Roaming/ZaloData in one call,
            // because the profile does not exist before this.
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, text);
            return config;
        }

        [Fact]
        public void ZaloRouteLinksDownloadsAndReplacesOnlyADefaultFolder()
        {
            StoreTests.Fresh();
            // The path here ends in "Zalo Received Files" under Documents, which Prepare treats as
            // a default folder and replaces.
            string before = "{\"lang\":\"vi\",\"new_zrf_path\":{\"path\":\"C:\\\\Users\\\\an\\\\Documents\\\\Zalo Received Files\",\"version\":1},\"z\":2}";
            string config = ZaloConfig(Store.Zalo(2), before);
            Downloads.Prepare(Store.Zalo(2));
            // The profile's Downloads leads to the shared folder, and its log names that folder.
            string home = Paths.Profile(Store.Zalo(2).ProfileName).Replace('\\', '/'), log = Path.Combine(home, "downloads-tro-vao.txt");
            // A file written through the profile's Downloads shows up in Downloads.Folder, which
            // proves a link and not a copy.
            File.WriteAllText(Path.Combine(home, "Downloads/tu-zalo.txt"), "");
            Assert.True(File.Exists(Path.Combine(Downloads.Folder, "tu-zalo.txt")));
            Assert.Equal(Downloads.Folder, File.ReadAllText(log));
            // A second start leaves the link as it is.
            DateTime made = File.GetLastWriteTimeUtc(log);
            Downloads.Prepare(Store.Zalo(2));
            Assert.Equal(made, File.GetLastWriteTimeUtc(log));
            // Serialize gives the folder as a quoted JSON string with its backslashes escaped, so
            // the expected text matches whatever the folder path is.
            string folder = new JavaScriptSerializer().Serialize(Downloads.Folder);
            // Only the path value changes: key order, "lang", "version":1 and "z":2 stay, and no
            // whitespace is added.
            Assert.Equal("{\"lang\":\"vi\",\"new_zrf_path\":{\"path\":" + folder + ",\"version\":1},\"z\":2}", File.ReadAllText(config, Encoding.UTF8));
            // The untouched original is kept beside the config as config.json.truoc-bean.
            Assert.Equal(before, File.ReadAllText(config + ".truoc-bean"));

            // A path the user chose is not a default folder, so the file must stay byte for byte.
            string mine = "{\"new_zrf_path\":{\"path\":\"D:\\\\Tai ve\",\"version\":1}}";
            config = ZaloConfig(Store.Zalo(3), mine);
            Downloads.Prepare(Store.Zalo(3));
            Assert.Equal(mine, File.ReadAllText(config));
        }

        [Fact]
        public void ZaloRouteAddsTheSettingWhenMissing()
        {
            StoreTests.Fresh();
            string config = ZaloConfig(Store.Zalo(4), "{ }");
            Downloads.Prepare(Store.Zalo(4));
            string folder = new JavaScriptSerializer().Serialize(Downloads.Folder);
            // From "{ }" the setting is added with version 0, inserted after the opening brace,
            // and the original " }" is left as it was.
            Assert.Equal("{\"new_zrf_path\":{\"path\":" + folder + ",\"version\":0} }", File.ReadAllText(config, Encoding.UTF8));
        }
    }
}
