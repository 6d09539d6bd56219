/*
 * Draws the panel to the right of the sidebar and turns mouse input on the sidebar into actions.
 * HitTest maps a point to a code: 0–2 for the header buttons, 3 home, 4 plus, 5 folder, 7 about,
 * and HitTab + i for tab i. OnMouseDown records the pressed code and OnMouseUp acts only if the
 * release lands on the same code. Moves, resizes, hold and lift modes take over along the way.
 * Menu commands change the shared accounts list, save it with Store.Save, adjust scroll and call
 * Select, and most set busy while a dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DrateTra
{
    internal partial class Sidebar : Form
    {
        /// <summary>
        /// Fills everything right of the bar with the theme's paper color. It then draws the legal
        /// text, the logo, the title and the subtitle into rectangles from MeasurePanel, and last
        /// an optional status line; the title and subtitle switch on locked.
        /// </summary>
        private void DrawWelcome(Graphics g)
        {
            Rectangle area = new Rectangle(BarWidth, 0, Width - BarWidth, Height);
            Theme t = Theme.Current;

            using (Brush paper = new SolidBrush(t.Paper))
                g.FillRectangle(paper, area);

            PanelLayout layout = MeasurePanel();

            using (Font big = new Font("Segoe UI", 14, FontStyle.Bold))
            using (Font body = new Font("Segoe UI", 10.5f))
            using (Font small = new Font("Segoe UI", 8.5f))
            using (Font legal = LegalFont())
            {
                // Passing t.Paper as the background makes TextRenderer blend against the same
                // color that was just filled.
                TextRenderer.DrawText(g, Copyright, legal, layout.Legal, t.Faint, t.Paper,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // A zero-width picture rectangle means the layout left no room for the logo, so
                // both the block and the logo are skipped.
                if (layout.Picture.Width > 0)
                {
                    // On non-flat themes a Selected-colored block, S(8) larger on every side, is
                    // drawn behind the logo.
                    if (!t.Flat)
                        Theme.Block(g, Rectangle.Inflate(layout.Picture, S(8), S(8)), t.Selected, 0, scale, false);
                    // The last argument is 6/25 of the picture width with integer division, e.g. a
                    // 100-pixel picture gives 24.
                    Images.DrawShaped(g, CurrentLogo, layout.Picture, layout.Picture.Width * 6 / 25);
                }
                TextRenderer.DrawText(g, locked ? "DrateTra đang khóa" : "Chào mừng bạn đã đến với\nBean All-In-One Messenger",
                    big, layout.Title, t.Ink, t.Paper,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                TextRenderer.DrawText(g, locked ? "Nhập mật khẩu để mở khóa" : "Bấm vào thanh bên trái để đăng nhập",
                    body, layout.Sub, t.Sub, t.Paper,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

                // An explicit notice wins. Otherwise, while unlocked with an active tab, a line is
                // derived: the tab was closed by the user, or it has no usable window yet and was
                // launched under 25 seconds ago.
                string line = notice;
                // A bad notice uses a color with red channel 200 and green and blue 30;
                // every other line uses the theme accent.
                Color lineColor = noticeBad ? Color.FromArgb(200, 30, 30) : t.Accent;
                if (line == null && active != null && !locked)
                {
                    if (active.ClosedByUser) line = active.Name + " đã đóng. Bấm vào tab để mở lại.";
                    else if (!Win.Usable(active.Window) && (DateTime.Now - active.LaunchedAt).TotalSeconds < 25)
                        line = "Đang mở " + active.Name + "…";
                }
                // Returning here still disposes the four fonts through the using blocks.
                if (line == null) return;
                // With an active tab and no lock, the line keeps Note's X, width and height but
                // moves up to the Action row's Y.
                Rectangle where = active != null && !locked
                    ? new Rectangle(layout.Note.X, layout.Action.Y, layout.Note.Width, layout.Note.Height)
                    : layout.Note;
                TextRenderer.DrawText(g, line, small, where, lineColor, t.Paper,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
        }

        /// <summary>
        /// Scales a design size by scale and rounds to the nearest pixel, e.g. S(92) at scale 1.25
        /// gives 115.
        /// </summary>
        int S(int v)
        {
            return (int)Math.Round(v * scale);
        }

        /// <summary>
        /// New Year is checked first, so it wins when both seasonal flags are set; a seasonal flag
        /// whose bitmap is null falls back to the plain logo.
        /// </summary>
        Bitmap CurrentLogo
        {
            get
            {
                if (Theme.Current.NewYear && logoNamMoi != null) return logoNamMoi;
                return Theme.Current.Noel && logoNoel != null ? logoNoel : logo;
            }
        }

        int BarWidth
        {
            get { return S(92); }
        }

        int Header
        {
            get { return S(28); }
        }

        int LogoHeight
        {
            get { return S(64); }
        }

        int FullRow
        {
            get { return S(68); }
        }

        int NamedRow
        {
            get { return S(50); }
        }

        /// <summary>
        /// Uses full rows while every tab fits in the height left after the header, logo and plus
        /// areas; otherwise the space is shared equally, but never below S(34). At scale 1 with
        /// Height 700, space is 532: 7 tabs fit at 68, 10 tabs get 53, and 20 tabs get 34.
        /// </summary>
        int TabHeight
        {
            get
            {
                int space = Height - Header - LogoHeight - PlusHeight;
                if (accounts.Count * FullRow <= space) return FullRow;
                return Math.Max(S(34), space / accounts.Count);
            }
        }

        int PlusHeight
        {
            get { return S(76); }
        }

        int PanelWidth
        {
            get { return S(420); }
        }

        int PanelHeight
        {
            get { return S(644); }
        }

        /// <summary>
        /// Room for the header, the logo, four full rows and the plus area; at scale 1 that is 28 +
        /// 64 + 272 + 76 = 440.
        /// </summary>
        int MinBarHeight
        {
            get { return Header + LogoHeight + 4 * FullRow + PlusHeight; }
        }

        /// <summary>
        /// The order of checks matters: the header strip first, then the fixed areas, then tabs,
        /// with -1 for anything else including points outside the bar.
        /// </summary>
        private int HitTest(Point p)
        {
            if (p.X < 0 || p.X >= BarWidth || p.Y < 0 || p.Y >= Height) return -1;

            // The header splits into three equal columns. Math.Min folds leftover pixels into
            // button 2, e.g. with BarWidth 92 each column is 30 and x = 91 would give 3.
            if (p.Y < Header)
                return Math.Min(2, p.X / (BarWidth / 3));

            if (HomeArea.Contains(p)) return 3;

            if (PlusArea.Contains(p)) return 4;
            if (FolderArea.Contains(p)) return 5;
            if (AboutArea.Contains(p)) return 7;

            // Tabs are tested only inside TabsArea, so any part of a tab rectangle outside it
            // never counts as a hit.
            if (TabsArea.Contains(p))
            {
                for (int i = 0; i < accounts.Count; i++)
                {
                    if (TabRect(i).Contains(p)) return HitTab + i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Edges within S(4) of the border start a resize; there are none while maximized or when
        /// CanResize is false. The right edge counts only while welcome is set.
        /// </summary>
        private Edges EdgesAt(Point p)
        {
            Edges edges = Edges.None;
            if (maximized || !CanResize) return edges;

            int inset = S(4);
            if (p.X < inset) edges |= Edges.Left;
            if (welcome && p.X >= Width - inset) edges |= Edges.Right;
            if (p.Y < inset) edges |= Edges.Top;
            if (p.Y >= Height - inset) edges |= Edges.Bottom;
            return edges;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While Dragging is set, hover and cursor updates are skipped entirely.
            if (Dragging) return;

            // In lift mode the pointer's Y drives MoveLift and nothing else happens.
            if (lifted != null)
            {
                MoveLift(e.Y);
                return;
            }

            // A left press on a drag-ready target becomes a window move once the pointer travels
            // more than S(6) on either axis. pressed is cleared so the later mouse up is not taken
            // as a click, and the hold, tooltip and hover are cancelled first.
            if (dragReady && (e.Button & MouseButtons.Left) != 0
                && (Math.Abs(e.X - pressedAt.X) > S(6) || Math.Abs(e.Y - pressedAt.Y) > S(6)))
            {
                dragReady = false;
                StopHold();
                pressed = hover = -1;
                tips.SetToolTip(this, null);
                Cursor = Cursors.Default;
                Invalidate();
                BeginMove();
                return;
            }

            // Resize edges take priority over targets. The tooltip and repaint below run only when
            // the hovered code changes, not on every move.
            Edges edges = EdgesAt(e.Location);
            int target = edges == Edges.None ? HitTest(e.Location) : -1;
            Cursor = edges != Edges.None ? CursorFor(edges) : target == -1 ? Cursors.Default : Cursors.Hand;

            if (target == hover) return;
            hover = target;

            // Only about, folder and tab codes get a tooltip; passing null clears any earlier one.
            tips.SetToolTip(this, target == 7 ? "Hướng dẫn sử dụng" : target == 5 ? "Mở thư mục Data (bảng giá cá nhân)" : target >= HitTab ? TabTip(accounts[target - HitTab]) : null);
            Invalidate();
        }

        /// <summary>
        /// Tabs shorter than NamedRow get the name plus any shortcut in brackets. Taller tabs get
        /// the shortcut alone, and no tooltip when none is assigned. At scale 1, a 53-pixel tab
        /// shows only the shortcut.
        /// </summary>
        string TabTip(Account a)
        {
            Keys key;
            string shortcut = hotkeys.TryGetValue(a.Key, out key) ? Hotkeys.Text(key) : null;

            if (TabHeight < NamedRow) return shortcut == null ? a.Name : a.Name + " (" + shortcut + ")";
            return shortcut;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // During lift mode, leaving the form keeps the cursor and hover state as they are.
            if (lifted != null) return;

            Cursor = Cursors.Default;
            if (hover != -1)
            {
                hover = -1;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Any button press during lift mode ends it with EndLift(false); the release path
            // instead passes whether it was the left button.
            if (lifted != null)
            {
                EndLift(false);
                pressed = -1;
                return;
            }

            pressed = -1;
            dragReady = false;

            Edges edges = EdgesAt(e.Location);
            // A left press on a resize edge starts the resize and leaves pressed at -1, so its
            // release never clicks.
            if (e.Button == MouseButtons.Left && edges != Edges.None)
            {
                BeginResize(edges);
                return;
            }

            pressed = HitTest(e.Location);
            pressedAt = e.Location;
            // Drag-to-move arms only for codes 3 and up, not the header buttons. A press on a tab
            // also starts the hold timer, and a press on empty bar space starts a move at once.
            dragReady = e.Button == MouseButtons.Left && pressed >= 3;

            if (e.Button == MouseButtons.Left && pressed >= HitTab) BeginHold();
            if (e.Button == MouseButtons.Left && pressed == -1) BeginMove();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (lifted != null)
            {
                pressed = -1;
                EndLift(e.Button == MouseButtons.Left);
                return;
            }

            StopHold();
            int released = HitTest(e.Location);
            // A click needs the release on the same code as the press; moving from one tab to
            // another cancels it.
            bool clicked = released == pressed;
            pressed = -1;
            dragReady = false;
            if (!clicked) return;

            if (e.Button == MouseButtons.Right)
            {
                // An empty-area right click also counts, since -1 matches -1, and it opens the
                // general menu with no tab items. No menu appears while locked.
                if (e.X < BarWidth && !locked) ShowMenu(released >= HitTab ? accounts[released - HitTab] : null, e.Location);
                return;
            }

            if (e.Button != MouseButtons.Left || released == -1) return;

            // The header buttons and about are handled before the lock check, so they work while
            // locked.
            if (released >= 0 && released <= 2)
            {
                WindowButton(released);
                return;
            }

            if (released == 7)
            {
                ToggleAbout();
                return;
            }

            // While locked, only home does anything useful: it clears the notice and focuses the
            // unlock box. Every other target shows a refusal instead.
            if (locked)
            {
                if (released != 3) RefuseWhileLocked("Đang khóa. Nhập mật khẩu để mở các tab.");
                else
                {
                    Say(null, false);
                    unlockBox.Focus();
                }
                return;
            }

            if (released == 3)
            {
                // Home locks the app when a password exists; otherwise it clears the notice and
                // shows home.
                if (hasPassword) Lock(); else { notice = null; ShowHome(); }
                return;
            }

            if (released == 4)
            {
                ShowAddMenu(e.Location);
                return;
            }

            if (released == 5)
            {
                OpenDataFolder();
                return;
            }

            Select(accounts[released - HitTab]);
        }

        /// <summary>
        /// Maps 0 to minimize, 1 to toggle maximize and 2 to close; other values do nothing.
        /// OwnPreview(false) runs before the state changes to minimized.
        /// </summary>
        internal void WindowButton(int which)
        {
            if (which == 0)
            {
                OwnPreview(false);
                WindowState = FormWindowState.Minimized;
                MinimizeUnit();
                return;
            }

            if (which == 1)
            {
                ToggleMaximize();
                return;
            }

            if (which == 2) AskClose();
        }

        /// <summary>
        /// IO and access errors are swallowed, so startup continues even if the folder cannot be
        /// made.
        /// </summary>
        static void CreateDataFolder()
        {
            try
            {
                Directory.CreateDirectory(Paths.DataFolder);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// The folder is created before Explorer opens it, and the path is quoted so spaces
        /// survive. Any failure is shown with its message.
        /// </summary>
        private void OpenDataFolder()
        {
            try
            {
                Directory.CreateDirectory(Paths.DataFolder);
                Process.Start("explorer.exe", "\"" + Paths.DataFolder + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Không mở được thư mục:\n" + ex.Message, AppName);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves half a tab height in the wheel's direction, whatever the
            // delta size, clamped to 0..MaxScroll. With 68-pixel tabs, wheeling up lowers scroll
            // by 34.
            scroll = Math.Max(0, Math.Min(MaxScroll, scroll - Math.Sign(e.Delta) * TabHeight / 2));
            Invalidate();
        }

        /// <summary>
        /// A new strip is built on each call. Tab items come first when a is set, then the shared
        /// items, then the delete and reset items for tabs other than ZaloOtherUser.
        /// </summary>
        private void ShowMenu(Account a, Point at)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            if (a != null)
            {
                menu.Items.Add("Đổi tên…", null, (s, x) => Rename(a));
                menu.Items.Add("Đổi avatar…", null, (s, x) => ChangeAvatar(a));
                ToolStripItem reset = menu.Items.Add("Reset avatar mặc định", null, (s, x) => ResetAvatar(a));
                reset.Enabled = a.CustomAvatar != null;

                ToolStripMenuItem assign = new ToolStripMenuItem("Gán phím tắt…", null, (s, x) => AssignHotkey(a));
                Keys key;
                if (hotkeys.TryGetValue(a.Key, out key)) assign.ShortcutKeyDisplayString = Hotkeys.Text(key);
                // ZaloOtherUser tabs still show an existing shortcut's text, but the item is
                // disabled.
                assign.Enabled = a.Kind != Kind.ZaloOtherUser;
                menu.Items.Add(assign);
                menu.Items.Add(new ToolStripSeparator());
            }

            menu.Items.Add("Sắp xếp…", null, (s, x) => Reorder());
            menu.Items.Add(ThemeItem());
            menu.Items.Add(HotkeysItem());

            if (a != null && a.Kind != Kind.ZaloOtherUser)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Xóa vĩnh viễn cửa sổ này…", null, (s, x) => Delete(a));
                menu.Items.Add("Reset cửa sổ (nếu app đơ)…", null, (s, x) => ResetWindow(a));
            }

            // Freed once closed, after the clicked item's handler has run.
            menu.Closed += (s, x) => BeginInvoke(new MethodInvoker(menu.Dispose));
            menu.Show(this, at);
        }

        ToolStripMenuItem ThemeItem()
        {
            ToolStripMenuItem item = new ToolStripMenuItem("Theme");
            foreach (Theme t in Theme.All)
            {
                ToolStripMenuItem one = new ToolStripMenuItem(t.Name, null, (s, x) => ChangeTheme(t));
                // The check mark compares by reference, so it relies on Theme.Current being one of
                // the Theme.All instances.
                one.Checked = ReferenceEquals(t, Theme.Current);
                item.DropDownItems.Add(one);
            }

            return item;
        }

        private void ChangeTheme(Theme theme)
        {
            // Picking the theme already in use changes nothing visible. It only saves the theme
            // and clears the admin files, and only when an admin theme file exists.
            if (ReferenceEquals(theme, Theme.Current))
            {
                if (File.Exists(Paths.AdminThemeFile))
                {
                    Theme.Save(Paths.ThemeFile, Updates.Current.ToString());
                    Theme.ClearAdmin(Paths.AdminThemeFile, Paths.AdminThemeSeenFile);
                }

                return;
            }

            Theme.Use(theme);
            Theme.Save(Paths.ThemeFile, Updates.Current.ToString());
            Theme.ClearAdmin(Paths.AdminThemeFile, Paths.AdminThemeSeenFile);
            // The form and notice panel backgrounds are set directly. The panel is restyled, both
            // are repainted, and snow and fireworks are reapplied for the new theme.
            BackColor = noticePanel.BackColor = theme.Back;
            StylePanel();
            noticePanel.Invalidate();
            Invalidate();
            ApplySnow();
            ApplyFireworks();
        }

        private void ShowAddMenu(Point at)
        {
            AddMenu().Show(this, at);
        }

        /// <summary>
        /// Zalo, web page and .exe entries are always offered. Messenger, Lark and Cluega appear
        /// only when no such tab exists and the store marks them removed. Main Zalo appears outside
        /// test mode whenever no zalo1 tab exists.
        /// </summary>
        private ContextMenuStrip AddMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Thêm cửa sổ Zalo", null, (s, x) => AddZalo());
            if (!accounts.Exists(x => x.IsDefaultMessenger) && Store.IsRemoved("mess"))
                menu.Items.Add("Thêm cửa sổ Messenger", null, (s, x) => RestoreMessenger());
            if (!HasTab("larkpc") && Store.IsRemoved("larkpc"))
                menu.Items.Add("Thêm cửa sổ Lark", null, (s, x) => RestoreLark());
            if (!accounts.Exists(Store.IsCluega) && Store.IsRemoved("cluegapc"))
                menu.Items.Add("Thêm cửa sổ Cluega PC", null, (s, x) => RestoreCluega());
            if (!Paths.Test && !HasTab("zalo1"))
                menu.Items.Add("Thêm lại Zalo chính (tài khoản đang có trên máy)", null, (s, x) => RestoreMainZalo());
            menu.Items.Add("Thêm trang web nhắn tin…", null, (s, x) => AddApp());
            menu.Items.Add("Thêm ứng dụng trên máy (.exe)…", null, (s, x) => AddProgramFromPicker());
            menu.Closed += (s, x) => BeginInvoke(new MethodInvoker(menu.Dispose));
            return menu;
        }

        private void Reorder()
        {
            busy = true;
            try
            {
                // The dialog gets a copy, so cancelling returns null and leaves accounts
                // untouched.
                List<Account> order = Dialogs.Reorder(this, scale, new List<Account>(accounts));
                if (order == null) return;

                // The result is reconciled with the live list: missing accounts go to the end and
                // unknown ones are dropped. The saved order then always holds exactly the current
                // accounts.
                foreach (Account a in accounts)
                    if (!order.Contains(a)) order.Add(a);
                order.RemoveAll(a => !accounts.Contains(a));

                accounts.Clear();
                accounts.AddRange(order);
                Store.Save(accounts);
                Invalidate();
            }
            finally
            {
                busy = false;
            }
        }

        private void Rename(Account a)
        {
            busy = true;
            try
            {
                string name = Dialogs.Rename(this, scale, a.Name);
                if (name == null) return;

                a.Name = name;
                // User-added web tabs take their initials from the new name's first letter,
                // uppercased; built-in tabs keep theirs.
                if (a.Kind == Kind.Web && !a.BuiltIn) a.Initials = name.Substring(0, 1).ToUpper();
                Store.Save(accounts);
                Invalidate();
            }
            finally
            {
                busy = false;
            }
        }

        private void ChangeAvatar(Account a)
        {
            busy = true;
            try
            {
                using (OpenFileDialog open = new OpenFileDialog())
                {
                    open.Title = "Chọn ảnh làm avatar cho " + a.Name;
                    open.Filter = "Ảnh|*.png;*.jpg;*.jpeg;*.jfif;*.bmp;*.gif;*.webp;*.heic|Tất cả|*.*";
                    if (open.ShowDialog(this) != DialogResult.OK) return;

                    Bitmap picked;
                    // The loaded image is disposed once Images.Square has produced its copy at
                    // size 96.
                    using (Bitmap raw = Images.Load(open.FileName)) picked = Images.Square(raw, 96);
                    // ZaloOtherUser avatars are kept only in memory; every other kind is written
                    // through Store.WriteAvatar.
                    if (a.Kind != Kind.ZaloOtherUser)
                        Store.WriteAvatar(a.Key, false, picked);
                    // The previous custom bitmap is disposed before it is replaced.
                    if (a.CustomAvatar != null)
                        a.CustomAvatar.Dispose();
                    a.CustomAvatar = picked;
                    Invalidate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Không dùng được ảnh này:\n" + ex.Message, AppName);
            }
            finally
            {
                busy = false;
            }
        }

        private void ResetAvatar(Account a)
        {
            if (a.CustomAvatar != null) a.CustomAvatar.Dispose();
            a.CustomAvatar = null;
            // Avatar files are removed under both the account key and its profile name.
            if (a.Kind != Kind.ZaloOtherUser)
                foreach (string key in new[] { a.Key, a.ProfileName })
                    if (File.Exists(Paths.Avatar(key, false))) File.Delete(Paths.Avatar(key, false));
            Invalidate();
        }

        private void AddZalo()
        {
            // The new window's number comes from Store.NextZaloNumber over the current tabs.
            AddWindow(Store.Zalo(Store.NextZaloNumber(accounts)));
        }

        private bool HasTab(string key)
        {
            return accounts.Find(x => x.Key == key) != null;
        }

        /// <summary>
        /// Gate can refuse the account. Otherwise it is appended and saved, scroll jumps to the
        /// bottom where the new tab sits, and the tab is selected.
        /// </summary>
        private void AddWindow(Account added)
        {
            if (!Gate(added)) return;
            accounts.Add(added);
            Store.Save(accounts);
            scroll = MaxScroll;
            Select(added);
        }

        /// <summary>
        /// Main Zalo goes back to the first position, so scroll resets to the top; its removed mark
        /// is cleared before saving.
        /// </summary>
        private void RestoreMainZalo()
        {
            Account zalo = Store.MainZalo();
            Store.MarkRemoved(zalo.Key, false);
            accounts.Insert(0, zalo);
            Store.Save(accounts);
            scroll = 0;
            Select(zalo);
        }

        private void RestoreMessenger()
        {
            Account messenger = Store.RestoredMessenger();
            if (!Gate(messenger)) return;
            Store.MarkRemoved(messenger.Key, false);
            accounts.Add(messenger);
            Store.Save(accounts);
            scroll = MaxScroll;
            Select(messenger);
        }

        private void RestoreLark()
        {
            Account lark = Store.LarkApp();
            if (!Gate(lark)) return;
            Store.MarkRemoved(lark.Key, false);
            accounts.Add(lark);
            Store.Save(accounts);
            scroll = MaxScroll;
            Select(lark);
        }

        private void RestoreCluega()
        {
            // Programs.Cluega is asked first. The file picker is shown only when it returns null,
            // and cancelling there stops the restore.
            string found = Programs.Cluega() ?? PickCluega();
            if (found == null) return;
            Account cluega = Store.CluegaApp(found);
            if (!Gate(cluega)) return;
            Store.MarkRemoved(cluega.Key, false);
            // A restored Cluega tab always starts unmuted.
            cluega.Muted = false;
            accounts.Add(cluega);
            Store.Save(accounts);
            scroll = MaxScroll;
            Select(cluega);
        }

        private string PickCluega()
        {
            busy = true;
            try
            {
                using (OpenFileDialog open = new OpenFileDialog())
                {
                    open.Title = "Chưa tìm thấy Cluega PC. Hãy chọn file cluega-im-desktop.exe";
                    // The filter allows only the exact executable name. Programs.RememberCluega
                    // still decides whether the chosen file is accepted; a rejected file gives a
                    // message and null.
                    open.Filter = "Cluega PC|cluega-im-desktop.exe";
                    if (open.ShowDialog(this) != DialogResult.OK) return null;
                    if (Programs.RememberCluega(open.FileName)) return open.FileName;
                    MessageBox.Show(this, "Hãy chọn đúng file cluega-im-desktop.exe.", AppName);
                    return null;
                }
            }
            finally
            {
                busy = false;
            }
        }

        private void AddApp()
        {
            // Adding web pages needs an active license; otherwise the payment prompt is shown.
            if (!license.Active)
            {
                ShowPay("Thêm trang web cần gia hạn. Hết hạn chỉ còn Zalo chính và Messenger.");
                return;
            }

            Account added = null;
            busy = true;
            try
            {
                string name, url, browserId;
                if (!Dialogs.AddApp(this, scale, out name, out url, out browserId)) return;

                // The key is "web" followed by the current time as 14 digits from year to second.
                added = Account.Web("web" + DateTime.Now.ToString("yyyyMMddHHmmss"), name, url, false);
                // BrowserId is set only for browsers other than msedge, so msedge tabs leave it at
                // its default.
                if (browserId != "msedge") added.BrowserId = browserId;
                Browsers.RememberChoice(browserId);
                accounts.Add(added);
                Store.Save(accounts);
            }
            finally
            {
                busy = false;
            }

            // These lines run only after the dialog was accepted, because the return inside try
            // skips them.
            scroll = MaxScroll;
            Select(added);
        }

        private void Delete(Account a)
        {
            busy = true;
            try
            {
                // PcApp tabs get an extra warning that the running program will be closed.
                if (!Dialogs.Confirm(this, scale,
                    "Xóa vĩnh viễn",
                    "Xóa vĩnh viễn cửa sổ \"" + a.Name + "\" khỏi DrateTra Messenger?\n\n" +
                    "Cửa sổ sẽ được đóng và mất khỏi thanh bên, kể cả khi mở lại app. " +
                    "Sau này muốn thêm lại, bạn phải thêm thủ công bằng nút + và có thể phải đăng nhập lại." +
                    (a.Kind == Kind.PcApp ? "\n\nỨng dụng đang chạy sẽ bị tắt, nhớ lưu việc đang làm." : ""),
                    "Xác nhận", "Hủy bỏ")) return;
                ForgetSplit(a);

                // The view leaves the tab before it is removed from the list.
                if (ReferenceEquals(active, a))
                {
                    active = null;
                    ShowWelcome();
                }

                accounts.Remove(a);
                ForgetHotkey(a);
                DropNotices(a);
                zaloSeen.Remove(a.Key);

                // Built-ins, Lark and main Zalo are marked removed so AddMenu can offer them
                // again; other tabs are simply dropped.
                bool removable = a.BuiltIn || a.Key == "larkpc" || a.Key == "zalo1";
                if (removable)
                    Store.MarkRemoved(a.Key, true);
                if (Store.IsCluega(a)) Store.MarkRemoved("cluegapc", true);

                // The list is saved before Closer.Close runs, and the window handle is cleared
                // afterwards.
                Store.Save(accounts);

                Closer.Close(new List<Account> { a });
                a.Window = IntPtr.Zero;
                Invalidate();
            }
            finally
            {
                busy = false;
            }
        }

        // Escape hatch for an app that froze without dying.
        private void ResetWindow(Account a)
        {
            // Nothing happens for ZaloOtherUser tabs, a reset already running, the app closing, or
            // an account no longer in the list.
            if (a.Kind == Kind.ZaloOtherUser || a.Restarting || closing || !accounts.Contains(a)) return;

            // The app counts as hung if any top window of its processes, or its hosted child
            // window, reports hung. A hung app skips the confirmation.
            bool dead = false;
            foreach (IntPtr found in Win.TopWindows(a.Pids))
            {
                if (Win.IsHungAppWindow(found))
                {
                    dead = true;
                    break;
                }
            }
            if (a.Host != null && Win.IsWindow(a.Host.Child) && Win.IsHungAppWindow(a.Host.Child)) dead = true;

            if (!dead && !Dialogs.Confirm(this, scale, "Reset cửa sổ",
                "Tắt hẳn \"" + a.Name + "\" rồi mở lại để hết đơ?\n\nVẫn giữ đăng nhập. Chữ đang gõ dở trong cửa sổ này sẽ mất.",
                "Reset", "Hủy bỏ")) return;

            a.Restarting = true;
            busy = true;

            bool exited;
            try
            {
                // A responsive app first leaves the view if it or its Mate is shown, then shows a
                // hint and has Cluster release its window before Closer.Reset.
                if (!dead)
                {
                    if (ReferenceEquals(active, a) || ReferenceEquals(Mate(active), a))
                    {
                        active = null;
                        ShowWelcome();
                    }
                    noticePanel.Hint("Đang tắt \"" + a.Name + "\"…");
                    Cluster.Release(a.Window);
                }
                exited = Closer.Reset(a);
                // A hung app leaves the view only after Closer.Reset returns.
                if (dead && (ReferenceEquals(active, a) || ReferenceEquals(Mate(active), a)))
                {
                    active = null;
                    ShowWelcome();
                }
                // Web tabs also need ProfileFree to succeed before the reset counts as exited.
                if (exited && a.Kind == Kind.Web) exited = ProfileFree(a);
                // Pids, window, away, closed and unread state are cleared whether or not the app
                // exited.
                a.Pids = new List<int>();
                a.Window = IntPtr.Zero;
                a.Away = a.ClosedByUser = false;
                a.ClearUnread();
            }
            finally
            {
                // Restarting is cleared even if the reset throws, so the guard above never blocks
                // a later reset.
                a.Restarting = false;
                busy = false;
            }

            Invalidate();
            if (!exited)
            {
                MessageBox.Show(this, "\"" + a.Name + "\" chưa tắt hẳn. Đợi vài giây rồi Reset lại.", AppName);
                return;
            }

            // Until something else sets LaunchedAt, DrawWelcome's 25-second launching check treats
            // the launch as long past.
            a.LaunchedAt = DateTime.MinValue;
            Select(a);
        }
    }
}
