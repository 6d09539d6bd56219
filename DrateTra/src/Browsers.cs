/*
 * The browsers a web tab can open in, by the ids Browser knows: Edge through Paths.Edge, the
 * others where each installs, under Program Files, Program Files (x86) or the user's own
 * Paths.Local. A tab without a BrowserId opens in Edge. The browser picked last in the add
 * dialog is kept in Paths.LastBrowserFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DrateTra {
    internal static class Browsers {
        // id, name, and the path under an install root; Edge is found by Paths.Edge.
        static readonly string[][] Known = {
            new[] { "msedge", "Microsoft Edge", @"Microsoft\Edge\Application\msedge.exe" },
            new[] { "chrome", "Google Chrome", @"Google\Chrome\Application\chrome.exe" },
            new[] { "browser", "Cốc Cốc", @"CocCoc\Browser\Application\browser.exe" },
            new[] { "brave", "Brave", @"BraveSoftware\Brave-Browser\Application\brave.exe" },
            new[] { "opera", "Opera", @"Programs\Opera\opera.exe" },
            new[] { "opera_gx", "Opera GX", @"Programs\Opera GX\opera.exe" },
            new[] { "vivaldi", "Vivaldi", @"Vivaldi\Application\vivaldi.exe" },
        };

        // The installed entry, or null.
        static Browser Find(string[] known) {
            var exe = known[0] == "msedge" ? Paths.Edge() : Under(known[2]);
            return exe == null ? null : new Browser { Id = known[0], Name = known[1], Exe = exe };
        }

        static string Under(string relative) {
            foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramFiles"),
                                         Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Paths.Local }) {
                if (string.IsNullOrEmpty(root)) continue;
                var path = Path.Combine(root, relative);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        // The installed browsers in the order above; withEdge false leaves Edge out.
        public static List<Browser> Installed(bool withEdge) {
            var list = new List<Browser>();
            foreach (var known in Known) {
                if (!withEdge && known[0] == "msedge") continue;
                var b = Find(known);
                if (b != null) list.Add(b);
            }
            return list;
        }

        // The account's browser, or null when it isn't installed.
        public static Browser Of(Account a) {
            var id = a.BrowserId ?? "msedge";
            foreach (var known in Known) {
                if (known[0] == id) return Find(known);
            }
            return null;
        }

        // The name of the account's browser, installed or not; an unknown id is shown as it is.
        public static string NameOf(Account a) {
            var id = a.BrowserId ?? "msedge";
            foreach (var known in Known) {
                if (known[0] == id) return known[1];
            }
            return id;
        }

        // The process image names of every known browser, for Scanner.
        public static List<string> ProcessNames() {
            var names = new List<string>();
            foreach (var known in Known) {
                var name = Path.GetFileName(known[2]);
                if (!names.Contains(name)) names.Add(name);
            }
            return names;
        }

        // Null before any choice was kept.
        public static string LastChoice() {
            if (!File.Exists(Paths.LastBrowserFile)) return null;
            var id = File.ReadAllText(Paths.LastBrowserFile, Encoding.UTF8).Trim();
            return id.Length > 0 ? id : null;
        }

        public static void RememberChoice(string id) {
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllText(Paths.LastBrowserFile, id, Encoding.UTF8);
        }
    }
}
