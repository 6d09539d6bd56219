/*
 * Points each account's downloads at one shared folder under Paths.DataFolder. Prepare creates
 * that folder and picks a route by account kind: Web rewrites browser preferences through
 * WebPermission, Zalo edits the client's config.json as text, and Link replaces a profile's
 * Downloads folder with a directory junction. Each route first checks whether its target already
 * points at Folder and then returns without writing. Prepare swallows any exception from any
 * route.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DrateTra
{
    static class Downloads
    {
        /// <summary>
        /// Derived from Paths.DataFolder on every read, not cached.
        /// </summary>
        public static string Folder { get { return Path.Combine(Paths.DataFolder, "download"); } }

        public static void Prepare(Account a)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                if (a.Kind == Kind.Web)
                {
                    // Built-in accounts pass false, so only non-built-in profiles get their
                    // session restore setting changed.
                    Web(Paths.Profile(a.ProfileName), !a.BuiltIn);
                }
                else if (a.Kind == Kind.ZaloDefault)
                {
                    // The real roaming config is left alone when Paths.Test is set.
                    if (!Paths.Test) Zalo(Paths.Roaming);
                }
                else if (a.Kind == Kind.ZaloProfile || (a.Kind == Kind.LarkApp && a.Key != "larkpc"))
                {
                    // LarkApp accounts other than "larkpc" only get the junction; ZaloProfile
                    // accounts also get the config inside the profile's own roaming folder edited.
                    string home = Paths.Profile(a.ProfileName);
                    Link(home);
                    if (a.Kind == Kind.ZaloProfile) Zalo(Path.Combine(home, @"AppData\Roaming"));
                }
            }
            catch (Exception) { }
        }

        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        // Points the browser profile's downloads and its Save-As folder at the shared folder,
        // without asking where to save.
        static void Web(string profile, bool freshSession)
        {
            string lockFile = Path.Combine(profile, "lockfile");
            if (File.Exists(lockFile)) File.Delete(lockFile);

            var json = WebPermission.Load(profile);
            var d = WebPermission.Child(json, "download", true);
            // A borrowed session must never restore its tabs.
            var session = freshSession ? WebPermission.Child(json, "session", true) : null;
            object current;
            object restore = null;
            // alreadyFresh holds when no session change is wanted, or when restore_on_startup
            // already equals 5; only then may the write be skipped.
            bool alreadyFresh = !freshSession
                || (session.TryGetValue("restore_on_startup", out restore) && 5.Equals(restore));
            // The early return needs the session state, default_directory equal to Folder ignoring
            // case, and prompt_for_download already false; the savefile folder is not checked.
            if (alreadyFresh
                && d.TryGetValue("default_directory", out current) && Same(current as string, Folder))
            {
                object prompt;
                if (d.TryGetValue("prompt_for_download", out prompt) && false.Equals(prompt)) return;
            }
            d["default_directory"] = Folder;
            d["directory_upgrade"] = true;
            d["prompt_for_download"] = false;
            var chooserFolders = WebPermission.Child(json, "savefile", true);
            chooserFolders["default_directory"] = Folder;

            if (freshSession) session["restore_on_startup"] = 5;
            WebPermission.Save(profile, json);
        }

        static void Zalo(string roaming)
        {
            string path = Path.Combine(roaming, @"ZaloData\config.json");
            if (!File.Exists(path)) return;
            string text = File.ReadAllText(path, Encoding.UTF8);
            string updated;
            var serializer = new JavaScriptSerializer();
            // Folder is JSON-encoded, surrounding quotes and escaped backslashes included, so it
            // can be spliced into the file text as it stands.
            string folder = serializer.Serialize(Folder);

            // The file is edited as text, not parsed and rewritten, so every other setting keeps
            // its exact form; the pattern only finds a new_zrf_path object with no nested braces.
            Match setting = Regex.Match(text, "\"new_zrf_path\"\\s*:\\s*\\{[^{}]*\\}");
            if (setting.Success)
            {
                var pathValue = Regex.Match(setting.Value, "\"path\"\\s*:\\s*(\"(?:[^\"\\\\]|\\\\.)*\")");
                if (!pathValue.Success) return;
                string current = serializer.Deserialize<string>(pathValue.Groups[1].Value);
                // Only a default-looking folder is replaced, never one the user chose.
                bool defaultish = current.Length == 0 || Same(current, "Downloads")
                    || current.EndsWith("Zalo Received Files", StringComparison.OrdinalIgnoreCase)
                    || current.EndsWith(@"\Data\download", StringComparison.OrdinalIgnoreCase);
                if (!defaultish || Same(current, Folder)) return;
                // start is the absolute offset of the quoted path value: the setting's offset plus
                // the group's offset inside it.
                int start = setting.Index + pathValue.Groups[1].Index;
                updated = text.Substring(0, start) + folder + text.Substring(start + pathValue.Groups[1].Length);
            }
            else
            {
                int brace = text.IndexOf('{');
                if (brace < 0) return;
                // Without the setting, it is inserted right after the first brace, with a comma
                // after it unless the object was empty; e.g. {} becomes
                // {"new_zrf_path":{"path":"…","version":0}}.
                bool empty = text.Substring(brace + 1).TrimStart().StartsWith("}");
                updated = text.Insert(brace + 1,
                    "\"new_zrf_path\":{\"path\":" + folder + ",\"version\":0}" + (empty ? "" : ","));
            }
            // The new text goes to a side file and File.Replace swaps it in, keeping the previous
            // config as the .truoc-bean backup; UTF-8 is written without a byte order mark.
            string write = path + ".bean";
            File.WriteAllText(write, updated, new UTF8Encoding(false));
            File.Replace(write, path, path + ".truoc-bean");
        }

        /// <summary>
        /// Makes home\Downloads a junction to Folder and records the target in
        /// downloads-tro-vao.txt, so a later call can tell the junction is already current.
        /// </summary>
        static void Link(string home)
        {
            string target = Path.Combine(home, "Downloads");
            string log = Path.Combine(home, "downloads-tro-vao.txt");
            var existing = new DirectoryInfo(target);
            if (existing.Exists)
            {
                bool linked = (existing.Attributes & FileAttributes.ReparsePoint) != 0;
                // A junction counts as done only when the log names the current Folder; a junction
                // without a matching log is deleted and made again.
                if (linked && File.Exists(log) && Same(File.ReadAllText(log, Encoding.UTF8).Trim(), Folder)) return;
                if (!linked)
                {
                    // Move anything already there into the shared folder rather than destroying it.
                    foreach (FileSystemInfo item in existing.GetFileSystemInfos())
                    {
                        string to = Path.Combine(Folder, item.Name);
                        // A clash gets a time prefix: report.pdf moved at 14:03:07.125 becomes
                        // "140307125 report.pdf".
                        if (File.Exists(to) || Directory.Exists(to))
                            to = Path.Combine(Folder, DateTime.Now.ToString("HHmmssfff") + " " + item.Name);
                        if (item is DirectoryInfo) Directory.Move(item.FullName, to);
                        else File.Move(item.FullName, to);
                    }
                }
                // A non-recursive delete removes a junction itself, not its target, and removes
                // the emptied real folder; a folder still holding items throws, which Prepare
                // swallows.
                Directory.Delete(target);
            }
            Directory.CreateDirectory(home);
            // cmd.exe would expand % even inside the quoted paths.
            bool plain = (target + Folder).IndexOfAny(new[] { '"', '%' }) < 0;
            if (plain)
            {
                var start = new ProcessStartInfo("cmd.exe", "/c mklink /J \"" + target + "\" \"" + Folder + "\"");
                start.UseShellExecute = false; start.CreateNoWindow = true;
                using (Process junction = Process.Start(start)) junction.WaitForExit(5000);
            }
            // The old target was deleted above, so an existing folder here means mklink made the
            // junction; otherwise a plain folder is created with no log, and the next call tries
            // the junction again.
            if (Directory.Exists(target)) File.WriteAllText(log, Folder, Encoding.UTF8);
            else Directory.CreateDirectory(target);
        }
    }
}
