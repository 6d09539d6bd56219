/*
 * Maps each account to the process IDs of its running base processes. Map turns the account list
 * into a lookup from normalized data folder, or from a marked program path, to account key. Run
 * hands that lookup to Snapshot, then gives each non-child process a key by its executable path,
 * its child's command line, its message window or its own --user-data-dir argument. Snapshot lists
 * candidates through a Toolhelp snapshot and keeps their command line and path in a static cache
 * guarded by cacheGate, so WMI is asked only about pids it has not seen. When no snapshot can be
 * taken, QueryByName asks WMI for everything by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace DrateTra
{
    static class Scanner
    {
        // One process snapshot instead of a WMI query over every process. With CreateTime we can
        // cache what we already know about each PID and only ask WMI about processes we have not seen.
        private const string ProgramMark = "exe:";
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool Process32FirstW(IntPtr snap, ref SnapEntry e);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool Process32NextW(IntPtr snap, ref SnapEntry e);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool GetProcessTimes(IntPtr h, out long created, out long exited, out long kernel, out long user);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Sequential Unicode layout filled in by Process32FirstW and Process32NextW; Exe receives
        /// only the image file name, which is what Snapshot compares against its name set.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        struct SnapEntry
        {
            public uint Size, Usage, ProcessId;
            public IntPtr Heap;
            public uint Module, Threads, ParentId;
            public int Priority;
            public uint Flags;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Exe;
        }

        /// <summary>
        /// Returns the raw creation time from GetProcessTimes, or 0 when the process cannot be
        /// opened or queried; Snapshot pairs it with the name to tell a reused pid from the process
        /// it already cached.
        /// </summary>
        private static long CreatedAt(int pid)
        {
            IntPtr h = OpenProcess(0x1000, false, pid);    // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero) return 0;
            try { long c, x, k, u; return GetProcessTimes(h, out c, out x, out k, out u) ? c : 0; }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// One process row: Pid, Parent, Created and Name come from the snapshot, while Cmd and
        /// Path come from WMI or the cache and stay null when WMI returned no row for the pid.
        /// </summary>
        private class Proc
        {
            public int Pid, Parent;
            public long Created;
            public string Name, Cmd, Path;
        }

        /// <summary>
        /// Every read and write of known happens under this lock, so two Snapshot calls cannot
        /// prune and fill the cache at the same time.
        /// </summary>
        static readonly object cacheGate = new object();
        /// <summary>
        /// pid → last row seen for it, kept across calls; an entry is dropped as soon as its pid is
        /// missing from a snapshot.
        /// </summary>
        static readonly Dictionary<int, Proc> known = new Dictionary<int, Proc>();

        static string Norm(string p) { return p.Trim().TrimEnd('\\').ToLowerInvariant(); }

        // A desktop program is keyed by its executable; a process also matches when it runs the
        // same file name from somewhere inside that executable's folder.
        static string ProgramKey(Dictionary<string, string> keyOfDir, string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string p = Norm(path);
            foreach (KeyValuePair<string, string> kv in keyOfDir)
            {
                // Only keys carrying ProgramMark are program paths; data-folder keys in the same
                // dictionary are skipped here.
                if (!kv.Key.StartsWith(ProgramMark)) continue;
                string exe = kv.Key.Substring(ProgramMark.Length);
                string dir = exe.Substring(0, exe.LastIndexOf('\\') + 1);
                // Example: for the key exe c:\apps\chat\chat.exe, dir is c:\apps\chat\ and the
                // suffix is \chat.exe, so c:\apps\chat\app-2\chat.exe also matches; the first
                // matching entry in dictionary order wins.
                if (p == exe || (p.StartsWith(dir) && p.EndsWith(exe.Substring(dir.Length - 1))))
                    return kv.Value;
            }
            return null;
        }

        // Data folder (normalized, no trailing backslash) → account key.
        public static Dictionary<string, string> Map(List<Account> accounts)
        {
            // Assigning through the indexer means two accounts that resolve to the same folder or
            // program leave only the later account's key. PcApp keys get ProgramMark in front, so
            // they never collide with a data-folder key.
            Dictionary<string, string> keyOfDir = new Dictionary<string, string>();
            foreach (Account a in accounts)
            {
                if (a.Kind == Kind.ZaloDefault)
                    keyOfDir[Norm(Path.Combine(Paths.Roaming, "ZaloData"))] = a.Key;
                else if (a.Kind == Kind.ZaloProfile)
                    keyOfDir[Norm(Path.Combine(Paths.Profile(a.ProfileName), @"AppData\Roaming\ZaloData"))] = a.Key;
                else if (a.Kind == Kind.Web)
                    keyOfDir[Norm(Paths.Profile(a.ProfileName))] = a.Key;
                else if (a.Kind == Kind.PcApp)
                    keyOfDir[ProgramMark + Norm(a.Program)] = a.Key;
                else if (a.Kind == Kind.LarkApp)
                {
                    // Only the account keyed "larkpc" uses the real roaming folder; every other
                    // LarkApp account uses the AppData\Roaming inside its own profile.
                    string roaming = a.Key == "larkpc" ? Paths.Roaming : Path.Combine(Paths.Profile(a.ProfileName), @"AppData\Roaming");
                    keyOfDir[Norm(Path.Combine(roaming, Paths.LarkSingleton))] = a.Key;
                }
            }
            return keyOfDir;
        }

        // Every relevant process, re-querying WMI only for pids we don't already know (or whose
        // create-time/image changed).
        private static List<Proc> Snapshot(Dictionary<string, string> keyOfDir)
        {
            // Candidate image names: the fixed names, every name Browsers reports, and the file
            // name of each program-path key, matched case-insensitively against the snapshot's
            // Exe.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Zalo.exe", "msedge.exe", "Lark.exe" };
            foreach (string b in Browsers.ProcessNames()) names.Add(b);
            foreach (string k in keyOfDir.Keys)
                if (k.StartsWith(ProgramMark)) names.Add(k.Substring(k.LastIndexOf('\\') + 1));

            IntPtr snap = CreateToolhelp32Snapshot(0x00000002, 0);   // TH32CS_SNAPPROCESS
            // If the snapshot handle is invalid, the whole list comes from the WMI fallback, which
            // neither reads nor fills the cache.
            if (snap == new IntPtr(-1)) return QueryByName(names);
            List<Proc> procs = new List<Proc>();
            try
            {
                SnapEntry e = new SnapEntry();
                // The size field has to be set before Process32FirstW, which rejects an entry
                // without it.
                e.Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SnapEntry));
                bool ok = Process32FirstW(snap, ref e);
                while (ok)
                {
                    if (names.Contains(e.Exe))
                    {
                        int pid = (int)e.ProcessId;
                        // Name is lowercased so Run can compare it with lowercase literals and the
                        // cache can compare names exactly.
                        procs.Add(new Proc { Pid = pid, Parent = (int)e.ParentId, Created = CreatedAt(pid), Name = e.Exe.ToLowerInvariant() });
                    }
                    ok = Process32NextW(snap, ref e);
                }
            }
            finally { CloseHandle(snap); }
            lock (cacheGate)
            {
                // Pruning before the lookup keeps known no larger than the current set of
                // candidate processes.
                HashSet<int> live = new HashSet<int>();
                foreach (Proc p in procs) live.Add(p.Pid);
                // forget gone pids
                foreach (int pid in new List<int>(known.Keys)) if (!live.Contains(pid)) known.Remove(pid);
                List<Proc> unknown = new List<Proc>();
                for (int i = 0; i < procs.Count; i++)
                {
                    Proc p = procs[i];
                    Proc old;
                    // A cached row is reused only when creation time and name both match, so a pid
                    // taken over by another process is queried again.
                    if (known.TryGetValue(p.Pid, out old) && old.Created == p.Created && old.Name == p.Name)
                    { p.Cmd = old.Cmd; p.Path = old.Path; }
                    else unknown.Add(p);
                }
                // Unknown pids are queried in batches of up to 40 ORed ProcessId terms; e.g. 95
                // new pids give three queries of 40, 40 and 15.
                const int chunk = 40;
                for (int b = 0; b < unknown.Count; b += chunk)
                {
                    StringBuilder where = new StringBuilder();
                    int end = Math.Min(unknown.Count, b + chunk);
                    for (int i = b; i < end; i++)
                    {
                        if (i > b) where.Append(" OR ");
                        where.Append("ProcessId=").Append(unknown[i].Pid);
                    }
                    // Rows are collected by pid first, because the query results come back in no
                    // particular order.
                    Dictionary<int, Proc> rows = new Dictionary<int, Proc>();
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine, ExecutablePath FROM Win32_Process WHERE " + where))
                    using (ManagementObjectCollection rowsFound = s.Get())
                        foreach (ManagementObject w in rowsFound)
                        {
                            int pid = Convert.ToInt32(w["ProcessId"]);
                            rows[pid] = new Proc { Cmd = w["CommandLine"] as string, Path = w["ExecutablePath"] as string };
                            w.Dispose();
                        }
                    // Every row of the batch is cached, including one WMI returned nothing for;
                    // such a row keeps null Cmd and Path until its pid leaves the snapshot or its
                    // creation time changes.
                    for (int i = b; i < end; i++)
                    {
                        Proc p = unknown[i];
                        Proc w;
                        if (rows.TryGetValue(p.Pid, out w)) { p.Cmd = w.Cmd; p.Path = w.Path; }
                        known[p.Pid] = p;
                    }
                }
            }
            return procs;
        }

        /// <summary>
        /// Fallback listing in one WMI query of ORed Name terms; Created stays 0 and the result is
        /// never cached.
        /// </summary>
        private static List<Proc> QueryByName(HashSet<string> names)
        {
            List<Proc> procs = new List<Proc>();
            StringBuilder where = new StringBuilder();
            // Single quotes in a name are escaped with a backslash so they cannot end the WQL
            // string early.
            foreach (string c in names)
            {
                if (where.Length > 0) where.Append(" OR ");
                where.Append("Name='").Append(c.Replace("'", "\\'")).Append('\'');
            }
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, Name, CommandLine, ExecutablePath FROM Win32_Process WHERE " + where))
            using (ManagementObjectCollection rowsFound = s.Get())
                foreach (ManagementObject w in rowsFound)
                {
                    procs.Add(new Proc
                    {
                        Pid = Convert.ToInt32(w["ProcessId"]), Parent = Convert.ToInt32(w["ParentProcessId"]),
                        Name = Convert.ToString(w["Name"]).ToLowerInvariant(),
                        Cmd = w["CommandLine"] as string, Path = w["ExecutablePath"] as string
                    });
                    w.Dispose();
                }
            return procs;
        }

        /// <summary>
        /// Captures the --user-data-dir value as group d: either the quoted text, or unquoted text
        /// up to a quote, whitespace before another --, or the end. E.g. --user-data-dir=C:\P\A
        /// --flag gives C:\P\A.
        /// </summary>
        static readonly Regex DataDir = new Regex(@"--user-data-dir=(?:""(?<d>[^""]*)""|(?<d>.*?))(?=""|\s+--|\s*$)");

        // accountKey -> base pids of its processes
        public static Dictionary<string, List<int>> Run(Dictionary<string, string> keyOfDir)
        {
            List<Proc> rows = Snapshot(keyOfDir);

            // A Zalo child process carries the data folder on its command line; its parent is the
            // main process, which is keyed through it.
            Dictionary<int, string> mainOf = new Dictionary<int, string>();
            foreach (Proc w in rows)
            {
                if (w.Name != "zalo.exe" || w.Cmd == null) continue;
                Match m = DataDir.Match(w.Cmd);
                // Several children of one main process all write the same parent entry; the last
                // match stands.
                if (m.Success) mainOf[w.Parent] = Norm(m.Groups["d"].Value);
            }
            // Lark's data folder is read from its message windows, in one pass for every process.
            Dictionary<int, string> windowDir = Win.MessageWindows("Chrome_MessageWindow", "\\" + Paths.LarkSingleton);

            Dictionary<string, List<int>> found = new Dictionary<string, List<int>>();
            foreach (Proc w in rows)
            {
                // Processes with --type= on their command line are helper children and are never
                // counted, so only base processes reach the result.
                if (w.Cmd != null && w.Cmd.Contains("--type="))
                    continue;
                // The executable-path match is tried first, so a PcApp account claims a process
                // before any data-folder rule runs.
                string key = ProgramKey(keyOfDir, w.Path);
                if (key == null)
                {
                    if (w.Name == "zalo.exe")
                    {
                        if (w.Cmd == null)
                        {
                            // A main zalo.exe whose command line WMI could not read gets its own
                            // placeholder key, "khac:" plus the pid, unless Paths.Test is set.
                            if (!Paths.Test) key = "khac:" + w.Pid;
                        }
                        else
                        {
                            string main;
                            // Otherwise the main process is identified through the data folder its
                            // child reported into mainOf; with no such child it stays unassigned.
                            if (mainOf.TryGetValue(w.Pid, out main))
                                keyOfDir.TryGetValue(main, out key);
                        }
                    }
                    else if (w.Name == "lark.exe")
                    {
                        string dir;
                        if (windowDir.TryGetValue(w.Pid, out dir))
                            keyOfDir.TryGetValue(Norm(dir), out key);
                    }
                    else if (w.Cmd != null)
                    {
                        // Any remaining process is keyed by its own --user-data-dir, which must
                        // equal a Web profile folder after Norm.
                        Match m = DataDir.Match(w.Cmd);
                        if (m.Success)
                            keyOfDir.TryGetValue(Norm(m.Groups["d"].Value), out key);
                    }
                }
                // A process with no resolvable key is left out, and an account with no processes
                // never appears in found.
                if (key != null)
                {
                    if (!found.ContainsKey(key)) found[key] = new List<int>();
                    found[key].Add(w.Pid);
                }
            }
            return found;
        }
    }
}
