/*
 * Runs two parts of the sidebar: dragging account tabs into a new order, and the notice panel with
 * its rows. For a drag, a timer started on press lifts a tab, MoveLift reorders the shared
 * accounts list as the pointer moves, and EndLift either saves the new order or puts back the
 * starting one. For notices, the Notices list is kept newest first and capped at 60, and an
 * account's rows fold into one grouped row. TrackBadge and TrackWeb turn badge and unread readings
 * into summary rows through Summarize and AttachBadge. OpenNotice brings the account forward and
 * tries to open the chat the row names. Panel size is stored in a small file and read back when
 * the panel is created.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;

namespace DrateTra
{
    internal partial class Sidebar : Form
    {
        /// <summary>
        /// Plays two roles. With nothing lifted, it is the hold delay: on its tick it stops and
        /// lifts the pressed tab if the press still qualifies. With a tab lifted, it cancels the
        /// drag when closing or when the polled key is down, and it auto-scrolls the list while the
        /// pointer is near an edge.
        /// </summary>
        private void LiftTick(object sender, EventArgs e)
        {
            if (lifted == null)
            {
                liftTimer.Stop();
                // Press values at or above HitTab stand for tabs, so pressed - HitTab must be a
                // valid accounts index. The left button must still be held, which means a click
                // that has already been released lifts nothing.
                if (
                    dragReady
                    && pressed >= HitTab
                    && pressed - HitTab < accounts.Count
                    && !locked
                    && !busy
                    && !closing
                    && (Control.MouseButtons & MouseButtons.Left) != 0
                )
                    Lift(accounts[pressed - HitTab]);
                return;
            }
            if (closing || (Win.GetAsyncKeyState(27) & 0x8000) != 0)
            {
                EndLift(false);
                return;
            }
            // While the pointer is within half a tab of the tab area's top or bottom edge, the
            // list scrolls S(8) per tick and is clamped to 0..MaxScroll. With TabHeight 40, that
            // edge zone is 20 px.
            int fy = PointToClient(Cursor.Position).Y;
            int before = scroll;
            if (fy < TabsArea.Top + TabHeight / 2)
                scroll = Math.Max(0, scroll - S(8));
            else if (fy > TabsArea.Bottom - TabHeight / 2)
                scroll = Math.Min(MaxScroll, scroll + S(8));
            // Scrolling moves the list under a pointer that may be standing still, so the lifted
            // tab's slot is worked out again against the new offset.
            if (scroll != before)
                MoveLift(fy);
        }
        /// <summary>
        /// Snapshots the order into liftFrom so EndLift can compare with it or restore it. liftGrab
        /// keeps the gap between the pointer and the tab's top, so the tab does not jump under the
        /// pointer. Capture keeps mouse input coming even outside the form, and the timer is set to
        /// 30 ms for auto-scroll and cancel polling.
        /// </summary>
        private void Lift(Account a)
        {
            lifted = a;
            liftFrom = new List<Account>(accounts);
            int py = PointToClient(Cursor.Position).Y;
            liftGrab = py - TabRect(accounts.IndexOf(a)).Top;
            liftTop = py - liftGrab;
            dragReady = false;
            // Clears press and hover so that no tab is drawn as pressed or hovered while the
            // lifted copy is shown.
            pressed = hover = -1;
            tips.SetToolTip(this, null);
            Capture = true;
            Cursor = Cursors.SizeAll;
            liftTimer.Interval = 30;
            liftTimer.Start();
            Invalidate();
        }
        private void MoveLift(int y)
        {
            // The top is clamped so the tab's middle stays inside the tab area. The target index
            // is the tab's middle, measured in list space, divided by TabHeight. For example, with
            // Top 100, TabHeight 40, scroll 0 and liftTop 170, (170 + 20 - 100) / 40 gives 2.
            liftTop = Math.Max(TabsArea.Top - TabHeight / 2, Math.Min(TabsArea.Bottom - TabHeight / 2, y - liftGrab));
            int target = Math.Max(0, Math.Min(accounts.Count - 1, (liftTop + TabHeight / 2 - TabsArea.Top + scroll) / TabHeight));
            int from = accounts.IndexOf(lifted);
            // from is -1 if the account left the list during the drag, and then nothing is moved.
            if (from >= 0 && target != from)
            {
                accounts.RemoveAt(from);
                accounts.Insert(target, lifted);
            }
            Invalidate();
        }
        /// <summary>
        /// keep=true saves the order only when it differs from the snapshot. keep=false restores
        /// the snapshot order. Calls made when no drag is running return at once.
        /// </summary>
        private void EndLift(bool keep)
        {
            if (lifted == null) return;
            // lifted is cleared before Capture is released, because releasing capture raises
            // OnMouseCaptureChanged. That handler would otherwise call EndLift(false) and undo a
            // drop that should be kept.
            lifted = null;
            liftTimer.Stop();
            Capture = false;
            Cursor = Cursors.Default;
            if (keep)
            {
                if (!accounts.SequenceEqual(liftFrom))
                    Store.Save(accounts);
            }
            else
            {
                // Accounts still present go back in their snapshot order, accounts added during
                // the drag are appended at the end, and accounts removed during the drag stay out.
                List<Account> grabbed = new List<Account>(accounts);
                accounts.Clear();
                accounts.AddRange(liftFrom.FindAll(grabbed.Contains));   // everything opened while dragging kept
                foreach (Account a in grabbed)
                    if (!accounts.Contains(a)) accounts.Add(a);
            }
            liftFrom = null;
            hover = -1;
            Invalidate();
        }
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (lifted != null && !Capture) EndLift(false);   // something stole the mouse
        }
        private void DrawSlot(Graphics g, Rectangle r)
        {
            // The slot a lifted tab came from, so the rest close around it.
            r.Inflate(-S(4), -S(2));
            Theme t = Theme.Current;
            // A flat theme uses a fixed S(6) corner, and other themes use their own radius,
            // scaled.
            using (GraphicsPath pp = Images.RoundRect(r, t.Flat ? S(6) : S(t.Radius)))
            using (Brush b = new SolidBrush(t.Flat ? Color.FromArgb(30, 36, 52) : t.Handle))
            using (Pen p = new Pen(t.Edge))
            {
                g.FillPath(b, pp);
                g.DrawPath(p, pp);
            }
        }
        /// <summary>
        /// Draws the tab into an offscreen bitmap and then draws that bitmap 10% larger, centred on
        /// the bar and raised S(3). For example, with BarWidth 200 and TabHeight 40, it is drawn
        /// 220×44 at x = -10.
        /// </summary>
        private void DrawLifted(Graphics g)
        {
            Rectangle shown = new Rectangle(-BarWidth / 20, liftTop - TabHeight / 20 - S(3), BarWidth * 11 / 10, TabHeight * 11 / 10);
            using (Bitmap bmp = new Bitmap(BarWidth, TabHeight))
            {
                using (Graphics bg = Graphics.FromImage(bmp))
                {
                    bg.SmoothingMode = SmoothingMode.AntiAlias;
                    bg.Clear(Theme.Current.Lift);
                    DrawTab(bg, lifted, new Rectangle(0, 0, BarWidth, TabHeight));
                }
                using (Brush b = new SolidBrush(Color.FromArgb(34, 0, 0, 0)))
                {
                    // Three bands are drawn, each inflated vertically by S(2)·i and shifted down
                    // S(3). They overlap with alpha 34, so the shadow is darkest near the tab.
                    for (int i = 3; i >= 1; i--)
                    {
                        Rectangle halo = Rectangle.Inflate(shown, 0, S(2) * i);
                        halo.Offset(0, S(3));
                        g.FillRectangle(b, halo);
                    }
                }
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, shown);
            }
        }
        internal bool NoticeCollapsed { get { return noticeCollapsed; } }
        /// <summary>
        /// The panel is narrow when it is open and either half mode is on or a partner window is
        /// present, so a split layout narrows it whatever the half flag says.
        /// </summary>
        internal bool NoticeNarrow { get { return !noticeCollapsed && (noticeHalf || partner != IntPtr.Zero); } }
        internal int Px(int v) { return S(v); }   // so the panel's own drawing follows the sidebar's scale

        /// <summary>
        /// The width is 0 while locked or closing, S(28) when collapsed, BarWidth when narrow, and
        /// S(270) otherwise.
        /// </summary>
        int NoticeWidth { get { return locked || closing ? 0 : !noticeCollapsed ? (NoticeNarrow ? BarWidth : S(270)) : S(28); } }

        private void CreateNoticePanel()
        {
            // A missing file falls back to "mo", which is open and not half. A value starting with
            // "thu" sets collapsed, and one ending with "nua" sets half, so "thu-nua" sets both.
            // These are the same values ChangeNotice writes.
            string m = File.Exists(Paths.NoticeFile) ? File.ReadAllText(Paths.NoticeFile).Trim() : "mo";
            noticeCollapsed = m.StartsWith("thu");
            noticeHalf = m.EndsWith("nua");
            noticePanel = new NoticePanel(this);
            // The timer is only set up here, to call WatchPopups and ShowTaskbarCount every 400
            // ms, and it is not started.
            popupTimer.Interval = 400;
            popupTimer.Tick += delegate { WatchPopups(); ShowTaskbarCount(); };
        }
        /// <summary>
        /// Adds up Count over unseen rows, so a grouped row adds the number of notices folded into
        /// it.
        /// </summary>
        internal int UnseenCount
        {
            get
            {
                int n = 0;
                foreach (Notice x in Notices)
                    if (!x.Seen) n += x.Count;
                return n;
            }
        }
        private void LayoutNotice()
        {
            // The panel shows only for a visible, normal-state window that is not locked, closing
            // or unit-minimized, and only on the welcome screen or with a usable docked window. In
            // every other case it is hidden.
            bool open = !closing && !locked && !unitMinimized && Visible && WindowState == FormWindowState.Normal && (welcome || Win.Usable(docked));
            if (!open)
            {
                if (noticePanel.Visible) noticePanel.Hide();
                return;
            }
            Rectangle u = Core();
            // The panel sits against the right edge of the core rectangle and takes its full
            // height.
            noticePanel.Place(new Rectangle(u.Right, u.Top, NoticeWidth, u.Height));
        }
        private void Reflow()
        {
            // In the maximized state the unit fills the working area. Otherwise, a unit that
            // sticks out past the right edge is shifted left by the overflow, never past the left
            // edge, and narrowed if it still does not fit.
            if (WindowState != FormWindowState.Normal || (!welcome && !Win.Usable(docked))) return;
            Rectangle work = Screen.FromControl(this).WorkingArea;
            if (maximized)
                ApplyUnit(work, Edges.None, false);
            else
            {
                Rectangle u = Unit();
                if (u.Right > work.Right)
                {
                    // Example: with work.Right 1920, u.X 1000 and u.Right 2100, left becomes 820
                    // and the width is capped at 1100.
                    int left = Math.Max(work.Left, u.X - (u.Right - work.Right));
                    ApplyUnit(new Rectangle(left, u.Y, Math.Min(u.Width, work.Right - left), u.Height), Edges.None, false);
                }
            }
            LayoutNotice();
            LayoutGrips();
        }
        internal void RaiseDocked()
        {
            // Nothing is reordered while the docked window is unusable or minimized.
            if (!Win.Usable(docked) || Win.IsIconic(docked)) return;
            Win.PutBehind(docked, Handle);                 // just under the sidebar, so other windows can still cover it
            if (partner != IntPtr.Zero && Win.Usable(partner) && !Win.IsIconic(partner))
                Win.PutBehind(partner, docked);            // right half stays right behind the left one
        }
        internal Account AccountOf(string key) { return accounts.Find(a => a.Key == key); }
        /// <summary>
        /// Keeps the menu open when this item is clicked, so the size can be stepped through
        /// several times. ItemClicked sets the flag, and the menu's Closing cancels that one close
        /// and clears the flag.
        /// </summary>
        private ToolStripMenuItem NoticeSizeItem(ContextMenuStrip menu)
        {
            ToolStripMenuItem it = new ToolStripMenuItem(NoticeSizeText());
            bool stay = false;
            it.Click += delegate { NextNoticeSize(); it.Text = NoticeSizeText(); };
            menu.ItemClicked += (o, e) => stay = ReferenceEquals(e.ClickedItem, it);
            menu.Closing += (o, e) =>
            {
                if (stay && e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true;
                stay = false;
            };
            return it;
        }
        string NoticeSizeText()
        {
            return "Kích cỡ ô thông báo: " + (noticeCollapsed ? "Thu nhỏ" : NoticeNarrow ? "1/2" : "Mặc định")
                + (partner != IntPtr.Zero ? " (đang chia đôi)" : "");
        }
        /// <summary>
        /// In a split layout only the collapsed flag toggles and half stays as it is. Otherwise the
        /// cycle runs open, then half, then collapsed with half set, then open again.
        /// </summary>
        internal void NextNoticeSize()
        {
            if (partner != IntPtr.Zero)
            {
                ChangeNotice(!noticeCollapsed, noticeHalf);
                return;
            }
            if (noticeCollapsed) ChangeNotice(false, false);
            else if (!noticeHalf) ChangeNotice(false, true);
            else ChangeNotice(true, true);
        }
        void ChangeNotice(bool collapsed, bool half)
        {
            // The rectangle is taken before the flags change. When the unit touches the right edge
            // of the working area, it is applied again as it is, and in the other cases Reflow
            // runs.
            Rectangle unit = welcome || Win.Usable(docked) ? Unit() : Bounds;
            noticeCollapsed = collapsed;
            noticeHalf = half;
            // Any fold state is reset whenever the size changes.
            noticeFolded = false;
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllText(Paths.NoticeFile, collapsed ? (half ? "thu-nua" : "thu") : (half ? "nua" : "mo"));
            if (maximized) Reflow();
            else if (unit.Right >= Screen.FromControl(this).WorkingArea.Right) ApplyUnit(unit, Edges.None, false);
            else Reflow();                                 // settle the chat window too
            LayoutNotice(); LayoutGrips();
            noticePanel.Invalidate();
        }
        Account NotifyTarget()
        {
            return active != null && active.Kind == Kind.Web ? active : AccountOf("mess");  // the open web tab, or messenger
        }
        /// <summary>
        /// The menu is built fresh on each call. The target's status line and checkmarks come from
        /// the muted flag and the stored permission, where 1 counts as granted and 2 as blocked,
        /// the same values ChangeNotifications writes. Any other value leaves both items unchecked.
        /// </summary>
        internal void ShowNoticeSettings(Control from, Point at)
        {
            if (locked) return;
            ContextMenuStrip m = new ContextMenuStrip();
            Account target = NotifyTarget();
            if (target == null) m.Items.Add("Mở một tab trang web rồi bấm lại").Enabled = false;
            else
            {
                int saved = WebPermission.Read(Paths.Profile(target.ProfileName), target.Url);
                bool off = target.Muted || saved == 2;
                bool on = !target.Muted && saved == 1;
                m.Items.Add(target.Name + ": " + (off ? "đang tắt thông báo" : (on ? "đang bật thông báo" : "chưa cấp quyền thông báo"))).Enabled = false;
                m.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem reactivate = new ToolStripMenuItem("Tái kích hoạt thông báo", null, delegate { ChangeNotifications(target, true); });
                ToolStripMenuItem mute = new ToolStripMenuItem("Tắt thông báo", null, delegate { ChangeNotifications(target, false); });
                reactivate.Checked = on;
                mute.Checked = off;
                m.Items.Add(reactivate);
                m.Items.Add(mute);
                // The Facebook entry is added only for hosts ending in facebook.com, and it is
                // enabled only while the account's page window exists.
                if (new Uri(target.Url).Host.EndsWith("facebook.com"))
                {
                    m.Items.Add(new ToolStripSeparator());
                    bool open = Win.IsWindow(target.PageWindow);   // only its own open tab has a window to read from
                    m.Items.Add(open ? "Mở cài đặt thông báo của Facebook…" : "Cài đặt của Facebook (mở tab trước)", null,
                        delegate { OpenFacebookSettings(target); }).Enabled = open;
                }
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(NoticeSizeItem(m));
            m.Items.Add(ThemeItem());
            m.Items.Add(HotkeysItem());
            AddSplitItems(m);                              // outside the target guard: these are about the sidebar itself, not the open tab
            AddExtensionItems(m);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Vị trí cài Zalo, Lark…", null, delegate { ChooseProgramPaths(); });
            m.Items.Add("Chép đường dẫn thư mục tải về", null, delegate { CopyDownloadFolder(); });   // Lark cannot be pointed there from outside
            m.Items.Add("Liên hệ admin…", null, delegate { ContactAdmin(); });
            m.Items.Add("Kiểm tra cập nhật… (đang dùng " + Updates.Shown + ")", null, delegate { CheckForUpdate(true); });
            m.Closed += delegate { BeginInvoke(new MethodInvoker(m.Dispose)); };   // after the clicked item's handler
            m.Show(from, at, ToolStripDropDownDirection.AboveLeft);
        }
        /// <summary>
        /// The folder is created first, so the copied path exists when it is pasted. Any failure is
        /// shown in a message rather than thrown.
        /// </summary>
        void CopyDownloadFolder()
        {
            try
            {
                Directory.CreateDirectory(Downloads.Folder);
                Clipboard.SetText(Downloads.Folder);
                MessageBox.Show(this, "Đã chép đường dẫn:\n" + Downloads.Folder
                    + "\n\nDán vào mục thư mục tải về trong cài đặt của Lark PC nếu Lark chưa tải vào đây.", AppName);
            }
            catch (Exception x) { MessageBox.Show(this, "Không chép được:\n" + x.Message, AppName); }
        }
        void OpenFacebookSettings(Account a)
        {
            try { Launcher.Open(a, "https://www.facebook.com/settings?tab=notifications"); }
            catch (Exception ex) { MessageBox.Show(this, "Không mở được:\n" + ex.Message, AppName); }
        }
        /// <summary>
        /// busy blocks tab dragging while this runs. A running account must be closed and its
        /// profile freed before the permission is written. Declining the confirm returns from
        /// inside the try, so the finally still clears the flags, and nothing is relaunched.
        /// </summary>
        void ChangeNotifications(Account a, bool on)
        {
            bool running = a.Pids.Count > 0;
            bool isActive = ReferenceEquals(active, a);
            bool changed = false;
            busy = true;
            try
            {
                if (running && !Dialogs.Confirm(this, scale,
                    on ? "Tái kích hoạt thông báo" : "Tắt thông báo",
                    "App sẽ đóng rồi mở lại cửa sổ \"" + a.Name + "\" để đổi cài đặt (vẫn giữ đăng nhập).\n\nChữ đang gõ dở trong cửa sổ đó sẽ mất.",
                    "Tiếp tục", "Hủy bỏ")) return;
                a.Restarting = true;                       // this close is ours, so its watcher stays quiet
                if (isActive)
                {
                    active = null;                          // before closing, so the watcher sees the tab is gone
                    ShowWelcome();
                }
                // If the profile cannot be freed, the error is shown and changed stays false. A
                // running account is still reopened below with its old setting.
                if (running && !CloseWeb(a)) throw new IOException("Cửa sổ \"" + a.Name + "\" chưa đóng hẳn. Hãy thử lại.");
                WebPermission.Write(Paths.Profile(a.ProfileName), a.Url, on ? 1 : 2);
                a.Muted = !on;
                Store.MarkMuted(a.Key, a.Muted);
                if (a.Muted) DropNotices(a);
                changed = true;
            }
            catch (Exception ex) { MessageBox.Show(this, "Không đổi được cài đặt thông báo:\n" + ex.Message, AppName); }
            finally { a.Restarting = false; busy = false; }
            // A running account is reopened afterwards: it is selected if it was the active tab,
            // and launched in the background if not.
            if (running) { a.LaunchedAt = DateTime.MinValue; if (isActive) Select(a); else Launch(a); }
            else if (changed) MessageBox.Show(this, "Đã " + (on ? "bật" : "tắt") + " thông báo cho \"" + a.Name + "\". Bấm vào tab để mở.", AppName);
        }
        // Close one web account and wait until its profile is free again.
        bool CloseWeb(Account a)
        {
            // Pids and Window are reset after the close request, so later checks do not see the
            // closed processes as still running.
            Closer.Close(new List<Account> { a });
            a.Pids = new List<int>();
            a.Window = IntPtr.Zero;
            return ProfileFree(a);
        }
        // Chrome releases the profile a few moments after its windows go.
        bool ProfileFree(Account a)
        {
            // Deleting the profile's lockfile succeeds only once no process holds it. It is tried
            // up to 40 times, 200 ms apart, which is about 8 seconds, before giving up. DoEvents
            // keeps the window responsive during the wait.
            string lock_ = Path.Combine(Paths.Profile(a.ProfileName), "lockfile");
            for (int i = 0; i < 40; i++)
            {
                try { File.Delete(lock_); return true; }
                catch (DirectoryNotFoundException) { return true; }   // profile gone, nothing more to free
                catch (IOException) { }                               // still held, keep trying
                catch (UnauthorizedAccessException) { }
                Application.DoEvents();
                System.Threading.Thread.Sleep(200);
            }
            return false;
        }
        internal void ClearNotices()
        {
            // Each row is disposed before the list is cleared, which frees its bitmaps.
            foreach (Notice x in Notices) x.Dispose();
            Notices.Clear();
            noticePanel.Invalidate();
        }
        internal void DismissNotice(Notice n)     // remove just this one row
        {
            Notices.Remove(n);
            n.Dispose();
            noticePanel.Invalidate();
        }
        internal void OpenNotice(Notice n)
        {
            // Popup, chat, Zalo row and text are all read before DismissNotice disposes the row. A
            // popup is used only if the same content is still showing.
            if (locked) return;                 // launchers are hidden behind the lock screen
            Account a = AccountOf(n.Key);
            if (a == null) { DismissNotice(n); return; }
            if (!Gate(a)) return;
            IntPtr popup = StillShowing(n) ? n.Popup : IntPtr.Zero;
            bool clickInto = a.Kind == Kind.LarkApp && (n.Chat != null || popup != IntPtr.Zero);
            ZaloList zaloRow = n.Row;
            // Lark accounts open the chat instead, and Zalo rows open their row, so only other
            // popups are clicked directly.
            if (popup != IntPtr.Zero && !clickInto && zaloRow == null) ClickPopup(popup);
            string chat = n.Chat, sent = n.Text;
            DismissNotice(n);
            // FindAll works on a copy, so removing rows inside the loop does not disturb the
            // iteration.
            foreach (Notice x in Notices.FindAll(x => x.Key == a.Key)) DismissNotice(x);   // the account's other notices go with it
            Select(a);
            if (clickInto) OpenLarkChat(a, chat, popup);
            if (zaloRow != null) OpenZaloChat(a, zaloRow);
            if (a.Kind == Kind.PcApp && chat != null)
                OpenPcChat(a, chat, sent);
            if (a.Kind == Kind.Web && a.IsMessenger && chat != null) OpenMessengerChat(a, chat);
        }
        /// <summary>
        /// Runs off the UI thread. It takes the chat title from the notice or reads it off the
        /// popup, waits 300 ms, and asks Lark to open that chat. If that fails, it goes back to the
        /// UI thread to click the popup, checking the lock and the popup once more first.
        /// </summary>
        void OpenLarkChat(Account a, string chat, IntPtr popup)
        {
            IntPtr w = a.Window;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string title = chat ?? (popup == IntPtr.Zero ? null : LarkChats.PopupTitle(popup));
                System.Threading.Thread.Sleep(300);                          // show the tab before moving its content
                if (w != IntPtr.Zero && title != null && LarkChats.Open(w, title)) return;
                if (popup == IntPtr.Zero || closing || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    if (!locked && Win.Usable(popup)) ClickPopup(popup);
                });
            });
        }
        /// <summary>
        /// A popup handle can be reused or hold new content. The popup must still belong to the
        /// account, and a fresh capture's print must match the one stored with the row.
        /// </summary>
        bool StillShowing(Notice n)
        {
            if (n.Popup == IntPtr.Zero || !Win.Usable(n.Popup) || !Popups.Match(n.Popup, AccountOf(n.Key))) return false;
            using (Bitmap now = Popups.Capture(n.Popup)) return now != null && Popups.Same(Popups.Print(now, AccountOf(n.Key)), n.Print);
        }
        void ClickPopup(IntPtr popup)
        {
            // The click goes to Chrome's render child when there is one, at x = min(S(70), half
            // the width) and half the height.
            IntPtr h = Win.FindChild(popup, "Chrome_RenderWidgetHostHWND");
            if (h == IntPtr.Zero) h = popup;
            Rectangle r = Win.Bounds(h);
            PostClick(h, Math.Min(S(70), r.Width / 2), r.Height / 2);
        }
        // Chrome's own close, near the end of the title bar
        static void ClosePopup(IntPtr popup)
        {
            Rectangle r = Win.Bounds(popup);
            // For a 480 px wide popup this clicks at (460, 17); the y value also comes from the
            // width.
            PostClick(popup, r.Width - r.Width / 24, r.Width / 28);
        }
        internal static void PostClick(IntPtr target, int x, int y)
        {
            // The lParam packs y into the high word and x into the low word, in the target's
            // client coordinates. The messages are posted, so the call returns without waiting for
            // them to be handled.
            IntPtr l = new IntPtr(y << 16 | x);
            Win.PostMessage(target, 0x0200, IntPtr.Zero, l);                      // WM_MOUSEMOVE
            Win.PostMessage(target, 0x0201, new IntPtr(1), l);                    // WM_LBUTTONDOWN
            Win.PostMessage(target, 0x0202, IntPtr.Zero, l);                      // WM_LBUTTONUP
        }
        /// <summary>
        /// The new row goes in at the front and is grouped. The oldest rows beyond 60 are then
        /// disposed and removed.
        /// </summary>
        private void AddNotice(Notice n)
        {
            Notices.Insert(0, n);
            Group(n);
            while (Notices.Count > 60)
            {
                Notices[Notices.Count - 1].Dispose();
                Notices.RemoveAt(Notices.Count - 1);
            }
            noticePanel.Invalidate();
        }
        // The newest one names the header, the older ones fold into its count.
        void Group(Notice newest)
        {
            List<Notice> run = Notices.FindAll(x => x.Key == newest.Key);
            // Grouping starts when the account has more than five rows, the newest included, or
            // still has an unseen grouped row.
            if (run.Count <= 5 && !run.Exists(x => x.Grouped && !x.Seen)) return;   // once it has shown as a group, every later one does too
            newest.Grouped = true;
            foreach (Notice x in run)
            {
                if (x == newest) continue;
                // A single summary less than 6 s older than a newest row with a picture is taken
                // as the same message read twice, so it is not counted. Example: five unseen
                // single rows plus the newest make a run of 6, and newest.Count becomes 6. Every
                // other row of the account is then dismissed, seen ones too.
                bool ahead = x.Summary && x.Count == 1 && newest.Picture != null && (newest.At - x.At).TotalSeconds < 6;
                if (!x.Seen && !ahead) newest.Count += x.Count;
                DismissNotice(x);
            }
        }
        /// <summary>
        /// True when the account got a picture notice in the last 6 seconds, which tells the
        /// trackers a popup has already covered this change.
        /// </summary>
        bool JustPopped(Account a) { return Notices.Exists(x => x.Key == a.Key && x.Picture != null && (DateTime.Now - x.At).TotalSeconds < 6); }
        void MarkSeen(Account a)
        {
            a.Waiting = 0;
            foreach (Notice n in Notices) if (n.Key == a.Key) n.Seen = true;
            noticePanel.Invalidate();
        }
        void DropNotices(Account a) { foreach (Notice n in Notices.FindAll(x => x.Key == a.Key)) DismissNotice(n); }
        // A notification on the account standing in front of you is what the window itself shows, so it isn't kept
        bool Viewing(Account a)
        {
            // The account is in front when it is the active tab shown in the docked window, or
            // when it owns the partner window. It counts as viewed only if the foreground window
            // is docked, partner, the sidebar or its panel.
            bool front = ReferenceEquals(a, active) && docked == a.Window
                || partner != IntPtr.Zero && partner == a.Window;
            if (!front || welcome || locked || docked == IntPtr.Zero || WindowState == FormWindowState.Minimized) return false;
            IntPtr f = Win.GetForegroundWindow();
            return f == docked || partner != IntPtr.Zero && f == partner || f == Handle || f == noticePanel.Handle;
        }
        // At most one unopened summary per account; a newer reading replaces it
        void Summarize(Account a, string text, Bitmap badge)
        {
            // An existing unseen single summary is taken out and added again, so it moves to the
            // front and is grouped once more. Its old badge is disposed.
            Notice n = Notices.Find(x => x.Key == a.Key && x.Summary && x.Row == null && x.Count == 1 && !x.Seen);
            if (n != null) Notices.Remove(n);
            else { n = new Notice(); n.Key = a.Key; n.Summary = true; }
            n.At = DateTime.Now;
            n.Text = text;
            if (n.Badge != null) n.Badge.Dispose();
            n.Badge = badge;
            AddNotice(n);
        }
        // The badge is dropped only once it has been missing twice running, and the account's notices go with it
        void TrackBadge(Account a, bool known)
        {
            if (a.ZaloBadge == null)
            {
                a.PendingBadgePrint = null;
                // Missing readings count only when known is true. PendingBadgePrint is cleared, so
                // agreeing readings must come one after the other.
                if (known && a.BadgePrint != null && ++a.BadgeMissing >= 2)
                {
                    a.BadgePrint = null;
                    DropNotices(a);
                }
                return;
            }
            a.BadgeMissing = 0;
            // Read twice: a new badge counts only once two readings agree
            int[] bp = Popups.BadgePrint(a.ZaloBadge);
            bool steady = Popups.SameBadge(bp, a.PendingBadgePrint);
            a.PendingBadgePrint = bp;
            if (!steady || Popups.SameBadge(bp, a.BadgePrint)) return;
            // The new print is stored even while the account is being viewed, so the same badge
            // does not raise a notice later.
            a.BadgePrint = bp;
            if (Viewing(a)) return;
            if (a.IsZalo)
            {
                string key = a.Key;
                // The badge is copied before the asynchronous chat scan, and the callback finds
                // the account again by key. If the account is gone or the window is closing, the
                // copy is disposed.
                Bitmap badge = new Bitmap(a.ZaloBadge);
                NoticeZaloChats(a, delegate(bool found)
                {
                    Account now = AccountOf(key);
                    if (closing || now == null) { badge.Dispose(); return; }
                    AttachBadge(now, badge);
                });
                return;
            }
            AttachBadge(a, new Bitmap(a.ZaloBadge));
        }
        void AttachBadge(Account a, Bitmap badge)
        {
            // A picture or Zalo-row notice for the account from the last 6 seconds takes the
            // badge. Failing that, a summary row is made.
            Notice owned = Notices.Find(x => x.Key == a.Key && (x.Picture != null || x.Row != null) && (DateTime.Now - x.At).TotalSeconds < 6);
            if (owned == null) { Summarize(a, "Có tin chưa đọc", badge); return; }
            if (owned.Badge != null) owned.Badge.Dispose();
            owned.Badge = badge;
            noticePanel.Invalidate();
        }
        void TrackWeb(Account a)
        {
            // The count reads as 0 when there is no unread text. A muted account only has its
            // readings recorded, so it raises no notice.
            int c = a.UnreadText == null ? 0 : a.UnreadNumber;
            if (a.Muted)
            {
                a.LastCount = c;
                a.LastDot = a.UnreadDot;
                return;
            }
            if (Viewing(a)) a.Waiting = 0;
            if (c > a.LastCount && !Viewing(a) && !JustPopped(a))
            {
                Notice open = Notices.Find(x => x.Key == a.Key && x.Summary && !x.Seen);
                // Since is the count from when the open summary began, so the text reports growth
                // from that point. Example: LastCount 3 and c 5 give "+2 … (5)". A later 7, with
                // the summary still open, gives "+4".
                int since = open != null ? open.Since : a.LastCount;
                Summarize(a, since > 0 ? "+" + (c - since) + " tin mới (tổng " + c + ")" : c + " tin chưa đọc", null);
                // AddNotice has just inserted the summary at index 0, and neither grouping nor
                // trimming moves it.
                Notices[0].Since = since;
            }
            else if (c == 0 && !a.UnreadDot && (a.LastCount > 0 || a.LastDot))
            {
                a.Waiting = 0;
                DropNotices(a);
            }
            // A dot that appears with no count gives a plain notice, unless the account is being
            // viewed or just had a popup.
            if (a.UnreadDot && !a.LastDot && c == 0 && a.LastCount == 0 && !Viewing(a) && !JustPopped(a))
                Summarize(a, "Có thông báo mới", null);
            a.LastCount = c;
            a.LastDot = a.UnreadDot;
        }
    }
}
