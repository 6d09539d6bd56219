/*
 * Builds the account list from plain text files under Paths.Root and writes it back. Load first
 * runs a one-time Upgrade. It then adds the built-in and numbered accounts, drops removed keys,
 * and adds the web tabs and programs she added. After that it lays on browsers, names, muted and
 * extension flags, pictures, the saved order and window sizes. Save rewrites every list file from
 * the list it is given, so an account left out of that list is gone from disk. The numbered Zalo
 * and Lark keys are handed out by NextNumber, which never reuses a number seen in the removed
 * file, the list or the ho-so folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DrateTra {
    // Everything the app keeps about itself is plain text: account lists here, per-account
    // data under Paths.Profile.
    internal static class Store {
        /// <summary>
        /// Fixed key of the built-in Cluega account, also looked up in the removed list by Load.
        /// </summary>
        public const string CluegaKey = "cluegapc";

        /// <summary>
        /// Captures the digits after the prefix: "zalo12" gives 12, while "zalo" or "zalo2a" do not
        /// match and are ignored wherever the pattern is used.
        /// </summary>
        private static readonly Regex ZaloKey = new Regex(@"^zalo(\d+)$");
        private static readonly Regex LarkKey = new Regex(@"^larkpc(\d+)$");

        // Account "mess" is a browser.
        private static Account Messenger() {
            // The true flag makes it a built-in tab, and ProfileName equal to DefaultProfile keeps
            // Save from writing it to apps.txt unless its profile is later changed.
            var a = Account.Web("mess", "Messenger", "https://www.facebook.com/messages", true);
            a.ProfileName = a.DefaultProfile = "messenger";
            return a;
        }

        // The Zalo tab's default account.
        public static Account MainZalo() { return Account.Create("zalo1", "Zalo chính", "Z1", Kind.ZaloDefault); }

        /// <summary>
        /// The number runs through key, name and initials alike: Zalo(3) gives "zalo3", "Zalo 3"
        /// and "Z3".
        /// </summary>
        public static Account Zalo(int number) {
            return Account.Create("zalo" + number, "Zalo " + number, "Z" + number, Kind.ZaloProfile);
        }

        public static Account LarkApp() { return NewLark("larkpc", "Lark PC", "L"); }
        public static Account Lark(int number) {
            return NewLark("larkpc" + number, "Lark PC " + number, "L" + number);
        }

        /// <summary>
        /// Shared by the main and the numbered Lark accounts. Each one's picture comes from the
        /// installed program, and it is null when there is none.
        /// </summary>
        static Account NewLark(string key, string name, string initials) {
            var a = Account.Create(key, name, initials, Kind.LarkApp);
            a.AutoAvatar = LarkIcon();
            return a;
        }

        /// <summary>
        /// BuiltIn keeps it out of pc.txt on Save, so Load adds it again from the installed program
        /// on each start rather than from a saved line.
        /// </summary>
        public static Account CluegaApp(string exe) {
            var a = Account.Pc(CluegaKey, "Cluega PC", exe);
            a.BuiltIn = true;
            return a;
        }

        /// <summary>
        /// Goes by the executable's file name alone, whatever the key. A program she added that
        /// points at the same file therefore counts too, which stops Load adding a second one and
        /// makes Launcher use the special start.
        /// </summary>
        public static bool IsCluega(Account a) {
            return a.Kind == Kind.PcApp
                && string.Equals(Path.GetFileName(a.Program), "cluega-im-desktop.exe", StringComparison.OrdinalIgnoreCase);
        }

        // The desktop app's own icon — nothing is fetched.
        public static Bitmap LarkIcon() {
            var exe = Programs.Lark();
            // Without an installed program there is nothing to take an icon from.
            if (exe == null) return null;
            try {
                using (var ico = Icon.ExtractAssociatedIcon(exe)) return ico.ToBitmap();
            } catch (Exception) {
                return null;    // never fail over an icon
            }
        }

        // The icon of a program file she adds: a 64 px image from its icon resource where
        // there is one, else its associated icon. Any failure gives no icon rather than
        // stopping her from adding the program.
        public static Bitmap ProgramIcon(string exe) {
            try {
                if (!File.Exists(exe)) return null;
                // One-element arrays ask for a single 64x64 icon at index 0. The call returns how
                // many it extracted.
                var icons = new IntPtr[1];
                var ids = new int[1];
                if (Win.PrivateExtractIcons(exe, 0, 64, 64, icons, ids, 1, 0) >= 1 && icons[0] != IntPtr.Zero) {
                    try {
                        // ToBitmap copies the pixels, and the finally then frees the native
                        // handle, which Icon.FromHandle does not take ownership of.
                        using (var ico = Icon.FromHandle(icons[0])) return ico.ToBitmap();
                    } finally {
                        Win.DestroyIcon(icons[0]);
                    }
                }
                // Reached when the file has no icon resource at that size.
                using (var ico = Icon.ExtractAssociatedIcon(exe)) return ico.ToBitmap();
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Each line is trimmed and blank lines are dropped, and a missing file gives an empty
        /// list, so every list file may safely be absent.
        /// </summary>
        static List<string> Lines(string path) {
            var list = new List<string>();
            if (File.Exists(path)) {
                foreach (var s in File.ReadAllLines(path, Encoding.UTF8)) {
                    if (s.Trim().Length > 0) list.Add(s.Trim());
                }
            }
            return list;
        }

        // Single-column account lists: removed, muted, extensions on — each a file of one
        // key per line.
        public static void MarkRemoved(string key, bool removed)    { Mark(Paths.RemovedFile, key, removed); }
        public static void MarkMuted(string key, bool muted)       { Mark(Paths.MutedFile, key, muted); }
        public static void MarkExtensions(string key, bool on)     { Mark(Paths.ExtensionFile, key, on); }
        /// <summary>
        /// Removes the first copy of the key and adds it at the end only when on. Marking twice
        /// therefore leaves one line, and unmarking a key not present changes nothing. The root
        /// folder is created first, since this may be the first file written.
        /// </summary>
        static void Mark(string file, string key, bool on) {
            var lines = Lines(file);
            lines.Remove(key);
            if (on) lines.Add(key);
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllLines(file, lines.ToArray(), Encoding.UTF8);
        }

        public static bool IsRemoved(string key) {
            return Lines(Paths.RemovedFile).Contains(key);
        }

        // The number for a new account's key — never one this PC has removed, listed or
        // already has a folder for.
        public static int NextZaloNumber(List<Account> list) { return NextNumber(list, ZaloKey, 1); }
        public static int NextLarkNumber(List<Account> list) { return NextNumber(list, LarkKey, 1); }

        // One above every number taken by a removed key, a listed account or a folder
        // under ho-so.
        static int NextNumber(List<Account> list, Regex pattern, int highest) {
            // The removed file seeds the taken set, so a new account never gets the number of one
            // that was removed.
            var taken = Lines(Paths.RemovedFile);
            foreach (var a in list) taken.Add(a.Key);
            var profiles = Path.Combine(Paths.Root, "ho-so");
            if (Directory.Exists(profiles)) {
                foreach (var d in Directory.GetDirectories(profiles)) taken.Add(Path.GetFileName(d));
            }
            foreach (var key in taken) {
                var m = pattern.Match(key);
                int n;
                // highest starts at 1, so the result is at least 2. For example, zalo2 listed,
                // zalo5 removed and a ho-so folder zalo7 give 7 + 1 = 8.
                if (m.Success && int.TryParse(m.Groups[1].Value, out n)) highest = Math.Max(highest, n);
            }
            return highest + 1;
        }

        // The numbered accounts a list file names, once each, the base one left out.
        static List<int> Extras(string file, Regex pattern) {
            var numbers = new List<int>();
            foreach (var key in Lines(file)) {
                var m = pattern.Match(key);
                int n;
                // Keeps numbers above 1 in file order with duplicates skipped: lines "zalo3",
                // "zalo1", "zalo3", "zaloX" give just [3].
                if (m.Success && int.TryParse(m.Groups[1].Value, out n) && n > 1 && !numbers.Contains(n)) numbers.Add(n);
            }
            return numbers;
        }

        // The one-time upgrade, applied once per PC (the upgrade file stamp): zalo2 and zalo3,
        // unless removed, go on the Zalo list when ordered or given a folder.
        static void Upgrade() {
            // Once the stamp file exists this returns at once, so the rest runs only on a PC that
            // has never been stamped.
            if (File.Exists(Paths.UpgradeFile)) return;
            Directory.CreateDirectory(Paths.Root);
            var removed = Lines(Paths.RemovedFile);
            var ordered = Lines(Paths.OrderFile);
            var zalo = new List<string>();
            foreach (var key in new[] { "zalo2", "zalo3" }) {
                if (removed.Contains(key)) continue;
                // A key counts when the order file names it or its profile folder exists. Such
                // keys go ahead of the lines already in the Zalo file, which follow without
                // duplicates.
                if (ordered.Contains(key) || Directory.Exists(Paths.Profile(key))) zalo.Add(key);
            }
            foreach (var key in Lines(Paths.ZaloFile)) {
                if (!zalo.Contains(key)) zalo.Add(key);
            }
            File.WriteAllLines(Paths.ZaloFile, zalo.ToArray(), Encoding.UTF8);

            // Retired services: drop the first added web tab on each one's host, unless
            // that service's key was removed.
            if (File.Exists(Paths.AppsFile)) {
                var apps = new List<string>(File.ReadAllLines(Paths.AppsFile, Encoding.UTF8));
                foreach (var old in new[] { new[] { "mycall", "sys.mycall.top" },
                                            new[] { "cluega", "ads.cluega.com" },
                                            new[] { "lark", "larksuite.com" } }) {
                    if (removed.Contains(old[0])) continue;
                    // The split is capped at three fields, so a URL containing '|' stays whole.
                    // The host must equal the service host or end in "." plus it, and only the
                    // first matching line per service is dropped.
                    var line = apps.FindIndex(delegate (string l) {
                        var p = l.Split(new[] { '|' }, 3);
                        Uri u;
                        return p.Length == 3 && Uri.TryCreate(p[2], UriKind.Absolute, out u)
                            && (u.Host == old[1] || u.Host.EndsWith("." + old[1]));
                    });
                    if (line >= 0) apps.RemoveAt(line);
                }
                File.WriteAllLines(Paths.AppsFile, apps.ToArray(), Encoding.UTF8);
            }
            // The stamp is written last, so if anything above throws, the whole upgrade runs again
            // on the next start.
            File.WriteAllText(Paths.UpgradeFile, "1.9");
        }

        public static List<Account> Load() {
            // Runs before any list is read, so everything below sees the upgraded files.
            Upgrade();
            var removed = Lines(Paths.RemovedFile);
            var list = new List<Account>();
            // The main Zalo account leads, then the numbered extras, then Messenger.
            if (!Paths.Test) list.Add(MainZalo());
            foreach (var n in Extras(Paths.ZaloFile, ZaloKey)) list.Add(Zalo(n));
            list.Add(Messenger());
            // Not on the tests' own page (Paths.Test).
            if (!Paths.Test && Programs.Lark() != null) list.Add(LarkApp());
            foreach (var n in Extras(Paths.LarkFile, LarkKey)) list.Add(Lark(n));
            // This filter only touches the built-in and numbered accounts added so far; the added
            // web tabs and programs read below are not checked against the removed list.
            list.RemoveAll(delegate(Account a) { return removed.Contains(a.Key); });
            // apps.txt: web tabs she added.
            if (File.Exists(Paths.AppsFile)) {
                foreach (var line in File.ReadAllLines(Paths.AppsFile, Encoding.UTF8)) {
                    var p = line.Split(new[] { '|' }, 3);
                    Uri web;
                    // Key must be "web" plus word characters, name non-empty and URL absolute. A
                    // line that fails is skipped here and is gone after the next Save, which
                    // rewrites apps.txt from the list.
                    if (p.Length == 3 && Regex.IsMatch(p[0], @"^web\w+$") && p[1].Length > 0
                        && Uri.TryCreate(p[2], UriKind.Absolute, out web)) {
                        list.Add(Account.Web(p[0], p[1], web.AbsoluteUri, false));
                    }
                }
            }
            // pc.txt: desktop programs she added.
            foreach (var line in Lines(Paths.PcAppFile)) {
                var p = line.Split(new[] { '|' }, 3);
                // Only the shape is checked here: pc plus digits, a name, and an .exe path without
                // invalid characters. Whether the file still exists is checked when Start opens
                // it.
                if (p.Length == 3 && Regex.IsMatch(p[0], @"^pc\d+$") && p[1].Length > 0
                    && p[2].EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && p[2].IndexOfAny(Path.GetInvalidPathChars()) < 0) {
                    list.Add(Account.Pc(p[0], p[1], p[2]));
                }
            }
            // browser.txt: the browser an added web tab opens in, one key|id line each;
            // Edge is the default and is never pinned.
            foreach (var line in Lines(Paths.BrowserFile)) {
                var p = line.Split(new[] { '|' }, 2);
                // Only an added web tab can be pinned. Keys of built-in tabs or unknown keys find
                // nothing, the id must be lowercase letters, digits, '_', '.' or '-', and "msedge"
                // is never stored, since it is the default.
                var a = p.Length == 2 ? list.Find(delegate (Account x) {
                    return x.Kind == Kind.Web && !x.BuiltIn && x.Key == p[0];
                }) : null;
                if (a != null && Regex.IsMatch(p[1], @"^[a-z0-9_.\-]+$") && p[1] != "msedge")
                    a.BrowserId = p[1];
            }

            // The installed Cluega app, unless removed or already added as a program.
            var cluega = Programs.Cluega();
            if (cluega != null && !removed.Contains(CluegaKey) && !list.Exists(IsCluega)) {
                // Right after the last Lark account, or after Messenger.
                list.Insert(list.FindLastIndex(delegate (Account a) {
                    return a.Kind == Kind.LarkApp || a.Key == "mess";
                }) + 1, CluegaApp(cluega));
            }
            // Names she gave accounts: key=name, anything else ignored.
            if (File.Exists(Paths.NamesFile)) {
                foreach (var line in File.ReadAllLines(Paths.NamesFile, Encoding.UTF8)) {
                    var eq = line.IndexOf('=');
                    // Skips lines with no '=' or an empty key (eq < 1) and lines with an empty
                    // name. "zalo2=Work=Home" splits at the first '=', naming zalo2 "Work=Home".
                    if (eq < 1 || eq == line.Length - 1) continue;
                    var key = line.Substring(0, eq);
                    var a = list.Find(delegate (Account x) { return x.Key == key; });
                    if (a != null) a.Name = line.Substring(eq + 1);
                }
            }
            var muted = Lines(Paths.MutedFile);
            var ext = Lines(Paths.ExtensionFile);
            foreach (var a in list) ApplySaved(a, muted, ext);

            // order.txt — the rows' order; accounts it doesn't name follow.
            var order = Lines(Paths.OrderFile);
            var sorted = new List<Account>();
            // Unknown keys and repeated keys in the order file are skipped. Accounts it doesn't
            // name keep their load order after the named ones.
            foreach (var key in order) {
                Account a = list.Find(delegate (Account x) { return x.Key == key; });
                if (a != null && !sorted.Contains(a)) sorted.Add(a);
            }
            foreach (var a in list) {
                if (!sorted.Contains(a)) sorted.Add(a);
            }
            // size.txt — key|width|height|maximized, a junk line ignored.
            foreach (var line in Lines(Paths.SizeFile)) {
                // Applied to the sorted list, so a later line for the same key overrides an
                // earlier one.
                ReadSize(sorted, line);
            }
            return sorted;
        }

        // One size.txt line: a size only when both numbers are in range.
        static void ReadSize(List<Account> list, string line) {
            // Needs exactly four fields and two integers, otherwise the line is ignored.
            var p = line.Split(new[] { '|' });
            int w, h;
            if (p.Length != 4 || !int.TryParse(p[1], out w) || !int.TryParse(p[2], out h)) return;
            var a = list.Find(delegate (Account x) { return x.Key == p[0]; });
            if (a == null) return;
            // A size outside 1..20000 keeps whatever size the account had, but the maximized flag
            // is still taken: "mess|0|0|1" marks Messenger maximized with no size.
            if (w > 0 && h > 0 && w <= 20000 && h <= 20000) a.WindowSize = new Size(w, h);
            a.Maximized = p[3] == "1";
        }

        // size.txt — one line per account she has sized a window on or kept maximized
        // ("key|width|height|1"), the others left out.
        public static void SaveSizes(List<Account> list) {
            var lines = new List<string>();
            foreach (var a in list) {
                // An account with no size that isn't maximized writes no line. A maximized one
                // with no size writes "key|0|0|1", which ReadSize reads back as maximized only.
                if (a.WindowSize.IsEmpty && !a.Maximized) continue;
                lines.Add(a.Key + "|" + a.WindowSize.Width + "|" + a.WindowSize.Height
                    + "|" + (a.Maximized ? "1" : "0"));
            }
            try {
                Directory.CreateDirectory(Paths.Root);
                File.WriteAllLines(Paths.SizeFile, lines.ToArray(), Encoding.UTF8);
            } catch (IOException) {
                // The next move or close will write it again.
            } catch (UnauthorizedAccessException) {
                // read-only folder — same answer
            }
        }

        // One account's saved state read back: muted, extensions, and its pictures.
        static void ApplySaved(Account a, List<string> muted, List<string> extensions) {
            a.Muted = muted.Contains(a.Key);
            a.Extensions = extensions.Contains(a.Key);
            a.CustomAvatar = ReadAvatar(a.Key, false);
            // Lark and desktop programs take their icon from the program instead.
            if (a.Kind != Kind.LarkApp && a.Kind != Kind.PcApp)
                a.AutoAvatar = ReadAvatar(a.Key, true);
        }

        // The Messenger account rebuilt with its saved state.
        public static Account RestoredMessenger() {
            // Gives a fresh Messenger the same muted flag, extensions flag and pictures Load would
            // give it; names, order and sizes are not applied here.
            var a = Messenger();
            ApplySaved(a, Lines(Paths.MutedFile), Lines(Paths.ExtensionFile));
            return a;
        }

        public static void Save(List<Account> list) {
            // Every file below is rewritten from the list alone, so whatever the list lacks is
            // dropped from disk.
            Directory.CreateDirectory(Paths.Root);
            var names = new List<string>();
            var apps = new List<string>();
            // Another user's Zalo account is never written down.
            foreach (var a in list) {
                if (a.Kind == Kind.ZaloOtherUser) continue;
                // An added web tab's name rides on its apps.txt line instead of names.txt.
                var addedWebTab = a.Kind == Kind.Web && !a.BuiltIn;
                if (!addedWebTab) names.Add(a.Key + "=" + a.Name);
                // The first field written is the Key, which Load reads back. Built-in accounts land
                // here only when their profile differs from the default.
                if (addedWebTab || a.ProfileName != a.DefaultProfile) {        // added tabs AND accounts on another profile
                    apps.Add(a.Key + "|" + a.Name.Replace('|', '/') + "|" + a.Url);
                }
            }
            File.WriteAllLines(Paths.NamesFile, names.ToArray(), Encoding.UTF8);
            File.WriteAllLines(Paths.AppsFile, apps.ToArray(), Encoding.UTF8);

            // The order file lists every row by key; the Zalo and Lark lists hold the
            // numbered extras.
            var order = new List<string>();
            var zalo = new List<string>();
            var lark = new List<string>();
            foreach (var a in list) {
                if (a.Kind == Kind.ZaloOtherUser) continue;
                order.Add(a.Key);
                if (a.Kind == Kind.ZaloProfile) zalo.Add(a.Key);
                // The main "larkpc" is left out, since Load adds it from the installed program;
                // LarkKey would not match it anyway.
                if (a.Kind == Kind.LarkApp && a.Key != "larkpc") lark.Add(a.Key);
            }
            File.WriteAllLines(Paths.OrderFile, order.ToArray(), Encoding.UTF8);
            File.WriteAllLines(Paths.ZaloFile, zalo.ToArray(), Encoding.UTF8);
            File.WriteAllLines(Paths.LarkFile, lark.ToArray(), Encoding.UTF8);
            // pc.txt: programs she added, never a built-in one such as Cluega.
            var pcApps = new List<string>();
            foreach (var a in list) {
                if (a.Kind == Kind.PcApp && !a.BuiltIn) {
                    // '|' in the name becomes '/', so Load's three-field split still finds the
                    // path.
                    pcApps.Add(a.Key + "|" + a.Name.Replace('|', '/') + "|" + a.Program);
                }
            }
            File.WriteAllLines(Paths.PcAppFile, pcApps.ToArray(), Encoding.UTF8);
            // browser.txt — one key|id line per added web tab with a pinned browser.
            var pinned = new List<string>();
            foreach (var a in list) {
                if (a.Kind == Kind.Web && !a.BuiltIn && a.BrowserId != null)
                    pinned.Add(a.Key + "|" + a.BrowserId);
            }
            File.WriteAllLines(Paths.BrowserFile, pinned.ToArray(), Encoding.UTF8);
            // Sizes go through SaveSizes, which swallows write errors, unlike the files above.
            SaveSizes(list);
        }

        // One account's picture: the one she uploaded, or the one brought in automatically.
        // Read all the bytes and copy them, so the file is never left locked.
        static Bitmap ReadAvatar(string key, bool auto) {
            var file = Paths.Avatar(key, auto);
            // No file means no picture.
            if (!File.Exists(file)) return null;
            try {
                var bytes = File.ReadAllBytes(file);
                using (var ms = new MemoryStream(bytes))
                using (var src = new Bitmap(ms)) return new Bitmap(src);
            } catch (ArgumentException) {
                // Only an unreadable image gives null; an I/O error reaching here is not caught.
                return null;
            }
        }

        public static void WriteAvatar(string key, bool auto, Bitmap image) {
            var file = Paths.Avatar(key, auto);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Always PNG, whatever name Paths.Avatar gives the file.
            image.Save(file, ImageFormat.Png);
        }
    }
}
