/*
 * Opens the tabs and follows what they show. Select puts a tab in hand: its window is joined to the
 * bar and docked beside it, or the page says the tab is opening while Launch starts its program. The
 * tab watch scans every tab's processes each second on a pool thread (Scanner), binds each tab's
 * window as it appears and parks the ones not in hand (Stash), and reads what the shown windows say
 * on another pool thread (ReadJob, ReadResult): Zalo's badge, avatar and chat list, a page's title
 * count, red dot and icon, which TrackBadge and TrackWeb turn into notices. WatchPopups and ToastRead
 * do the same for the programs' message popups and Windows' toasts, and the chat searches open the
 * chat a notice names once its tab is docked. The split view, the settings menu's split, extension
 * and program items, and the update check are here too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;

using Timer = System.Windows.Forms.Timer;

namespace DrateTra
{
    internal partial class Sidebar : Form
    {
        /// <summary>A page title's unread count: "(3) Messenger", "(99+) Facebook".</summary>
        static readonly Regex TitleCount = new Regex(@"^\((\d+)(\+?)\)");

        /// <summary>A Messenger chat's address, "/t/" and its id.</summary>
        static readonly Regex ChatLink = new Regex(@"/t/([^/?#]+)");

        // A scan or a read in flight, whether the first scan has come back, the update check.
        bool scanning, reading, scanned, checkingUpdate, askedToasts;
        DateTime updateCheckedAt = DateTime.MinValue, nameTriedAt = DateTime.MinValue;
        UpdateWindow updateWindow;
        /// <summary>Toast ids already taken; null until the first read, which only notes them.</summary>
        HashSet<uint> toastsSeen;
        readonly Dictionary<string, PopupState> popupStates = new Dictionary<string, PopupState>();
        readonly Dictionary<string, ChatWatch> chatWatches = new Dictionary<string, ChatWatch>();

        // ------------------------------------------------------------ the tab in hand

        /// <summary>
        /// Puts a tab in hand: its window docked beside the bar, or the page saying it is opening
        /// while its program starts. A tab of the chosen split brings its mate along.
        /// </summary>
        void Select(Account a)
        {
            if (a == null || closing || !accounts.Contains(a) || !Gate(a)) return;
            RememberTab(a);
            active = a;
            a.ClosedByUser = false;
            notice = null;
            MarkSeen(a);
            // Zalo and Lark keep running in the tray with their window hidden.
            if (!HasWindow(a) && (a.IsZalo || a.Kind == Kind.LarkApp) && a.Pids.Count > 0)
            {
                IntPtr tray = Win.FindTrayWindow(a.Pids, a.IsZalo ? "Zalo" : "Lark");
                if (tray != IntPtr.Zero) Bind(a, tray);
            }
            Account mate = SplitMate(a);
            if (mate != null && !HasWindow(mate)) Launch(mate);
            if (HasWindow(a)) { DockTab(a); return; }
            Launch(a);
            ShowWelcome();
        }

        /// <summary>Docks the tab's window, and its split mate's in the right half when it has one.</summary>
        void DockTab(Account a)
        {
            Account mate = SplitMate(a);
            if (mate != null && !HasWindow(mate)) mate = null;
            Account left = mate != null && a == splitRight ? mate : a;
            Account right = mate == null ? null : left == a ? mate : a;
            // The windows leaving the unit go out of sight.
            foreach (IntPtr w in new[] { docked, partner })
            {
                if (w == IntPtr.Zero || w == left.Window || (right != null && w == right.Window)) continue;
                Account was = accounts.Find(x => x.Window == w);
                if (was != null) Stash(was);
            }
            docked = left.Window;
            partner = right == null ? IntPtr.Zero : right.Window;
            welcome = false;
            Bring(left);
            if (right != null) Bring(right);
            DockUnit();
            Win.SetForegroundWindow(a.Window);
        }

        /// <summary>Shows a tab's window again as the bar's own, with no taskbar button of its own.</summary>
        void Bring(Account a)
        {
            if (a.Host != null) Win.ShowWindow(a.Host.Handle, Win.SW_SHOWNA);
            else if (Win.IsIconic(a.Window) || !Win.IsWindowVisible(a.Window)) Win.ShowWindow(a.Window, Win.SW_SHOWNOACTIVATE);
            Cluster.Join(a.Window, Handle);
            if (!a.Away) return;
            a.Away = false;
            SaveAway();
        }

        /// <summary>A built-in web tab has its page in a WebHost; any other tab its own window.</summary>
        static bool HasWindow(Account a)
        {
            return a.Host != null ? Win.IsWindow(a.Host.Child) : a.Window != IntPtr.Zero && Win.IsWindow(a.Window);
        }

        /// <summary>
        /// Starts a tab's program unless its window is there or it was started less than 25 s ago,
        /// the time the page says it is opening. Low memory is asked about first; what stops the
        /// start is said on the page.
        /// </summary>
        void Launch(Account a)
        {
            if (HasWindow(a) || (DateTime.Now - a.LaunchedAt).TotalSeconds < 25) return;
            double free = FreeMemory();
            if (free < SpareGigabytes)
            {
                busy = true;
                try
                {
                    if (!Dialogs.Confirm(this, scale, "Máy sắp hết RAM",
                        "Máy chỉ còn " + free.ToString("0.0") + " GB RAM trống. Mở thêm \"" + a.Name + "\" có thể làm máy chậm hoặc đơ.",
                        "Vẫn mở", "Hủy bỏ")) return;
                }
                finally { busy = false; }
            }
            try
            {
                Launcher.Start(a);
                a.LaunchedAt = DateTime.Now;
                a.ClosedByUser = false;
            }
            catch (Exception ex) { Say(ex.Message, true); }   // Launcher's own messages are written for her
        }

        /// <summary>
        /// Puts a tab's window out of sight but running: a built-in web tab's host is hidden, any
        /// other shown window is parked past the screen's right edge. A hidden window stays as it is.
        /// </summary>
        void Stash(Account a)
        {
            if (a.Host != null) Win.ShowWindow(a.Host.Handle, Win.SW_HIDE);
            else if (Win.IsWindow(a.Window) && Win.IsWindowVisible(a.Window)) Win.Park(a.Window);
            else return;
            a.Away = true;
            SaveAway();
        }

        /// <summary>
        /// The parked windows, "handle|pid" a line, so that a start after a run that ended without
        /// putting them back brings back the ones no tab takes.
        /// </summary>
        void SaveAway()
        {
            List<string> lines = new List<string>();
            foreach (Account a in accounts)
                if (a.Away && a.Host == null && Win.IsWindow(a.Window)) lines.Add(a.Window.ToInt64() + "|" + Win.PidOf(a.Window));
            try
            {
                Directory.CreateDirectory(Paths.Root);
                File.WriteAllLines(Paths.AwayFile, lines.ToArray());
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>After the first scan: the last run's parked windows that no tab took come back on screen.</summary>
        void BringBackAway()
        {
            string[] lines;
            try { lines = File.Exists(Paths.AwayFile) ? File.ReadAllLines(Paths.AwayFile) : new string[0]; }
            catch (IOException) { return; } catch (UnauthorizedAccessException) { return; }
            foreach (string line in lines)
            {
                string[] p = line.Split('|');
                long h;
                int pid;
                if (p.Length != 2 || !long.TryParse(p[0], out h) || !int.TryParse(p[1], out pid)) continue;
                IntPtr w = new IntPtr(h);
                if (!Win.IsWindow(w) || Win.PidOf(w) != pid || !Win.OffScreen(w) || accounts.Exists(x => x.Window == w)) continue;
                // Joined and released at once: Release puts back an ordinary window with its button.
                Cluster.Join(w, IntPtr.Zero);
                Cluster.Release(w);
                Win.BringOnScreen(w);
            }
            SaveAway();
        }

        /// <summary>A window playing a video over its whole screen, which the unit leaves as it is.</summary>
        bool InVideo(Account a, IntPtr w)
        {
            if (a == null || !Win.Usable(w) || Win.IsIconic(w)) return false;
            IntPtr shown = a.Host != null && w == a.Host.Handle ? a.Host.Child : w;
            return Win.VisibleBounds(shown).Contains(Screen.FromHandle(w).Bounds);
        }

        // ------------------------------------------------------------ split view

        /// <summary>The tab shown beside this one in split view, if any.</summary>
        Account Mate(Account a)
        {
            return partner == IntPtr.Zero ? null : SplitMate(a);
        }

        /// <summary>The other tab of the chosen split, shown or not.</summary>
        Account SplitMate(Account a)
        {
            if (a == null || splitLeft == null) return null;
            return a == splitLeft ? splitRight : a == splitRight ? splitLeft : null;
        }

        void ForgetSplit(Account a)
        {
            if (a == splitLeft || a == splitRight) Unsplit();
        }

        void Unsplit()
        {
            splitLeft = splitRight = null;
            if (partner != IntPtr.Zero) Select(active);
        }

        /// <summary>"Chia đôi Zalo": every pair of Zalo tabs, side by side in one unit.</summary>
        void AddSplitItems(ContextMenuStrip m)
        {
            ToolStripMenuItem item = new ToolStripMenuItem("Chia đôi Zalo");
            List<Account> zalos = accounts.FindAll(x => x.IsZalo);
            for (int i = 0; i < zalos.Count; i++)
                for (int j = i + 1; j < zalos.Count; j++)
                {
                    Account left = zalos[i], right = zalos[j];
                    ToolStripMenuItem pair = new ToolStripMenuItem(left.Name + " | " + right.Name, null, delegate
                    {
                        if (!Gate(left) || !Gate(right)) return;
                        splitLeft = left;
                        splitRight = right;
                        Select(left);
                    });
                    pair.Checked = splitLeft == left && splitRight == right;
                    item.DropDownItems.Add(pair);
                }
            if (zalos.Count < 2) item.DropDownItems.Add("Cần ít nhất 2 tab Zalo").Enabled = false;
            if (splitLeft != null)
            {
                item.DropDownItems.Add(new ToolStripSeparator());
                item.DropDownItems.Add("Tắt chia đôi", null, delegate { Unsplit(); });
            }
            m.Items.Add(item);
        }

        // ------------------------------------------------------------ settings menu items

        /// <summary>
        /// "Tiện ích": a built-in web tab runs without the browser's extensions unless she turns them
        /// on; every web tab can open its browser's extensions page in its own profile. Cluega's tag
        /// script is the public one or a personal file.
        /// </summary>
        void AddExtensionItems(ContextMenuStrip m)
        {
            ToolStripMenuItem item = new ToolStripMenuItem("Tiện ích");
            foreach (Account a in accounts.FindAll(x => x.Kind == Kind.Web))
            {
                ToolStripMenuItem one = new ToolStripMenuItem(a.Name);
                if (a.BuiltIn)
                {
                    ToolStripMenuItem on = new ToolStripMenuItem("Bật tiện ích", null, delegate { ToggleExtensions(a); });
                    on.Checked = a.Extensions;
                    one.DropDownItems.Add(on);
                }
                one.DropDownItems.Add("Mở trang tiện ích…", null, delegate { OpenExtensions(a); }).Enabled = a.Extensions || !a.BuiltIn;
                item.DropDownItems.Add(one);
            }
            if (accounts.Exists(Store.IsCluega))
            {
                if (item.DropDownItems.Count > 0) item.DropDownItems.Add(new ToolStripSeparator());
                item.DropDownItems.Add(CluegaTags.ModeText).Enabled = false;
                ToolStripMenuItem pub = new ToolStripMenuItem("Dùng tags Public", null, delegate { CluegaTags.SetPersonal(null); });
                pub.Checked = CluegaTags.PersonalPath == null;
                item.DropDownItems.Add(pub);
                item.DropDownItems.Add("Chọn file tags Personal (.js)…", null, delegate { PickCluegaTags(); });
            }
            if (item.DropDownItems.Count > 0) m.Items.Add(item);
        }

        /// <summary>The switch counts from the tab's next start; a running tab is told how to get there.</summary>
        void ToggleExtensions(Account a)
        {
            a.Extensions = !a.Extensions;
            Store.MarkExtensions(a.Key, a.Extensions);
            if (a.Pids.Count > 0 || a.Host != null)
                noticePanel.Hint("Tiện ích của \"" + a.Name + "\" " + (a.Extensions ? "bật" : "tắt")
                    + " từ lần mở sau.\nChuột phải tab > Reset cửa sổ để mở lại ngay.");
        }

        void OpenExtensions(Account a)
        {
            Browser b = Browsers.Of(a);
            // With no browser there is no page: Launcher says which browser is missing.
            try { Launcher.OpenWindow(a, b == null ? null : b.ExtensionsUrl); }
            catch (Exception ex) { MessageBox.Show(this, "Không mở được:\n" + ex.Message, AppName); }
        }

        void PickCluegaTags()
        {
            busy = true;
            try
            {
                using (OpenFileDialog open = new OpenFileDialog())
                {
                    open.Title = "Chọn file tags Personal cho Cluega";
                    open.Filter = "JavaScript|*.js|Tất cả|*.*";
                    if (open.ShowDialog(this) == DialogResult.OK) CluegaTags.SetPersonal(open.FileName);
                }
            }
            finally { busy = false; }
        }

        void AddProgramFromPicker()
        {
            busy = true;
            try
            {
                using (OpenFileDialog open = new OpenFileDialog())
                {
                    open.Title = "Chọn ứng dụng trên máy để thêm vào thanh bên";
                    open.Filter = "Ứng dụng|*.exe";
                    if (open.ShowDialog(this) != DialogResult.OK) return;
                    AddProgram(open.FileName);
                }
            }
            finally { busy = false; }
        }

        /// <summary>
        /// A tab for a program file, keyed "pc" and the next number, named as the file describes
        /// itself; a program already on the bar is selected instead.
        /// </summary>
        void AddProgram(string file)
        {
            Account same = accounts.Find(x => x.Kind == Kind.PcApp && string.Equals(x.Program, file, StringComparison.OrdinalIgnoreCase));
            if (same != null) { Select(same); return; }
            int last = 0, n;
            foreach (Account x in accounts)
                if (Regex.IsMatch(x.Key, @"^pc\d+$") && int.TryParse(x.Key.Substring(2), out n)) last = Math.Max(last, n);
            string name = (FileVersionInfo.GetVersionInfo(file).FileDescription ?? "").Trim();
            if (name.Length == 0) name = Path.GetFileNameWithoutExtension(file);
            AddWindow(Account.Pc("pc" + (last + 1), name.Length > 30 ? name.Substring(0, 30).Trim() : name, file));
        }

        void ChooseProgramPaths()
        {
            busy = true;
            try { Dialogs.ProgramPaths(this, scale); }
            finally { busy = false; }
            // A Lark found only now gets its icon.
            foreach (Account a in accounts)
                if (a.Kind == Kind.LarkApp && a.AutoAvatar == null) a.AutoAvatar = Store.LarkIcon();
            Invalidate();
        }

        // ------------------------------------------------------------ the tab watch

        /// <summary>
        /// Every second: each tab's processes (on a pool thread) and windows, what the shown windows
        /// say, Windows' toasts, the window in hand, and every CheckMinutes whether an update is out.
        /// </summary>
        void TabWatch()
        {
            if (closing) return;
            if (!scanning)
            {
                scanning = true;
                Dictionary<string, string> map = Scanner.Map(accounts);
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Dictionary<string, List<int>> found = null;
                    try { found = Scanner.Run(map); }
                    catch (Exception) { }   // WMI or the snapshot failed this time: the next second tries again
                    OnUi(delegate
                    {
                        scanning = false;
                        if (found != null && !closing) TakeScan(found);
                    });
                });
            }
            if (!reading) ReadTabs();
            ReadToasts();
            CheckDocked();
            if ((DateTime.Now - updateCheckedAt).TotalMinutes >= CheckMinutes) CheckForUpdate(false);
            // The page's "opening" line ends by itself after 25 s.
            if (welcome && active != null) Invalidate();
        }

        void OnUi(MethodInvoker work)
        {
            try { BeginInvoke(work); }
            catch (InvalidOperationException) { }   // the sidebar is gone
        }

        /// <summary>
        /// Takes a scan: each tab's processes, its window as it appears or goes, and windows she
        /// brought up herself. A new window is docked when its tab waits for it, else parked.
        /// </summary>
        void TakeScan(Dictionary<string, List<int>> found)
        {
            // Zalo run by another Windows user: a tab of its own while it runs, never saved.
            foreach (string key in found.Keys)
                if (key.StartsWith("khac:") && AccountOf(key) == null)
                    accounts.Add(Account.Create(key, "Zalo khác", "Z", Kind.ZaloOtherUser));
            accounts.RemoveAll(x => x.Kind == Kind.ZaloOtherUser && !found.ContainsKey(x.Key) && x != active);

            foreach (Account a in new List<Account>(accounts))
            {
                List<int> pids;
                a.Pids = found.TryGetValue(a.Key, out pids) ? pids : new List<int>();
                if (a.Restarting) continue;
                if (HasWindow(a))
                {
                    // Brought back by her, from its tray icon say: in front it is taken in hand,
                    // behind it goes away again.
                    if (locked || busy || !Allowed(a) || a == active || a.Host != null || a.Window == partner
                        || !Win.Usable(a.Window) || Win.IsIconic(a.Window) || Win.OffScreen(a.Window)) continue;
                    if (Win.GetForegroundWindow() == a.Window) Select(a);
                    else Stash(a);
                    continue;
                }
                if (a.Window != IntPtr.Zero || a.Host != null) Lost(a);
                IntPtr w = a.Pids.Count == 0 ? IntPtr.Zero : Win.FindMainWindow(a.Pids, 380, 300);
                if (w == IntPtr.Zero) continue;
                Bind(a, w);
                if (welcome && a == active && !a.ClosedByUser) DockTab(a);
                else if (!welcome && a == SplitMate(active) && partner == IntPtr.Zero) DockTab(active);
                else Stash(a);
            }
            if (!scanned)
            {
                scanned = true;
                BringBackAway();
            }
            Invalidate();
        }

        /// <summary>A tab's window found: a built-in web tab's page goes into a WebHost of its own.</summary>
        void Bind(Account a, IntPtr w)
        {
            a.BoundAt = DateTime.Now;
            a.Away = false;
            if (!a.Embedded)
            {
                a.Window = w;
                return;
            }
            WebHost host = new WebHost();
            host.Text = a.Name;
            host.Hold(w);
            a.Host = host;
            a.Window = host.Handle;
        }

        /// <summary>A tab's window is gone with its program. The page says so when it was in hand.</summary>
        void Lost(Account a)
        {
            if (a.Host != null)
            {
                a.Host.Dispose();
                a.Host = null;
            }
            a.Window = IntPtr.Zero;
            a.Away = false;
            a.ClearUnread();
            chatWatches.Remove(a.Key);
            if (a == active)
            {
                a.ClosedByUser = true;
                if (!welcome) ShowWelcome();
            }
            else if (splitLeft != null && a == SplitMate(active) && partner != IntPtr.Zero) DockTab(active);
        }

        /// <summary>The window in hand closed by its own button (Zalo and Lark only hide theirs); a
        /// split half that closed leaves its mate alone in the unit.</summary>
        void CheckDocked()
        {
            if (welcome || active == null || active.Restarting || busy || unitMinimized || WindowState != FormWindowState.Normal) return;
            if (!Win.Usable(docked) || (active.Host != null && !Win.IsWindow(active.Host.Child)))
            {
                active.ClosedByUser = true;
                ShowWelcome();
            }
            else if (partner != IntPtr.Zero && !Win.Usable(partner)) DockTab(active);
        }

        /// <summary>What each tab's shown window says, read on a pool thread.</summary>
        void ReadTabs()
        {
            if (locked) return;
            List<ReadJob> jobs = new List<ReadJob>();
            // Reading the main account's name may take OCR: once every 30 s at most.
            bool readName = mainZaloName == null && (DateTime.Now - nameTriedAt).TotalSeconds >= 30;
            foreach (Account a in accounts)
            {
                bool zalo = a.IsZalo && Win.Usable(a.Window), page = a.Kind == Kind.Web && Win.IsWindow(a.PageWindow);
                if (!zalo && !page) continue;
                jobs.Add(new ReadJob
                {
                    Key = a.Key, Kind = a.Kind, IsZalo = a.IsZalo, Window = a.Window, PageWindow = a.PageWindow,
                    TakeAvatar = zalo && a.AutoAvatar == null,
                    TakeZaloName = zalo && readName && a.Kind == Kind.ZaloDefault,
                    TakeFavicon = page && a.AutoAvatar == null,
                    UseChatCount = page && a.IsMessenger
                });
            }
            if (jobs.Count == 0) return;
            if (jobs.Exists(j => j.TakeZaloName)) nameTriedAt = DateTime.Now;
            reading = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<ReadResult> results = jobs.ConvertAll(Read);
                OnUi(delegate
                {
                    reading = false;
                    foreach (ReadResult r in results)
                    {
                        Account a = closing ? null : AccountOf(r.Key);
                        if (a != null && r.IsZalo) TakeZalo(a, r);
                        else if (a != null) TakePage(a, r);
                        r.DisposeUnused();
                    }
                    Invalidate();
                });
            });
        }

        /// <summary>
        /// One window's reading: Zalo's picture gives its badge, avatar, chat list and, for the main
        /// account, its name; a page gives its title and its icon's red.
        /// </summary>
        static ReadResult Read(ReadJob job)
        {
            ReadResult r = new ReadResult { Key = job.Key, Kind = job.Kind, IsZalo = job.IsZalo, UseChatCount = job.UseChatCount };
            try
            {
                if (job.IsZalo)
                {
                    using (Bitmap shot = Popups.Capture(job.Window))
                    {
                        if (shot == null) return r;
                        float s = Popups.Scale(job.Window);
                        r.Zalo = ZaloReading.Read(shot, s);
                        r.List = ZaloList.Read(shot, s);
                        // No avatar in the left bar: the QR code of the login page.
                        r.LoginScreen = r.Zalo.Avatar == null;
                        if (job.TakeZaloName && !r.LoginScreen) r.MainName = ZaloName.Read(job.Window, shot, 0, 0, s);
                        if (!job.TakeAvatar && r.Zalo.Avatar != null) { r.Zalo.Avatar.Dispose(); r.Zalo.Avatar = null; }
                    }
                    return r;
                }
                r.Title = WebReader.Title(job.PageWindow);
                using (Bitmap icon = WindowIcon(job.PageWindow))
                {
                    if (icon == null) return r;
                    foreach (int p in Popups.Pixels(icon)) if (Popups.IsRed(p)) r.RedPixels++;
                    if (job.TakeFavicon) r.Favicon = new Bitmap(icon);
                }
            }
            catch (ArgumentException) { }     // the window went away in the middle: no picture
            catch (ExternalException) { }
            return r;
        }

        /// <summary>The icon in a window's title bar, which for a page's app window is its favicon.</summary>
        static Bitmap WindowIcon(IntPtr w)
        {
            IntPtr icon;
            // WM_GETICON (ICON_BIG), SMTO_ABORTIFHUNG; the class's icon when the window has none.
            if (Win.SendMessageTimeout(w, 0x007F, new IntPtr(1), IntPtr.Zero, 2, 200, out icon) == IntPtr.Zero || icon == IntPtr.Zero)
                icon = Win.GetClassLongPtr(w, -14);
            if (icon == IntPtr.Zero) return null;
            using (Icon i = Icon.FromHandle(icon)) return i.ToBitmap();
        }

        void TakeZalo(Account a, ReadResult r)
        {
            if (r.Zalo == null) return;     // no picture this time: nothing known
            if (r.MainName != null) mainZaloName = r.MainName;
            if (r.Zalo.Avatar != null) TakeAvatar(a, r.Zalo.Avatar);
            r.Zalo.Avatar = null;
            Bitmap old = a.ZaloBadge;
            a.ZaloBadge = r.Zalo.Badge;
            r.Zalo.Badge = null;
            if ((old == null) != (a.ZaloBadge == null)) a.UnreadAt = DateTime.Now;
            if (old != null) old.Dispose();
            // A login page says nothing of messages, so a missing badge there is not counted.
            TrackBadge(a, !r.LoginScreen);
            // Nothing unread in the list: the next unread chat is news again, whichever it is.
            if (r.List != null && !r.LoginScreen && r.List.Locate(r.List) < 0) zaloSeen.Remove(a.Key);
        }

        /// <summary>A picture read twice alike becomes the tab's automatic avatar.</summary>
        void TakeAvatar(Account a, Bitmap picture)
        {
            using (picture)
            {
                long print = 17;
                foreach (int v in Popups.Print(picture, null)) print = print * 31 + v;
                if (print != a.PendingAvatar)
                {
                    a.PendingAvatar = print;
                    return;
                }
                Bitmap square = Images.Square(picture, 96);
                try { if (a.Kind != Kind.ZaloOtherUser) Store.WriteAvatar(a.Key, true, square); }
                catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ExternalException) { }
                a.AutoAvatar = square;
            }
        }

        /// <summary>
        /// A page's title carries its unread count, "(3) Messenger"; a red dot on its icon beyond
        /// the icon's own red means something unread without a count.
        /// </summary>
        void TakePage(Account a, ReadResult r)
        {
            if (r.Favicon != null) TakeAvatar(a, r.Favicon);
            r.Favicon = null;
            if (r.Title == null) return;
            Match count = TitleCount.Match(r.Title);
            int number;
            if (!count.Success || !int.TryParse(count.Groups[1].Value, out number)) number = 0;
            if (a.RedBaseline < 0 || (!count.Success && r.RedPixels < a.RedBaseline)) a.RedBaseline = r.RedPixels;
            bool dot = !count.Success && r.RedPixels > a.RedBaseline + 8;
            string text = count.Success ? count.Groups[1].Value + count.Groups[2].Value : null;
            if (text != a.UnreadText || dot != a.UnreadDot) a.UnreadAt = DateTime.Now;
            a.UnreadText = text;
            a.UnreadNumber = number;
            a.UnreadDot = dot;
            TrackWeb(a);
            if (r.UseChatCount && !a.Muted) WatchChats(a);
        }

        /// <summary>
        /// Every 3 s a Messenger page's chat list is read on a pool thread: a chat whose row says
        /// something new, or a new chat on top, names the chat of the tab's summary notice, so
        /// that opening the notice opens that chat.
        /// </summary>
        void WatchChats(Account a)
        {
            ChatWatch watch;
            if (!chatWatches.TryGetValue(a.Key, out watch) || watch.Page != a.PageWindow)
                chatWatches[a.Key] = watch = new ChatWatch { Page = a.PageWindow };
            if (watch.Reading || (DateTime.Now - watch.LastRead).TotalSeconds < 3) return;
            watch.Reading = true;
            watch.LastRead = DateTime.Now;
            string key = a.Key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<KeyValuePair<string, string>> chats = ReadChats(watch.Page);
                OnUi(delegate
                {
                    watch.Reading = false;
                    ChatWatch now;
                    Account tab = AccountOf(key);
                    if (closing || tab == null || !chatWatches.TryGetValue(key, out now) || now != watch) return;
                    for (int i = 0; i < chats.Count; i++)
                    {
                        // A row's numbers are left out: its age changes them every minute.
                        string said = Regex.Replace(chats[i].Value ?? "", @"\d+", ""), before;
                        bool news = watch.Started && (watch.Seen.TryGetValue(chats[i].Key, out before) ? before != said : i == 0);
                        watch.Seen[chats[i].Key] = said;
                        if (news && !Viewing(tab)) NameChat(tab, chats[i].Key, chats[i].Value);
                    }
                    if (chats.Count > 0) watch.Started = true;
                });
            });
        }

        /// <summary>The chats a Messenger page's list shows, top first: the id of each, what its row says.</summary>
        static List<KeyValuePair<string, string>> ReadChats(IntPtr page)
        {
            List<KeyValuePair<string, string>> chats = new List<KeyValuePair<string, string>>();
            try
            {
                foreach (KeyValuePair<AutomationElement, string> link in MessengerList.Shown(page, page, () => true))
                {
                    Match id = ChatLink.Match(link.Value ?? "");
                    if (id.Success && !chats.Exists(c => c.Key == id.Groups[1].Value))
                        chats.Add(new KeyValuePair<string, string>(id.Groups[1].Value, link.Key.Current.Name));
                }
            }
            catch (Exception) { }   // the page redrew or closed while it was read: the next read tries again
            return chats;
        }

        /// <summary>
        /// The tab's unopened summary names the chat; one is made when the title has not counted
        /// the message yet, and TrackWeb's next summary keeps the chat it names.
        /// </summary>
        void NameChat(Account a, string id, string said)
        {
            Notice summary = Notices.Find(x => x.Key == a.Key && x.Summary && x.Row == null);
            if (summary == null || summary.Seen)
            {
                summary = new Notice { Key = a.Key, Summary = true, Text = said };
                AddNotice(summary);
            }
            summary.Chat = id;
            noticePanel.Invalidate();
        }

        // ------------------------------------------------------------ popups and toasts

        /// <summary>
        /// Every 400 ms: the message popups each running tab shows. One that shows in two passes
        /// running becomes a notice with its picture, unless its tab is in view; a page's popup in
        /// view is closed, since the page shows the message itself.
        /// </summary>
        void WatchPopups()
        {
            if (closing || locked || busy) return;
            foreach (Account a in accounts)
            {
                if (a.Pids.Count == 0 || !Allowed(a))
                {
                    popupStates.Remove(a.Key);
                    continue;
                }
                PopupState s;
                if (!popupStates.TryGetValue(a.Key, out s)) popupStates[a.Key] = s = new PopupState();
                List<int> now = new List<int>();
                foreach (IntPtr w in Win.TopWindows(a.Pids))
                    if (Win.IsWindowVisible(w) && !Win.OffScreen(w) && Popups.Match(w, a)) now.Add((int)w.ToInt64());
                List<int> recorded = new List<int>(s.Recorded ?? new int[0]);
                recorded.RemoveAll(h => !now.Contains(h));
                foreach (int h in now)
                {
                    if (recorded.Contains(h) || s.Pending == null || Array.IndexOf(s.Pending, h) < 0) continue;
                    recorded.Add(h);
                    s.RecordedAt = DateTime.Now;
                    TakePopup(a, new IntPtr(h));
                }
                s.Pending = now.ToArray();
                s.Recorded = recorded.ToArray();
            }
        }

        void TakePopup(Account a, IntPtr popup)
        {
            if (a.Muted) return;
            if (Viewing(a))
            {
                if (a.Kind == Kind.Web) ClosePopup(popup);
                return;
            }
            Bitmap picture = Popups.Capture(popup);
            if (picture == null) return;
            AddNotice(new Notice { Key = a.Key, Text = "Tin nhắn mới", Picture = picture, Popup = popup, Print = Popups.Print(picture, a) });
        }

        /// <summary>Windows' toasts of the running programs, read on a pool thread once she allows it.</summary>
        void ReadToasts()
        {
            if (readingToasts || locked) return;
            List<KeyValuePair<string, List<string>>> mine = new List<KeyValuePair<string, List<string>>>();
            foreach (Account a in accounts)
            {
                if (!a.IsNative || a.Pids.Count == 0 || a.Muted) continue;
                List<string> names = new List<string> { Plain(a.Name) };
                names.Add(a.IsZalo ? "zalo" : a.Kind == Kind.LarkApp ? "lark" : Plain(Path.GetFileNameWithoutExtension(a.Program)));
                mine.Add(new KeyValuePair<string, List<string>>(a.Key, names));
            }
            if (mine.Count == 0) return;
            WinToasts.Access access = WinToasts.Status();
            if (access == WinToasts.Access.Unknown && !askedToasts)
            {
                askedToasts = true;
                WinToasts.Ask();
            }
            if (access != WinToasts.Access.Allowed) return;
            readingToasts = true;
            ThreadPool.QueueUserWorkItem(new ToastRead { mine = mine, owners = new Dictionary<string, string>(), owner = this }.Run);
        }

        /// <summary>
        /// New toasts of the tabs' programs become notices that name the chat (the toast's title);
        /// the first read only notes what the notification centre already held.
        /// </summary>
        void TakeToasts(List<Toast> found, Dictionary<string, string> owners)
        {
            bool first = toastsSeen == null;
            if (first) toastsSeen = new HashSet<uint>();
            foreach (Toast t in found)
            {
                string key;
                if (!toastsSeen.Add(t.Id) || first || t.Title == null || !owners.TryGetValue(t.AppId ?? "", out key)) continue;
                Account a = AccountOf(key);
                if (a == null || a.Muted || Viewing(a)) continue;
                AddNotice(new Notice { Key = key, Chat = t.Title, Text = t.Body, At = t.At });
            }
            toastsSeen.IntersectWith(found.ConvertAll(t => t.Id));
        }

        // ------------------------------------------------------------ opening a notice's chat

        /// <summary>
        /// After Zalo's badge changed: its chat list is read on a pool thread, and a new chat on top
        /// of the unread ones becomes a notice (or gives its row to the popup that just came for it).
        /// done hears whether it did.
        /// </summary>
        void NoticeZaloChats(Account a, Action<bool> done)
        {
            IntPtr window = a.Window;
            string key = a.Key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ZaloList list = null;
                try { list = ZaloList.Capture(window); }
                catch (ArgumentException) { } catch (ExternalException) { }
                OnUi(delegate { done(TakeZaloList(key, list)); });
            });
        }

        bool TakeZaloList(string key, ZaloList list)
        {
            Account a = AccountOf(key);
            if (closing || a == null || list == null) return false;
            int top = list.Locate(list);
            ZaloList seen;
            zaloSeen.TryGetValue(key, out seen);
            if (top < 0)
            {
                zaloSeen.Remove(key);
                return false;
            }
            zaloSeen[key] = list;
            // The chat that was on top of the unread ones last time is still there.
            if (seen != null && list.Locate(seen) == top) return false;
            Notice popped = Notices.Find(x => x.Key == key && x.Picture != null && x.Row == null && (DateTime.Now - x.At).TotalSeconds < 6);
            if (popped != null) popped.Row = list;
            else AddNotice(new Notice { Key = key, Text = "Tin nhắn mới", Row = list });
            return true;
        }

        void OpenZaloChat(Account a, ZaloList row)
        {
            ZaloRowWait w = new ZaloRowWait { owner = this, account = a, row = row, wait = new Timer() };
            w.wait.Interval = 500;
            w.wait.Tick += w.Tick;
            w.wait.Start();
        }

        void OpenPcChat(Account a, string chat, string sent)
        {
            PcChatSearch s = new PcChatSearch { ticket = ++chatSearch, owner = this, account = a, chat = chat, words = sent, wait = new Timer() };
            s.wait.Interval = 300;
            s.wait.Tick += s.Tick;
            s.wait.Start();
        }

        void OpenMessengerChat(Account a, string chat)
        {
            PageChatSearch s = new PageChatSearch { ticket = ++chatSearch, owner = this, account = a, id = chat, wait = new Timer() };
            s.wait.Interval = 300;
            s.wait.Tick += s.Tick;
            s.wait.Start();
        }

        /// <summary>A click at a point of Zalo's window, given at 96 dpi.</summary>
        static void ClickZalo(IntPtr window, int x, int y)
        {
            float s = Popups.Scale(window);
            IntPtr page = Win.FindChild(window, "Chrome_RenderWidgetHostHWND");
            PostClick(page == IntPtr.Zero ? window : page, (int)Math.Round(x * s), (int)Math.Round(y * s));
        }

        /// <summary>Zalo's messages button, the first under the avatar in its left bar, so its chat list shows.</summary>
        static void ClickZaloMessages(IntPtr window)
        {
            ClickZalo(window, 32, 96);
        }

        // ------------------------------------------------------------ updates

        /// <summary>
        /// Asks the server for a newer version on a pool thread and offers it in UpdateWindow. Being
        /// up to date, or a failure, is said only when she asked.
        /// </summary>
        void CheckForUpdate(bool asked)
        {
            updateCheckedAt = DateTime.Now;
            if (updateWindow != null && !updateWindow.IsDisposed)
            {
                if (asked) updateWindow.Activate();
                return;
            }
            if (checkingUpdate) return;
            checkingUpdate = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                UpdateInfo info;
                UpdateState state = Updates.Check(out info);
                OnUi(delegate
                {
                    checkingUpdate = false;
                    if (closing) return;
                    if (state == UpdateState.Available)
                    {
                        updateWindow = new UpdateWindow(this, scale, info, CurrentLogo);
                        CenterOnUnit(updateWindow);
                        updateWindow.Show(this);
                    }
                    else if (asked)
                        noticePanel.Hint(state == UpdateState.UpToDate ? "Bạn đang dùng bản mới nhất (" + Updates.Shown + ")."
                            : state == UpdateState.NotConfigured ? "Bản này không có máy chủ cập nhật."
                            : "Chưa kiểm tra được cập nhật.\nKiểm tra mạng rồi thử lại.");
                });
            });
        }

        /// <summary>
        /// Hands the downloaded setup to its update mode, which waits for this process to end, puts
        /// the new version in place of this exe and starts it; then the app closes with its tabs.
        /// Returns what went wrong, or null.
        /// </summary>
        internal string InstallUpdate(string file)
        {
            try
            {
                Process.Start(new ProcessStartInfo(file, "/cap-nhat " + OwnPid + " \"" + Application.ExecutablePath + "\"")
                    { UseShellExecute = false });
            }
            catch (Exception ex) { return ex.Message; }
            Quit(true);
            return null;
        }
    }
}
