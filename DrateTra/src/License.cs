/*
 * Keeps the user's subscription record and decides whether the app is usable right now. The
 * deadline is never stored; it is rebuilt every time from the install time, an optional admin-set
 * deadline, the payments and the admin day changes. Replay applies these in time order, and
 * Compute decides which of them count. The record is written as signed key=value lines, and Load
 * reads back whichever of the file copy and the registry copy was seen later. Server sync goes
 * through Apply and Adjust, and Save persists the result. Tick moves the stored clock floor so
 * that setting the system clock back does not win time back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace DrateTra
{
    internal class License
    {
        public const int TrialDays = 3;
        public const int PaidDays = 30;
        public const int LockMinutes = 2;
        public const int MostDays = 3650;
        public const long Price = 12000;

        private const string RegistryPath = @"Software\DrateTraMessenger";
        private const string RegistryName = "BanQuyen";
        private const string Secret = "dratetra/ban-quyen/v1";
        private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// One timed change to the deadline; Order breaks ties between steps at the same instant.
        /// </summary>
        private class Step
        {
            public readonly DateTime At;
            public readonly long Days;
            public readonly long Order;
            public Step(DateTime at, long days, long order) { At = at; Days = days; Order = order; }
        }

        private static DateTime Later(DateTime a, DateTime b) { return a > b ? a : b; }

        private DateTime installed;
        private DateTime seen;
        private TimeSpan offset;
        public bool PaidMode = true;
        private DateTime adminUntil;
        private DateTime adminAt;
        private readonly List<Payment> payments = new List<Payment>();
        private readonly List<Adjustment> changes = new List<Adjustment>();
        private string assigned;
        public bool Banned;

        /// <summary>
        /// The clock never runs behind the last time seen: the server-corrected UTC time, but at
        /// least seen.
        /// </summary>
        public DateTime Now { get { return Later(DateTime.UtcNow + offset, seen); } }

        public DateTime Until { get { return Compute(installed, adminUntil, adminAt, payments, changes); } }
        /// <summary>
        /// In free mode only a ban makes this false; in paid mode the deadline must also still be
        /// ahead of Now.
        /// </summary>
        public bool Active { get { return !Banned && (!PaidMode || Until > Now); } }
        public TimeSpan Left { get { TimeSpan left = Until - Now; return left > TimeSpan.Zero ? left : TimeSpan.Zero; } }

        public string Countdown
        {
            get
            {
                if (Banned) return "Đã khóa";
                if (!PaidMode) return "∞";
                TimeSpan left = Left;
                if (left <= TimeSpan.Zero) return "Hết hạn";
                // At one day or more the text shows whole days plus hh:mm. Below a day the seconds
                // are rounded up, so 0.2 s left shows as 00:00:01 and not as zero.
                if (left.TotalDays >= 1) return ((int)left.TotalDays) + " ngày " + left.Hours.ToString("00") + ":" + left.Minutes.ToString("00");
                TimeSpan s = TimeSpan.FromSeconds(Math.Ceiling(left.TotalSeconds));
                return ((int)s.TotalHours).ToString("00") + ":" + s.Minutes.ToString("00") + ":" + s.Seconds.ToString("00");
            }
        }

        /// <summary>
        /// The fraction of one paid period that remains, clamped to 0..1: 15 days left gives 0.5,
        /// and 45 days left gives 1. It is always 1 in free mode and 0 when banned.
        /// </summary>
        public double Level { get { return Banned ? 0 : (PaidMode ? Math.Max(0.0, Math.Min(1.0, Left.TotalDays / (double)PaidDays)) : 1.0); } }

        /// <summary>
        /// Applies steps in time order, with Order breaking ties, so payments (Order 0) go before
        /// changes at the same instant. A positive step extends from the later of the current
        /// deadline and the step time. With the deadline on the 10th, a 30-day step on the 15th
        /// gives the 14th of the next month, while the same step on the 5th gives the 9th. Negative
        /// steps subtract and stop at DateTime.MinValue rather than underflowing.
        /// </summary>
        private static DateTime Replay(DateTime until, List<Step> steps)
        {
            steps.Sort(delegate(Step a, Step b) { return a.At != b.At ? a.At.CompareTo(b.At) : a.Order.CompareTo(b.Order); });
            foreach (Step step in steps)
            {
                // Each step is clamped to ±MostDays, so even a step built from a huge payment adds
                // at most 3650 days.
                long days = Math.Max(-(long)MostDays, Math.Min((long)MostDays, step.Days));
                if (days > 0) until = Later(until, step.At).AddDays(days);
                else if (days < 0) until = (until - DateTime.MinValue).TotalDays > -(double)days ? until.AddDays(days) : DateTime.MinValue;
            }
            return until;
        }

        // An undo cancels the change it names only while that change is not yet baked into
        // the clock by an admin setting.
        private static List<Adjustment> Standing(List<Adjustment> changes, DateTime baked)
        {
            // Works on a copy so that pairs can be removed while the full list is scanned. An undo
            // whose target is missing, or at or before the cutoff, stays in with its own Days.
            List<Adjustment> standing = new List<Adjustment>(changes);
            foreach (Adjustment undo in changes)
                if (undo.Cancels != 0)
                {
                    Adjustment given = standing.Find(delegate(Adjustment c) { return c.Id == undo.Cancels; });
                    if (given != null && given.At > baked)
                    {
                        standing.Remove(given);
                        standing.Remove(undo);
                    }
                }
            return standing;
        }

        /// <summary>
        /// With no admin deadline set, the trial base is the later of install plus TrialDays and
        /// whatever steps at or before install add up to; every later step is then replayed on top.
        /// With an admin deadline set, that deadline is the base and only steps after adminAt
        /// count, because earlier ones are treated as already included in it.
        /// </summary>
        internal static DateTime Compute(DateTime installed, DateTime adminUntil, DateTime adminAt, List<Payment> payments, List<Adjustment> changes)
        {
            bool set = adminUntil != DateTime.MinValue;
            List<Step> steps = new List<Step>();
            foreach (Payment payment in payments)
                if (payment.Amount / Price > 0)
                    steps.Add(new Step(payment.At, Math.Min(payment.Amount / Price, MostDays) * (long)PaidDays, 0));
            foreach (Adjustment change in Standing(changes, set ? adminAt : DateTime.MinValue))
                steps.Add(new Step(change.At, change.Days, change.Id));
            DateTime until = adminUntil;
            DateTime since = adminAt;
            if (!set)
            {
                since = installed;
                until = Later(installed.AddDays(TrialDays), Replay(DateTime.MinValue, steps.FindAll(delegate(Step s) { return s.At <= installed; })));
            }
            return Replay(until, steps.FindAll(delegate(Step s) { return s.At > since; }));
        }

        public void Shift(int days)
        {
            DateTime now = Now;
            // Starts from now when the deadline has already passed, so adding days to an expired
            // record counts from today. The result becomes the admin deadline, so every payment
            // and change up to now is folded into it.
            DateTime end = Later(Until, now);
            adminUntil = end.AddDays(Math.Max(-MostDays, Math.Min(MostDays, days)));
            adminAt = now;
        }

        public void LockSoon()
        {
            // Forces paid mode and leaves a LockMinutes grace period from the clamped clock.
            DateTime now = Now;
            PaidMode = true;
            adminUntil = now.AddMinutes(LockMinutes);
            adminAt = now;
        }

        // Merging the server's ledger on top of what this copy knows; returns the days the
        // deadline gained.
        public int Apply(List<Payment> fromServer, DateTime? serverNow)
        {
            // Resets the clock offset and seen to the server's time before measuring, so that the
            // result reflects only the merged payments. seen is assigned directly here and can
            // move backward.
            if (serverNow != null) { offset = serverNow.Value - DateTime.UtcNow; seen = serverNow.Value; }
            DateTime before = Later(Until, Now);
            foreach (Payment p in fromServer)
                if (!payments.Exists(delegate(Payment known) { return known.Id == p.Id; }))
                    payments.Add(p);
            // The gain is measured from the later of the deadline and now. One new 12000 payment
            // made today on an expired record returns 30.
            return (int)Math.Round((Later(Until, Now) - before).TotalDays);
        }

        // Merging the admin day changes known to the server.
        public void Adjust(List<Adjustment> fromServer)
        {
            // Entries are matched by Id, so fetching the same server list again adds nothing.
            foreach (Adjustment a in fromServer)
                if (!changes.Exists(delegate(Adjustment known) { return known.Id == a.Id; }))
                    changes.Add(a);
        }

        /// <summary>
        /// The highest known change Id, or 0 when there are none.
        /// </summary>
        public long LastChange { get { long t = 0; foreach (Adjustment a in changes) t = Math.Max(t, a.Id); return t; } }

        /// <summary>
        /// Only lifts the floor in memory; a Save is needed for it to survive a restart.
        /// </summary>
        public void Tick() { seen = Now; }

        private static string machine;
        public static bool FreshInstall;

        /// <summary>
        /// Cached for the process lifetime. It combines the machine GUID (or the machine name) with
        /// the user's SID (or user name), so both the code and the signing key are tied to this
        /// machine and user.
        /// </summary>
        private static string MachineText()
        {
            if (machine != null) return machine;
            string guid = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (key != null) guid = key.GetValue("MachineGuid") as string;
            // Mono has no Windows account ids (WindowsIdentity.User throws there): the user name
            // stands in for the id, as it does where Windows gives none.
            try
            {
                using (WindowsIdentity who = WindowsIdentity.GetCurrent())
                    return machine = (guid ?? Environment.MachineName) + "|" + (who.User == null ? Environment.UserName : who.User.Value);
            }
            catch (NotImplementedException) { return machine = (guid ?? Environment.MachineName) + "|" + Environment.UserName; }
        }

        public static string BaseCode
        {
            get
            {
                byte[] hash;
                using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes("ma-may|" + MachineText()));
                StringBuilder code = new StringBuilder("BAIO");
                // The alphabet has 32 symbols, so each of the first 8 hash bytes maps evenly to
                // one symbol. With the prefix, the code is 12 characters long.
                for (int i = 0; i < 8; i++) code.Append(Letters[hash[i] % Letters.Length]);
                return code.ToString();
            }
        }

        public string Code { get { return assigned ?? BaseCode; } }

        internal static bool ValidCode(string code)
        {
            if (code == null || code.Length != 12 || !code.StartsWith("BAIO", StringComparison.Ordinal)) return false;
            for (int i = 4; i < code.Length; i++) if (Letters.IndexOf(code[i]) < 0) return false;
            return true;
        }

        // Named for display only; identity stays where it is.
        public bool Rename(string code)
        {
            // Returns false for invalid codes and for no-op renames. Choosing the base code again
            // clears the override instead of storing it.
            if (!ValidCode(code) || code == Code) return false;
            assigned = code == BaseCode ? null : code;
            return true;
        }

        private static string Sign(string body)
        {
            byte[] key;
            // The HMAC key is derived from the machine and user text, so a record copied to
            // another machine or account fails verification in Read.
            using (SHA256 sha = SHA256.Create()) { key = sha.ComputeHash(Encoding.UTF8.GetBytes(Secret + "|" + MachineText())); }
            using (HMACSHA256 mac = new HMACSHA256(key)) { return Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes(body))); }
        }

        private static string Number(DateTime t) { return t.Ticks.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Values are stored as raw UTC ticks. Ticks that are out of range throw
        /// ArgumentOutOfRangeException, which Read treats as a bad record.
        /// </summary>
        private static DateTime Time(string text) { return new DateTime(long.Parse(text, CultureInfo.InvariantCulture), DateTimeKind.Utc); }

        internal string Write()
        {
            StringBuilder body = new StringBuilder();
            body.Append("cai=").Append(Number(installed)).Append('\n');
            body.Append("thu-phi=").Append(PaidMode ? "1" : "0").Append('\n');
            body.Append("admin=").Append(Number(adminUntil)).Append(',').Append(Number(adminAt)).Append('\n');
            body.Append("thay=").Append(Number(seen)).Append('\n');
            if (assigned != null) body.Append("ma-may=").Append(assigned).Append('\n');
            if (Banned) body.Append("cam=1\n");
            foreach (Payment payment in payments)
                body.Append("tra=").Append(payment.Id.Replace(',', '_').Replace('\n', '_')).Append(',').Append(payment.Amount.ToString(CultureInfo.InvariantCulture)).Append(',').Append(Number(payment.At)).Append('\n');
            foreach (Adjustment change in changes)
                body.Append("chinh=").Append(change.Id.ToString(CultureInfo.InvariantCulture)).Append(',').Append(change.Days.ToString(CultureInfo.InvariantCulture)).Append(',').Append(Number(change.At)).Append(',').Append(change.Cancels.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // The signature covers the body including its final newline, and Read signs the same
            // span: everything up to and including the '\n' before ma=.
            return body + "ma=" + Sign(body.ToString());
        }

        internal static License Read(string text)
        {
            try
            {
                // CRLF is normalised and trailing newlines are trimmed, so a copy with changed
                // line endings still verifies.
                text = text.Replace("\r\n", "\n").TrimEnd('\n');
                int split = text.LastIndexOf("\nma=", StringComparison.Ordinal);
                if (split < 0 || Sign(text.Substring(0, split + 1)) != text.Substring(split + 4)) return null;
                License license = new License();
                foreach (string line in text.Substring(0, split).Split('\n'))
                {
                    // A line without '=' gives cut -1, and the Substring call then throws; that
                    // exception is caught below and the record is rejected. Unknown keys are
                    // ignored.
                    int cut = line.IndexOf('=');
                    string key = line.Substring(0, cut);
                    string value = line.Substring(cut + 1);
                    string[] parts = value.Split(',');
                    if (key == "cai") license.installed = Time(value);
                    else if (key == "thu-phi") license.PaidMode = value != "0";
                    else if (key == "admin") { license.adminUntil = Time(parts[0]); license.adminAt = Time(parts[1]); }
                    else if (key == "thay") license.seen = Time(value);
                    else if (key == "ma-may") license.assigned = ValidCode(value) ? value : null;
                    else if (key == "cam") license.Banned = value == "1";
                    else if (key == "tra") license.payments.Add(new Payment { Id = parts[0], Amount = long.Parse(parts[1], CultureInfo.InvariantCulture), At = Time(parts[2]) });
                    else if (key == "chinh") license.changes.Add(new Adjustment { Id = long.Parse(parts[0], CultureInfo.InvariantCulture), Days = int.Parse(parts[1], CultureInfo.InvariantCulture), At = Time(parts[2]), Cancels = long.Parse(parts[3], CultureInfo.InvariantCulture) });
                }
                // Keys that were absent keep their defaults: DateTime.MinValue times (so no admin
                // deadline) and PaidMode true.
                return license;
            }
            catch (FormatException) { return null; }
            catch (ArgumentException) { return null; }
            catch (OverflowException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
        }

        internal static License Fresh(DateTime installedAt)
        {
            License license = new License();
            license.installed = license.seen = installedAt;
            return license;
        }

        private static string FromRegistry()
        {
            // The registry copy is skipped entirely in test mode.
            if (Paths.Test) return null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                return key == null ? null : key.GetValue(RegistryName) as string;
        }

        public static License Load()
        {
            string text = null;
            // A file that exists but cannot be read leaves text null, yet FreshInstall stays false
            // because the file is present.
            try { if (File.Exists(Paths.LicenseFile)) text = File.ReadAllText(Paths.LicenseFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            string registry = FromRegistry();
            FreshInstall = text == null && registry == null && !File.Exists(Paths.LicenseFile);
            License fromFile = text == null ? null : Read(text);
            License fromRegistry = registry == null ? null : Read(registry);
            // When both copies verify, the one with the later seen wins, so restoring an older
            // copy of either one cannot roll the clock back.
            License license = fromFile == null ? fromRegistry : fromRegistry == null ? fromFile : fromFile.seen >= fromRegistry.seen ? fromFile : fromRegistry;
            // Either copy bad still means this version was used before: start with the trial
            // already over, never the fresh trial — or wiping one file would restart the 3 free days.
            if (license == null) license = Fresh(text == null && registry == null ? DateTime.UtcNow : DateTime.UtcNow.AddDays(-TrialDays - 1));
            // Keeps the clock floor from sitting before install, which could happen with a zero or
            // old seen value.
            if (license.seen < license.installed) license.seen = license.installed;
            // Saving immediately rewrites both copies with the chosen record, which repairs the
            // one that was missing or rejected.
            license.Save();
            return license;
        }

        public void Save()
        {
            string text = Write();
            try
            {
                Directory.CreateDirectory(Paths.Root);
                File.WriteAllText(Paths.LicenseFile, text);
                // Both copies get the same signed text. Failures are swallowed, so the in-memory
                // record stays authoritative for this run.
                if (!Paths.Test) using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue(RegistryName, text);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
