/*
 * Opens an account according to its kind. Web accounts start the chosen browser with a profile
 * folder per account. Added programs start from their own folder, with Cluega first tried through
 * CluegaTags. Zalo and Lark run either as the PC's own user or under a private home folder. That
 * home folder is handed over by swapping three environment variables for the moment of the start
 * and restoring them in a finally.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace DrateTra {
    // Every account signs in in its own browser folder, so all accounts stay open at once.
    internal static class Launcher {
        public static void Open(Account a, string url) {
            // A built-in tab opens as an app window; a web tab she added opens in a new window.
            Browse(a, (a.BuiltIn ? "--app=\"" : "--new-window \"") + url + "\"");
        }

        // A page in a new window: never --app.
        public static void OpenWindow(Account a, string url) {
            Browse(a, "--new-window \"" + url + "\"");
        }

        // The account's page in its browser, in the account's own profile folder, with its
        // download policy applied.
        static void Browse(Account a, string what) {
            // Null when the account's browser isn't installed; the thrown message is the text
            // shown to her.
            var b = Browsers.Of(a);
            if (b == null) {
                throw new FileNotFoundException(
                    "Không tìm thấy " + Browsers.NameOf(a) + ". Xóa tab này rồi thêm lại bằng trình duyệt khác.");
            }
            Downloads.Prepare(a);
            // The msImplicitSignin feature is disabled only for Edge; the notification features
            // are disabled for every browser.
            var features = (b.Id == "msedge" ? "msImplicitSignin," : "")
                + "NativeNotifications,SystemNotifications";
            // The per-profile --user-data-dir is what keeps each account signed in separately. The
            // path is quoted for folders with spaces.
            Process.Start(b.Exe, "--user-data-dir=\"" + Paths.Profile(a.ProfileName) + "\" "
                + what + " --no-first-run"
                + " --no-default-browser-check --disable-sync"
                // A built-in tab runs without extensions unless she turned them on.
                + (a.BuiltIn && !a.Extensions ? " --disable-extensions" : "")
                + (a.BuiltIn ? "" : " --disable-session-crashed-bubble --hide-crash-restore-bubble")
                + " --disable-features=" + features);
        }

        // Opens an account: a web account's page, a desktop program she added, or the
        // Zalo/Lark desktop app.
        public static void Start(Account a) {
            if (a.Kind == Kind.Web) {
                // A start page is used once, then falls back to the account's own page.
                var url = a.StartUrl ?? a.Url;
                a.StartUrl = null;
                Open(a, url);
                return;
            }
            if (a.Kind == Kind.PcApp) {
                if (!File.Exists(a.Program)) {
                    throw new FileNotFoundException("Không tìm thấy file:\n" + a.Program
                        + "\n\nỨng dụng đã bị gỡ hoặc chuyển chỗ: xóa tab này rồi thêm lại bằng nút +.");
                }
                // When the Cluega start refuses, this falls through to the plain shell start
                // below.
                if (Store.IsCluega(a) && StartCluega(a.Program)) return;
                Process.Start(new ProcessStartInfo(a.Program) { UseShellExecute = true,
                    // The program runs from its own folder.
                    WorkingDirectory = Path.GetDirectoryName(a.Program) });
                return;
            }
            // Holds the Zalo or Lark program path for the account's kind, or null when it isn't
            // installed.
            var program = Programs.Of(a.Kind);
            if (program == null) {
                throw new FileNotFoundException("Không tìm thấy " + Programs.FileName(a.Kind) + " trên máy.");
            }
            var info = new ProcessStartInfo(program);
            info.UseShellExecute = false;    // so the environment set below reaches it
            // Downloads are prepared only when none of the account's processes is running.
            if (a.Pids.Count == 0) Downloads.Prepare(a);
            // The main account runs on the PC's own user folders.
            if (a.Kind == Kind.ZaloDefault || a.Key == "larkpc") {
                Process.Start(info);
                return;
            }
            // Any other account gets its own home folder.
            var home = Paths.Profile(a.ProfileName);
            foreach (var sub in new[] { @"AppData\Roaming", @"AppData\Local", "Documents", "Downloads", "Desktop" }) {
                Directory.CreateDirectory(Path.Combine(home, sub));
            }
            // Only while the program starts, then restored straight away.
            string[] vars = { "USERPROFILE", "APPDATA", "LOCALAPPDATA" };
            // A profile folder X gives USERPROFILE=X, APPDATA=X\AppData\Roaming and
            // LOCALAPPDATA=X\AppData\Local, the folders created just above.
            var values = new[] { home, Path.Combine(home, @"AppData\Roaming"), Path.Combine(home, @"AppData\Local") };
            var before = new string[vars.Length];
            try {
                for (var i = 0; i < vars.Length; i++) {
                    before[i] = Environment.GetEnvironmentVariable(vars[i]);
                    Environment.SetEnvironmentVariable(vars[i], values[i]);
                }
                Process.Start(info);
            } finally {
                // The variables belong to this whole process, so they are restored even when
                // Process.Start throws.
                for (var i = 0; i < vars.Length; i++) Environment.SetEnvironmentVariable(vars[i], before[i]);
            }
        }

        // Starts the Cluega client prepared by CluegaTags; false when it refuses to start
        // that way, so the caller falls back to a plain start.
        static bool StartCluega(string exe) {
            // Watch is called before the process starts.
            CluegaTags.Watch();
            var info = new ProcessStartInfo(exe);
            info.WorkingDirectory = Path.GetDirectoryName(exe);
            CluegaTags.Prepare(info);
            try {
                Process.Start(info);
                return true;
            } catch (Win32Exception) {
                return false;
            }
        }
    }
}
