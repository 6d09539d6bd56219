/*
 * Runs the sidebar's timed background work and its smaller windows. Snow and frost decorations
 * follow the theme and the window state. Licence seconds are counted and saved, and payments are
 * synced with the billing server off the UI thread. When time runs out, tabs that are not allowed
 * are locked away, and they come back on renewal. The file also handles the placement and saved
 * size of docked windows, the payment, guide and admin windows, and the registration and dispatch
 * of global hotkeys. Most entry points return early while `closing` is set, and many also do while
 * `busy` is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using Timer = System.Windows.Forms.Timer;

namespace DrateTra {
    partial class Sidebar : Form {
        void ApplySnow() {
            LayoutRoofs();
            if (Theme.Current.Noel && !snowOff && !closing) {
                // The snow is already running, so this returns before it restarts the clock and
                // loses the frame timing.
                if (snowTimer.Enabled) return;
                // Sprites are built once at the current scale and kept for every later start.
                if (flakeSprites == null) flakeSprites = SnowLayer.Sprites(scale);
                snowClock.Restart();
                snowTimer.Start();
            } else {
                snowTimer.Stop();
                barSnow.Hide();
                panelSnow.Hide();
            }
        }

        void SnowStep() {
            // Caps the frame time at 0.1 s, so a pause of 2 s moves the flakes as if only 0.1 s
            // had passed and they don't jump.
            float elapsed = (float)Math.Min(0.1, snowClock.Elapsed.TotalSeconds);
            snowClock.Restart();
            // Flakes only fall while the bar is really on screen. The panel's layer also needs the
            // notice panel to be visible.
            bool here = !closing && Visible && WindowState == FormWindowState.Normal && !unitMinimized;
            barSnow.Step(here, elapsed, flakeSprites);
            panelSnow.Step(here && noticePanel.Visible, elapsed, flakeSprites);
        }

        // The frost sits on the docked window, its split partner, the bar and
        // the notice panel.
        void LayoutRoofs() {
            bool newYear = Theme.Current.NewYear;
            // A switch between the two festive styles throws away every lid, so each one is built
            // again in the other style.
            if (newYear != roofWasNewYear) {
                roofWasNewYear = newYear;
                for (int i = 0; i < roofs.Length; i++)
                    if (roofs[i] != null) { roofs[i].Dispose(); roofs[i] = null; }
            }
            // `caps` lets lids show at all. `live` also needs the tabs to be open, so the bar and
            // panel keep their lids while locked or on the welcome page, but the docked windows
            // don't.
            bool caps = (Theme.Current.Noel || newYear) && !closing && !unitMinimized && Visible && WindowState == FormWindowState.Normal;
            bool live = caps && !locked && !welcome;
            // Slots: 0 the docked window (not while it plays video), 1 the split partner, 2 the
            // bar itself, 3 the notice panel. A zero handle hides that slot's lid.
            Roof(0, live && !carried && !InVideo(active, docked) ? docked : IntPtr.Zero);
            Roof(1, live && !carried ? partner : IntPtr.Zero);
            Roof(2, caps ? Handle : IntPtr.Zero);
            Roof(3, caps && noticePanel.Visible ? noticePanel.Handle : IntPtr.Zero);
        }

        // A lid follows its roof's visibility; a window that is gone or
        // minimized only ever hides its lid.
        void Roof(int i, IntPtr window) {
            Overlay lid = roofs[i];
            if (!Win.Usable(window) || Win.IsIconic(window)) {
                if (lid != null && lid.Visible) lid.Hide();
                return;
            }
            if (lid == null) lid = roofs[i] = new Overlay();

            // The lid is inset S(7) on each side. It is never narrower than S(15). The
            // snowcap style rises S(5) above the window's top edge, while tinsel starts at the
            // edge.
            Rectangle b = Win.VisibleBounds(window);
            bool tinsel = Theme.Current.NewYear;
            Rectangle area = tinsel
                ? new Rectangle(b.X + S(7), b.Y, Math.Max(S(15), b.Width - S(14)), S(9))
                : new Rectangle(b.X + S(7), b.Y - S(5), Math.Max(S(15), b.Width - S(14)), S(15));
            bool fresh;
            Graphics g = lid.Canvas(area.Size, out fresh);
            // The canvas is only redrawn when `Canvas` reports a new surface, for example after
            // the size changes. Otherwise the earlier drawing is reused.
            if (fresh) {
                g.Clear(Color.Transparent);
                if (tinsel) Tinsel.Roof(g, area.Width, 0, scale);
                else Snowcap.Roof(g, area.Width, S(5), scale);
            }
            bool firstShow = !lid.Visible;
            if (firstShow) {
                lid.Bounds = area;
                lid.Show(this);
            }
            // A new or redrawn lid is presented in full. An unchanged one is only moved, which
            // costs less on every step.
            if (firstShow || fresh) lid.Present(area.Location);
            else lid.MoveTo(area.Location);
            // Restacks the lid just above its window, so it stays over the window but under
            // anything in front of it.
            Win.KeepAbove(lid.Handle, window);
        }

        void RemoveSnow() {
            snowTimer.Stop();
            // Both snow layers and all four lids are disposed, and the slots are cleared to null
            // so nothing can reuse a disposed lid.
            barSnow.Dispose();
            panelSnow.Dispose();
            for (int i = 0; i < roofs.Length; i++) {
                if (roofs[i] != null) roofs[i].Dispose();
                roofs[i] = null;
            }
        }

        // React to the mouse button going down and up, so a drag can be told
        // apart from a click.
        void WatchMouse() {
            bool now = MouseHeld();
            if (now && !held) heldSince = DateTime.Now;
            if (!now && held) {
                releasedAt = DateTime.Now;
                // A press held longer than 200 ms counts as a drag. A quicker press-and-release is
                // a click.
                lastDrag = (releasedAt - heldSince).TotalMilliseconds > ClickMost;
            }
            held = now;
            // Size changes made during a drag are saved once, only after the button is up, and not
            // on every move.
            if (sizesChanged && !held) {
                sizesChanged = false;
                Store.SaveSizes(accounts);
            }
        }

        // Still true for up to half a second after a drag.
        bool UserDragging {
            // Example: a drag released at t=0 still reads as dragging at t=400 ms and stops at
            // t=500 ms.
            get { return held || (lastDrag && (DateTime.Now - releasedAt).TotalMilliseconds < 500); }
        }

        // The tab being sized, if any: none on the welcome page or in split view.
        Account SizedTab {
            // Split view shows two windows at once, so a size change there doesn't belong to a
            // single tab.
            get { return welcome || partner != IntPtr.Zero ? null : active; }
        }

        // What one window gets when it docks: its own saved size, else the
        // sidebar's, capped at the work area.
        Size SizeFor(Account a, Rectangle area) {
            Size want = a.WindowSize.IsEmpty ? contentSize : a.WindowSize;
            // Width leaves room for the bar and the notice panel. Example: a saved 1600×1200 in a
            // 1920×1040 area with BarWidth 60 and NoticeWidth 300 becomes 1560×1040.
            return new Size(Math.Min(want.Width, area.Width - BarWidth - NoticeWidth), Math.Min(want.Height, area.Height));
        }

        // Where the window goes: at the anchor if there is one, else at the
        // current location, kept inside the work area.
        Rectangle PlaceAt(Size size, Rectangle area) {
            Point p = anchored ? anchor : Location;
            // Example: area 1920×1040, bar 60, notices 300, size 1200×900, anchor (500,300): x =
            // min(500, 1920−60−300−1200=360) = 360, y = min(300, 1040−900=140) = 140. The window
            // goes at (420,140).
            int x = Math.Max(area.Left, Math.Min(p.X, area.Right - BarWidth - NoticeWidth - size.Width));
            int y = Math.Max(area.Top, Math.Min(p.Y, area.Bottom - size.Height));
            return new Rectangle(x + BarWidth, y, size.Width, size.Height);
        }

        // A move at the spot the placement itself put the window into is its
        // echo, not the user.
        void KeepPlace() {
            // Adopts the current location unless it is exactly `placedAt`, the spot `Remember`
            // recorded after the sidebar moved itself.
            if (!anchored || Location != placedAt) anchor = Location;
            anchored = true;
        }

        Rectangle TabUnit(Account a) {
            // With no tab, this uses the rectangle saved for restore, or the current unit when
            // none was saved.
            if (a == null) return restoreUnit.IsEmpty ? Unit() : restoreUnit;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            Rectangle p = PlaceAt(SizeFor(a, area), area);
            // Widens the window's rectangle into the whole unit: the bar on the left, then the
            // window, then the notice panel on the right.
            return new Rectangle(p.X - BarWidth, p.Y, BarWidth + p.Width + NoticeWidth, p.Height);
        }

        void Remember() {
            // Recorded so that `KeepPlace` can tell this move's echo apart from a move by the
            // user.
            placedAt = Location;
            // A maximized position is never taken as the anchor, so restoring goes back to the
            // last normal spot.
            if (!maximized) {
                anchor = Location;
                anchored = true;
            }
            Account tab = SizedTab;
            // Only the tab being sized is flagged, and `sizesChanged` makes `WatchMouse` save once
            // the mouse is up.
            if (tab == null || tab.Maximized == maximized) return;
            tab.Maximized = maximized;
            sizesChanged = true;
        }

        void RememberSize(Size size) {
            Account tab = SizedTab;
            if (tab == null || tab.WindowSize == size) return;
            tab.WindowSize = size;
            sizesChanged = true;
        }

        internal string Countdown { get { return license.Countdown; } }
        internal double BatteryLevel { get { return license.Level; } }
        internal bool Unlimited { get { return !license.PaidMode && !license.Banned; } }
        internal bool Banned { get { return license.Banned; } }
        internal TimeSpan TimeLeft { get { return license.Left; } }
        internal string MachineCode { get { return license.Code; } }

        /// <summary>
        /// The main Zalo tab and the default Messenger tab stay open even after the licence runs
        /// out.
        /// </summary>
        bool Allowed(Account a) { return license.Active || a.Kind == Kind.ZaloDefault || a.IsDefaultMessenger; }

        /// <summary>
        /// Refuses a tab the licence doesn't allow and opens the payment window with that tab's
        /// name in its reason.
        /// </summary>
        bool Gate(Account a) {
            if (Allowed(a)) return true;
            ShowPay(a.Name + " cần gia hạn mới mở được. Hết hạn chỉ còn Zalo chính và Messenger.");
            return false;
        }

        void CreateLicense() {
            license = License.Load();
            savedAt = DateTime.Now;
            licenseTimer.Interval = 1000;
            // The tick starts nothing here. The timer only fires once something else starts it.
            licenseTimer.Tick += delegate { LicenseTick(); };
        }

        // One second at a time against the clock: the battery, the expiry.
        void LicenseTick() {
            // Runs once a second: counts down, saves every 60 s and syncs every 120 s. It reacts
            // only to changes against the last state shown, so each change is handled once.
            if (closing) return;
            license.Tick();
            if ((DateTime.Now - savedAt).TotalSeconds >= 60) { license.Save(); savedAt = DateTime.Now; }
            // Payment sync only runs when billing is configured. Setting `syncedAt` to
            // `DateTime.MinValue` makes the next tick sync at once.
            if (Billing.Configured && (DateTime.Now - syncedAt).TotalSeconds >= 120) SyncPayments();

            // A ban change waits while `busy` is set. Because `bannedShown` is left unchanged, a
            // later tick picks it up.
            if (license.Banned != bannedShown && !busy) {
                bannedShown = license.Banned;
                if (pay != null && !pay.IsDisposed) pay.Close();
                if (bannedShown) ShowPay(null);
                else if (noticePanel.Visible) noticePanel.Hint("Máy đã được mở khóa.");
                noticePanel.Invalidate();
                noticePanel.RefreshBattery();
            }

            bool active = license.Active;
            // `usable` holds the last licence state acted on. Only a change in it calls `Expire`
            // or `Renewed`, and not while `busy` is set.
            if (active != usable && !busy) {
                usable = active;
                if (active) Renewed();
                else Expire();
                Invalidate();
                noticePanel.Invalidate();
            }
            if (license.Countdown != countdownShown) {
                countdownShown = license.Countdown;
                noticePanel.Invalidate();
                noticePanel.RefreshBattery();
            }
        }

        // A background task; one in flight at a time.
        void SyncPayments() {
            // The `syncing` flag keeps a second request from starting while one is in flight.
            // `syncedAt` is stamped now, so the 120 s wait counts from when the request started.
            if (syncing) return;
            syncing = true;
            syncedAt = DateTime.Now;
            // The report is built on the UI thread, before the work moves to the thread pool.
            Report report = LicenseReport();
            ThreadPool.QueueUserWorkItem(delegate {
                ServerNews news = Billing.Sync(report);
                try {
                    // The reply is marshalled back to the UI thread. `BeginInvoke` throws
                    // `InvalidOperationException` once the form's handle is gone, and that is
                    // swallowed.
                    BeginInvoke(new MethodInvoker(delegate {
                        syncing = false;
                        if (news == null || closing) return;
                        // The name hint is marked as sent only after a reply arrives and only if
                        // the report carried one.
                        if (!string.IsNullOrEmpty(report.HintName)) sentZaloName = true;
                        int added = ApplyNews(news);
                        if (added > 0 && noticePanel.Visible) noticePanel.Hint("Đã nhận thanh toán: +" + added + " ngày sử dụng.");
                    }));
                } catch (InvalidOperationException) { }
            });
        }

        internal Report LicenseReport() {
            return new Report {
                Code = license.Code,
                Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                HintName = mainZaloName, Until = license.Until,
                PaidMode = license.PaidMode, LastChange = license.LastChange,
                ThemeSeen = Theme.AdminSeen(Paths.AdminThemeFile, Paths.AdminThemeSeenFile),
                ThemeNow = Theme.Current.Id
            };
        }

        // One reply, whatever caused the sync. Returns the days added.
        internal int ApplyNews(ServerNews news) {
            // Order matters: the new code, then the ban, then payments (which give the days
            // added), then the server's day changes.
            bool renamed = news.NewCode != null && license.Rename(news.NewCode);
            if (news.Banned.HasValue) license.Banned = news.Banned.Value;
            int added = license.Apply(news.Payments, news.Now);
            long before = license.LastChange;
            license.Adjust(news.Changes);
            // If the server's changes moved `LastChange` forward, the report just sent is out of
            // date, so a fresh sync is forced.
            if (license.LastChange > before) syncedAt = DateTime.MinValue; // a day change beat this answer
            // A new theme changes the next report, so it gets one right away
            // instead of waiting out the payment check's interval.
            if (news.ThemeSeq > 0
                && Theme.ApplyAdmin(Paths.AdminThemeFile, Paths.AdminThemeSeenFile, news.ThemeSeq, news.ThemeId))
                syncedAt = DateTime.MinValue;
            license.Save();
            // The tick shows the new state at once. It also starts the forced sync right away,
            // because `syncing` was already cleared before this ran.
            LicenseTick();
            if (renamed) {
                if (pay != null && !pay.IsDisposed) pay.CodeChanged();
                if (noticePanel.Visible) noticePanel.Hint("Mã máy này trùng với máy khác nên đã đổi mã mới.\nSố ngày đang có giữ nguyên.");
            }
            return added;
        }

        // Windows the expiry hid; they come back on renewal.
        readonly List<IntPtr> hiddenByExpiry = new List<IntPtr>();

        // Expired tabs lose their notices and are put away; the main Zalo tab
        // takes over from an expired one in hand.
        void Expire() {
            // A split stays only when both sides are still allowed.
            if (splitLeft != null && (!Allowed(splitLeft) || !Allowed(splitRight))) splitLeft = splitRight = null;
            foreach (Account tab in accounts) {
                if (Allowed(tab)) continue;
                DropNotices(tab);
                tab.ClearUnread();
            }
            // While locked, tabs are neither switched nor stashed. Only their notices are cleared,
            // and the payment window still opens.
            if (!locked) {
                if (active != null && !Allowed(active)) {
                    // The active tab expired, so the main Zalo tab takes over if its window still
                    // exists. Otherwise the home page is shown.
                    Account fallback = accounts.Find(delegate(Account a) { return a.Kind == Kind.ZaloDefault; });
                    active = null;
                    if (fallback != null && Win.Usable(fallback.Window)) Select(fallback);
                    else ShowHome();
                } else if (partner != IntPtr.Zero && splitLeft == null) {
                    // The split was dropped above, so the active tab is selected again to leave
                    // split view.
                    Select(active);
                }
                foreach (Account tab in accounts) if (!Allowed(tab)) Stash(tab);
            }
            ShowPay("Đã hết hạn dùng. Chỉ còn Zalo chính và Messenger; gia hạn để mở lại các tab khác.");
        }

        void Renewed() {
            foreach (IntPtr w in hiddenByExpiry)
                if (Win.IsWindow(w)) Win.ShowWindow(w, 8); // SW_SHOWNA
            hiddenByExpiry.Clear();
        }

        void GuardExpired() {
            // Throttled to once every 300 ms. A call that comes sooner returns without scanning.
            if ((DateTime.Now - expiryGuardAt).TotalMilliseconds < 300) return;
            expiryGuardAt = DateTime.Now;
            var blocked = new Dictionary<int, Account>();
            foreach (Account a in accounts) {
                if (Allowed(a)) continue;
                if (a.Host != null && Win.IsWindowVisible(a.Host.Handle)) { Win.ShowWindow(a.Host.Handle, Win.SW_HIDE); a.Away = true; }
                // Maps each process of a blocked tab to that tab. If two tabs share a process id,
                // the later tab wins.
                foreach (int p in a.Pids) blocked[p] = a;
            }
            if (blocked.Count == 0) return;
            foreach (IntPtr w in Win.TopWindows(new List<int>(blocked.Keys))) {
                Account owner;
                if (!blocked.TryGetValue(Win.PidOf(w), out owner) || !Win.IsWindowVisible(w) || Win.OffScreen(w)) continue;
                // A tab's own main window that isn't embedded is parked and remembered as away,
                // not hidden.
                if (!owner.Embedded && w == owner.Window) { Win.Park(w); owner.Away = true; SaveAway(); continue; }
                // Popups that match the tab are moved past the right edge of the virtual screen,
                // keeping their size and stacking. Any other window is hidden and recorded so that
                // `Renewed` can show it again.
                if (Popups.Match(w, owner)) Win.SetWindowPos(w, IntPtr.Zero, SystemInformation.VirtualScreen.Right + ClickMost, Win.Bounds(w).Y, 0, 0, Win.SWP_NOSIZE | Win.SWP_NOZORDER | Win.SWP_NOACTIVATE);
                else { Win.ShowWindow(w, Win.SW_HIDE); if (!hiddenByExpiry.Contains(w)) hiddenByExpiry.Add(w); }
            }
        }

        void CenterOnUnit(Form f) {
            // On the welcome page or while docked, the dialog sits on the unit
            // rather than on the bar alone.
            Rectangle u = welcome || Win.Usable(docked) ? Unit() : Bounds;
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // Centred on the unit, then clamped into the work area. Example: a 400-wide dialog
            // over a unit at x=1700, 300 wide, in a 1920 area would start at 1650 and is pulled
            // back to 1520.
            f.Location = new Point(
                Math.Max(work.Left, Math.Min(u.X + (u.Width - f.Width) / 2, work.Right - f.Width)),
                Math.Max(work.Top, Math.Min(u.Y + (u.Height - f.Height) / 2, work.Bottom - f.Height)));
        }

        // One payment window at a time: a second open only raises the first.
        void ShowPay(string reason) {
            if (closing) return;
            if (pay != null && !pay.IsDisposed) { pay.Activate(); return; }
            pay = new PayWindow(this, scale, reason);
            // Closing the payment window sets `quietUntil` to SpareGigabytes seconds from now.
            pay.FormClosed += delegate { quietUntil = DateTime.Now.AddSeconds(SpareGigabytes); };
            CenterOnUnit(pay);
            pay.Show(this);
        }

        internal void TogglePay() {
            if (pay != null && !pay.IsDisposed) { pay.Close(); return; }
            // The reason depends on the mode: unlimited use, time still left, or expired.
            ShowPay(!license.PaidMode ? "App đang được dùng không giới hạn, chưa cần gia hạn."
                : license.Active ? "Còn hạn dùng. Chuyển khoản để cộng thêm 30 ngày."
                : "Đã hết hạn dùng. Chỉ còn Zalo chính và Messenger; gia hạn để mở lại các tab khác.");
        }

        // Opens the admin chat in the Messenger tab, which can always be
        // opened. A running one is closed and restarted on the chat page;
        // if it will not close, the page opens outside instead.
        internal void ContactAdmin() {
            Account tab = accounts.Find(delegate(Account a) { return a.IsDefaultMessenger; });
            // Opens the admin page outside the app when the sidebar is locked, there is no default
            // Messenger tab, or `Paths.Edge()` finds nothing.
            if (locked || tab == null || Paths.Edge() == null) { PopupCard.OpenAdminPage(); return; }
            if (tab.Restarting) return; // already restarting - starting again now would race the close
            if (tab.Pids.Count > 0 || tab.Host != null) {
                // busy keeps the watchdog off the window being taken down;
                // restarting keeps the window's own close from reading as
                // the user closing the tab
                tab.Restarting = true; busy = true;
                bool down;
                try {
                    // The tab is moved off the screen first, so the sidebar isn't left showing a
                    // window that is closing.
                    if (active == tab) { active = null; ShowWelcome(); }
                    down = CloseWeb(tab);
                } finally { tab.Restarting = false; busy = false; }
                if (!down) { PopupCard.OpenAdminPage(); return; }
            }
            // The next start opens the chat page, and `LaunchedAt` is reset before `Select` starts
            // the tab.
            tab.StartUrl = PopupCard.ChatUrl;
            tab.LaunchedAt = DateTime.MinValue;
            Select(tab);
        }

        // The guide on a fresh install. Polls quietly until the sidebar is in
        // front and free.
        void ShowGuideFirstTime() {
            // In test mode the guide only runs when the DRATETRA_GUIDE variable is set.
            if (Paths.Test && Environment.GetEnvironmentVariable("DRATETRA_GUIDE") == null) return;
            try {
                // The marker file carries the "show the guide" state across runs. It is created on
                // a fresh install and deleted once the guide has been shown.
                if (License.FreshInstall) File.WriteAllText(Paths.GuideFile, "");
                if (!File.Exists(Paths.GuideFile)) return;
            } catch (IOException) { return; } catch (UnauthorizedAccessException) { return; }
            var wait = new Timer(); wait.Interval = 1000;
            wait.Tick += delegate {
                if (closing) { wait.Stop(); wait.Dispose(); return; }
                // Waits, without stopping, until the sidebar is unlocked, not busy, in its normal
                // state and in front.
                if (locked || busy || WindowState != FormWindowState.Normal || !InFront()) return;
                wait.Stop(); wait.Dispose();
                // An already open About window is left alone and not toggled closed.
                if (about == null || about.IsDisposed) ToggleAbout();
                // If the delete fails, the marker stays and the guide shows again on the next
                // start.
                try { File.Delete(Paths.GuideFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            };
            wait.Start();
        }

        // Toggle, like the other buttons.
        void ToggleAbout() {
            if (about != null && !about.IsDisposed) { about.Close(); return; }
            Rectangle u = welcome || Win.Usable(docked) ? Unit() : Bounds;
            // The guide covers the unit from the bar's right edge to the notice panel's left edge,
            // or to the unit's right edge when the panel is hidden.
            Rectangle area = Rectangle.FromLTRB(Left + BarWidth, u.Top,
                u.Right - (noticePanel.Visible ? NoticeWidth : 0), u.Bottom);
            about = new AboutWindow(scale, u, area, GuideSpots(u), CurrentLogo);
            about.Show(this);
        }

        // Where each part of the sidebar stands right now, and what each
        // spot says.
        List<GuideSpot> GuideSpots(Rectangle unit) {
            var spots = new List<GuideSpot>();
            spots.Add(new GuideSpot(RectangleToScreen(new Rectangle((BarWidth - S(48)) / 2, Header + S(4), S(48), S(48))), false,
                Color.FromArgb(255, 143, 177), "Chế độ đi vắng", "Tạm khóa DrateTra khi AFK\nPassword tự setup"));
            // The tabs spot is at least S(40) tall and at most the tabs area, so it also shows
            // with no tabs.
            int tabsH = Math.Max(S(40), Math.Min(TabsArea.Height, accounts.Count * TabHeight));
            spots.Add(new GuideSpot(RectangleToScreen(new Rectangle(S(5), TabsArea.Top, BarWidth - S(10), tabsH)), false,
                Color.FromArgb(95, 211, 155), "Tài khoản", "Bấm để chuyển. Chuột phải:\nđổi tên, ảnh, phím tắt"));
            spots.Add(new GuideSpot(RectangleToScreen(new Rectangle((BarWidth - S(34)) / 2, PlusArea.Top + S(4), S(34), S(34))), false,
                Color.FromArgb(110, 193, 255), "Thêm mới", "Thêm Zalo hoặc trang web"));
            spots.Add(new GuideSpot(RectangleToScreen(FolderArea), false,
                Color.FromArgb(255, 216, 77), "Thư mục Data", "Bạn muốn gửi nhanh cái gì thì cứ paste vô đây nha!"));

            // The rest is the notice panel, only while it's on screen.
            if (!noticePanel.Visible) return spots;
            Rectangle p = noticePanel.Bounds;
            var noticeList = new GuideSpot(
                new Rectangle(p.X + S(4), p.Y + S(4), p.Width - S(8), Math.Max(S(60), p.Height - S(70))), true,
                Color.FromArgb(181, 156, 255), "Thông báo mới",
                "Thông báo Zalo, Messenger, Lark và Cluega" + (noticeCollapsed ? "\nBấm dải này để mở ra" : ""));
            noticeList.AimY = unit.Top + unit.Height * 54 / 100;
            noticeList.Wide = true;
            var gear = new GuideSpot(noticePanel.RectangleToScreen(noticePanel.GearArea), true,
                Color.FromArgb(79, 209, 197), "Cài đặt", "Chia đôi Zalo, tiện ích,\nthông báo");
            var clock = new GuideSpot(noticePanel.RectangleToScreen(noticePanel.ClockArea), true,
                Color.FromArgb(255, 179, 92), "Còn lại", "Rê chuột xem còn bao lâu\nBấm để gia hạn");
            // Gear and clock count as one row when their tops are less than S(12) apart. On one
            // row, the gear's label takes the higher slot. Stacked, the gear's label goes
            // underneath and the clock takes the higher slot.
            bool sameRow = Math.Abs(gear.Area.Y - clock.Area.Y) < S(12);
            gear.Under = !sameRow;
            (sameRow ? gear : clock).AimY = unit.Bottom - S(150);
            (sameRow ? clock : gear).AimY = unit.Bottom - S(76);

            spots.Add(noticeList);
            spots.Add(gear);
            spots.Add(clock);
            return spots;
        }
        void CheckAdminKey() {
            // The high bit of `GetAsyncKeyState` means F12 is down right now.
            bool down = (Win.GetAsyncKeyState(Win.VK_F12) & 0x8000) != 0;
            // Acts on the press edge only: holding F12 opens the panel once. A press with a
            // modifier or with another app in front is ignored.
            if (down && !adminKeyDown && !busy && !closing && ModifierKeys == Keys.None && InFront()) {
                // Deferred, so the modal prompt doesn't run inside the timer tick that polls the
                // key.
                BeginInvoke(new MethodInvoker(OpenAdmin));
            }
            adminKeyDown = down;
        }

        // Which app the person is in: this sidebar, its docked windows, the
        // active tab's processes, or something else.
        bool InFront() {
            IntPtr w = Win.GetForegroundWindow();
            if (w == IntPtr.Zero) return false;
            int pid = Win.PidOf(w);
            // Counts as in front when the foreground window belongs to this process, is one of the
            // docked windows, or belongs to a process of the active tab.
            return pid == OwnPid || w == docked || w == partner
                || (active != null && active.Pids.Contains(pid));
        }

        void OpenAdmin() {
            if (busy || closing) return;
            // `busy` stays set through the password prompt and the dialog, which keeps the
            // watchdogs and other hotkeys off. `finally` clears it on every way out.
            busy = true;
            try {
                string typed = Dialogs.AdminPassword(this, scale);
                // A null reply means the prompt was cancelled.
                if (typed == null) return;
                if (!Password.IsMaster(typed)) {
                    MessageBox.Show(this, "Sai mật khẩu admin.", AppName);
                    return;
                }
                using (var admin = new AdminDialog(this, scale)) admin.ShowDialog(this);
            } finally { busy = false; }
        }

        internal string AdminStatus {
            get {
                return "Chế độ tính phí: " + (license.PaidMode ? "BẬT" : "TẮT")
                    + "\nThời gian còn lại: " + license.Countdown
                    + "\nMật khẩu khóa của người dùng: " + (hasPassword ? "đang đặt" : "chưa đặt")
                    + "\nMã máy (nội dung chuyển khoản): " + license.Code;
            }
        }
        internal bool AdminPaidMode { get { return license.PaidMode; } }
        internal bool HasUserPassword { get { return hasPassword; } }

        internal void AdminClearPassword() {
            Password.Clear();
            hasPassword = false;
            if (locked) Unlock();
            Say(null, false);
        }
        internal void AdminSetPaidMode(bool on) {
            license.PaidMode = on;
            license.Save();
            // Each admin change is saved, then shown by an immediate tick instead of waiting up to
            // a second.
            LicenseTick();
        }
        internal void AdminShift(int days) {
            license.Shift(days);
            license.Save();
            LicenseTick();
        }
        internal void AdminLockSoon() {
            license.LockSoon();
            license.Save();
            LicenseTick();
        }

        void RegisterHotkeys() {
            UnregisterHotkeys();
            foreach (KeyValuePair<string, Keys> h in hotkeys) {
                // Slots whose tab is gone are skipped. The back slot is also skipped here and
                // handled below.
                if (AccountOf(h.Key) == null) continue;
                // Ids are 1-based positions in `registered`, which only grows on success. So
                // `WndProc` maps id n to `registered[n − 1]`, and a key already taken elsewhere
                // uses up no id.
                if (Win.RegisterHotKey(Handle, registered.Count + 1, Hotkeys.Modifiers(h.Value), (uint)h.Value & 0xFFFFu))
                    registered.Add(h.Key);
            }
            Keys back;
            if (hotkeys.TryGetValue(BackSlot, out back))
                backRegistered = Win.RegisterHotKey(Handle, BackId, Hotkeys.Modifiers(back), (uint)back & 0xFFFFu);
        }

        void UnregisterHotkeys() {
            // Frees ids 1..Count, which matches how `RegisterHotkeys` numbered them.
            for (int i = 1; i <= registered.Count; i++) Win.UnregisterHotKey(Handle, i);
            registered.Clear();
            if (backRegistered) Win.UnregisterHotKey(Handle, BackId);
            backRegistered = false;
        }

        protected override void WndProc(ref Message m) {
            // Hotkeys are consumed here and never reach the base handler.
            if (m.Msg == Win.WM_HOTKEY) {
                int id = m.WParam.ToInt32();
                if (id == BackId) GoBack();
                else if (id >= 1 && id <= registered.Count) OnHotkey(AccountOf(registered[id - 1]));
                return;
            }
            if (PreviewMessage(ref m)) return;

            if (m.Msg == Win.WM_MOUSEACTIVATE) {
                var client = PointToClient(Cursor.Position);
                int zone = HitTest(client);
                // When a click lands on zones −1 or 1 or on a resize edge, `LeaveFocus` may answer
                // the activation itself and end handling here.
                if (zone == -1 || zone == 1 || EdgesAt(client) != Edges.None) {
                    if (LeaveFocus(ref m)) return;
                }
            }

            // The low four bits of the system command are masked off. A close request goes to
            // `AskClose` instead of closing straight away.
            if (m.Msg == Win.WM_SYSCOMMAND && (m.WParam.ToInt64() & 0xFFF0) == Win.SC_CLOSE) {
                AskClose();
                return;
            }
            // Explorer announces itself again after a restart.
            if (ButtonCreated != 0 && m.Msg == ButtonCreated) {
                // −1 forces the taskbar count to be drawn again on the new taskbar.
                shownCount = -1;
                ShowTaskbarCount();
            }
            bool minimize = m.Msg == Win.WM_SYSCOMMAND && (m.WParam.ToInt64() & 0xFFF0) == 0xF020; // SC_MINIMIZE
            if (minimize) OwnPreview(false);
            base.WndProc(ref m);
            // Checked after the base handler, because only then has the minimize actually happened
            // (it may also have been refused).
            if (minimize && !closing && WindowState == FormWindowState.Minimized) MinimizeUnit();
        }

        void OnHotkey(Account a) {
            if (a == null || closing || busy) return;
            if (locked) { RefuseWhileLocked("Đang khóa. Nhập mật khẩu để mở các tab."); return; }
            Select(a); // the normal path: shown, started and in front
            // With nothing docked, the sidebar itself is brought to the front.
            if (docked == IntPtr.Zero) { Activate(); Win.SetForegroundWindow(Handle); }
        }

        // The back key: to the tab that was active before the current one.
        void RememberTab(Account next) {
            // Selecting the tab already active leaves `lastTab` as it is, so a second back press
            // still returns.
            if (active != null && active != next) lastTab = active;
        }

        void GoBack() {
            Account prev = lastTab;
            // Nothing happens if the earlier tab was removed or is already active.
            if (prev == null || prev == active || !accounts.Contains(prev)) return;
            OnHotkey(prev);
        }

        // Register, then release: a key another window already holds fails.
        bool CanRegister(Keys k) {
            // Uses id 900 only for this test. Callers unregister the app's own keys first, so a
            // key this app holds doesn't read as taken.
            if (!Win.RegisterHotKey(Handle, 900, Hotkeys.Modifiers(k), (uint)k & 0xFFFFu)) return false;
            Win.UnregisterHotKey(Handle, 900);
            return true;
        }

        void AssignHotkey(Account a) { AssignHotkey(a.Key, "chuyển tới \"" + a.Name + "\" (ví dụ Alt+1)"); }
        void AssignBackHotkey() { AssignHotkey(BackSlot, "về tab liền trước, bấm lần nữa để quay lại (ví dụ Alt+Q)"); }

        void AssignHotkey(string slot, string what) {
            // All hotkeys are released while the dialog is open, so the keys being tried can be
            // tested and none fires. `finally` puts them back even on cancel or error.
            busy = true;
            UnregisterHotkeys();
            try {
                Keys old;
                if (!hotkeys.TryGetValue(slot, out old)) old = Keys.None;
                Keys? picked = Dialogs.AssignHotkey(this, scale, what, old,
                    delegate(Keys k) {
                        foreach (KeyValuePair<string, Keys> h in hotkeys) {
                            // Reports the name of another slot that already holds `k`. A slot
                            // whose tab is gone has no name and doesn't block.
                            string taken = h.Key == slot || h.Value != k ? null : SlotName(h.Key);
                            if (taken != null) return taken;
                        }
                        return null;
                    }, CanRegister);
                // Null means cancelled, and nothing changes. `Keys.None` clears the slot.
                if (picked == null) return;
                hotkeys.Remove(slot);
                if (picked != Keys.None) {
                    // A picked key is taken away from every other slot, so each key is bound to
                    // one slot only.
                    foreach (string k in new List<string>(hotkeys.Keys))
                        if (hotkeys[k] == picked.Value) hotkeys.Remove(k);
                    hotkeys[slot] = picked.Value;
                }
                Hotkeys.Save(hotkeys);
            } finally { RegisterHotkeys(); busy = false; }
        }

        // The name for a hotkey slot, whatever kind of key it is bound to.
        string SlotName(string slot) {
            if (slot == BackSlot) return BackName;
            Account a = AccountOf(slot);
            return a != null ? a.Name : null;
        }

        void ForgetHotkey(Account a) {
            if (!hotkeys.Remove(a.Key)) return;
            Hotkeys.Save(hotkeys);
            RegisterHotkeys();
        }

        // One entry per hotkey slot: the back key, then every tab.
        ToolStripMenuItem HotkeysItem() {
            var item = new ToolStripMenuItem("Phím tắt");
            item.DropDownItems.Add(HotkeyEntry("Về tab liền trước…", BackSlot, delegate { AssignBackHotkey(); }));
            // Tabs of kind ZaloOtherUser get no hotkey entry.
            var accs = accounts.FindAll(delegate(Account x) { return x.Kind != Kind.ZaloOtherUser; });
            if (accs.Count > 0) item.DropDownItems.Add(new ToolStripSeparator());
            foreach (Account a in accs)
                item.DropDownItems.Add(HotkeyEntry(a.Name + "…", a.Key, delegate { AssignHotkey(a); }));
            return item;
        }

        ToolStripMenuItem HotkeyEntry(string text, string slot, EventHandler click) {
            var entry = new ToolStripMenuItem(text, null, click);
            Keys k;
            // Shows the bound key next to the entry, or nothing when the slot is unbound.
            if (hotkeys.TryGetValue(slot, out k)) entry.ShortcutKeyDisplayString = Hotkeys.Text(k);
            return entry;
        }

        // A timer instead of a sleep, so a click on the bar never blocks.
        void BeginHold() {
            if (locked || busy || closing) return;
            // Needs at least two tabs, a press at or beyond HitTab, and `dragReady`.
            if (accounts.Count < 2 || pressed < HitTab || !dragReady) return;
            // The timer is created and hooked to `LiftTick` only once, so later holds don't add
            // handlers.
            if (liftTimer == null) { liftTimer = new Timer(); liftTimer.Tick += LiftTick; }
            liftTimer.Interval = LiftAfterMs;
            liftTimer.Start();
        }

        void StopHold() {
            // Once a tab has been lifted, the timer keeps running.
            if (lifted == null && liftTimer != null) liftTimer.Stop();
        }
    }
}
