/*
 * Where the desktop programs the tabs start are: Zalo PC for every Zalo kind, Lark PC for Lark
 * and Cluega PC for the built-in Cluega tab. Each has a usual per-user install path under
 * Paths.Local. A file she picked is kept in Paths.ProgramFile as one "name|path" line per program
 * and wins over the usual path while it still exists. Remember takes only the program's own file
 * name, and a shortcut (.lnk) is read back to the file it points at, since the pickers offer
 * shortcuts too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DrateTra {
    internal static class Programs {
        const string CluegaName = "cluega";
        const string CluegaExe = "cluega-im-desktop.exe";

        // Every kind other than LarkApp runs Zalo PC, as in Dialogs.PickProgram.
        static string Name(Kind kind) { return kind == Kind.LarkApp ? "lark" : "zalo"; }

        public static string FileName(Kind kind) { return kind == Kind.LarkApp ? "Lark.exe" : "Zalo.exe"; }

        // Where the installer puts it for the signed-in user.
        public static string Usual(Kind kind) {
            return Path.Combine(Paths.Local, kind == Kind.LarkApp ? @"Lark\Lark.exe" : @"Programs\Zalo\Zalo.exe");
        }

        // The file she picked, while it still exists; null otherwise.
        public static string Chosen(Kind kind) { return Kept(Name(kind)); }

        // Her choice first, then the usual path; null when neither file exists.
        public static string Of(Kind kind) {
            var chosen = Chosen(kind);
            if (chosen != null) return chosen;
            return File.Exists(Usual(kind)) ? Usual(kind) : null;
        }

        public static string Lark() { return Of(Kind.LarkApp); }

        public static string Cluega() {
            var chosen = Kept(CluegaName);
            if (chosen != null) return chosen;
            var usual = Path.Combine(Paths.Local, @"Programs\Cluega\" + CluegaExe);
            return File.Exists(usual) ? usual : null;
        }

        // False when the file, or the file a shortcut points at, is not that program.
        public static bool Remember(Kind kind, string file) { return Keep(Name(kind), FileName(kind), file); }
        public static bool RememberCluega(string file) { return Keep(CluegaName, CluegaExe, file); }

        public static void Forget(Kind kind) { Write(Name(kind), null); }

        static bool Keep(string name, string exe, string file) {
            if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) file = Target(file);
            if (file == null || !File.Exists(file)
                || !string.Equals(Path.GetFileName(file), exe, StringComparison.OrdinalIgnoreCase)) return false;
            Write(name, Path.GetFullPath(file));
            return true;
        }

        static string Kept(string name) {
            if (!File.Exists(Paths.ProgramFile)) return null;
            foreach (var line in File.ReadAllLines(Paths.ProgramFile, Encoding.UTF8)) {
                var p = line.Split(new[] { '|' }, 2);
                if (p.Length == 2 && p[0] == name) return File.Exists(p[1]) ? p[1] : null;
            }
            return null;
        }

        // Replaces the program's line; a null path only removes it.
        static void Write(string name, string path) {
            var lines = new List<string>();
            if (File.Exists(Paths.ProgramFile)) lines.AddRange(File.ReadAllLines(Paths.ProgramFile, Encoding.UTF8));
            lines.RemoveAll(delegate (string l) { return l.StartsWith(name + "|"); });
            if (path != null) lines.Add(name + "|" + path);
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllLines(Paths.ProgramFile, lines.ToArray(), Encoding.UTF8);
        }

        // The local path a shell link points at (MS-SHLLINK: the header, an optional item list,
        // then LinkInfo with its base path and suffix), or null when it holds none.
        static string Target(string lnk) {
            try {
                var b = File.ReadAllBytes(lnk);
                var flags = BitConverter.ToInt32(b, 0x14);
                var at = 0x4C;
                if ((flags & 1) != 0) at += 2 + BitConverter.ToUInt16(b, at);    // HasLinkTargetIDList
                if ((flags & 2) == 0) return null;                                // no LinkInfo
                var headerSize = BitConverter.ToInt32(b, at + 4);
                if ((BitConverter.ToInt32(b, at + 8) & 1) == 0) return null;      // no local base path
                // The Unicode offsets follow only in a header of 0x24 bytes or more.
                if (headerSize >= 0x24)
                    return Text(b, at + BitConverter.ToInt32(b, at + 28), true) + Text(b, at + BitConverter.ToInt32(b, at + 32), true);
                return Text(b, at + BitConverter.ToInt32(b, at + 16), false) + Text(b, at + BitConverter.ToInt32(b, at + 24), false);
            } catch (ArgumentException) {
                return null;    // offsets past the end: not a link
            } catch (IndexOutOfRangeException) {
                return null;
            }
        }

        static string Text(byte[] b, int at, bool wide) {
            var end = at;
            if (wide) { while (b[end] != 0 || b[end + 1] != 0) end += 2; }
            else { while (b[end] != 0) end++; }
            return wide ? Encoding.Unicode.GetString(b, at, end - at) : Encoding.Default.GetString(b, at, end - at);
        }
    }
}
