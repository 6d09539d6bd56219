/*
 * Holds the sidebar's state and builds it: the fields every part of the partial class shares, the
 * constructor that loads the accounts, licence, hotkeys and theme and starts the timers, the
 * painting of the bar, and the unit. The unit is the bar, the docked window to its right and the
 * notice panel after that; ApplyUnit places all three at once, the grips and the drag frame move and
 * size it, and the taskbar button, its preview and the close question stand for all of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Timer = System.Windows.Forms.Timer;

namespace DrateTra
{
    internal partial class Sidebar : Form
    {
        internal const string AppName = "DrateTra Messenger";
        /// <summary>HitTest's code for tab i is HitTab + i; below it are the bar's fixed targets.</summary>
        const int HitTab = 100;
        /// <summary>The back key's hotkey id, above any id RegisterHotkeys hands out.</summary>
        const int BackId = 999;
        /// <summary>The back key's slot in the hotkey file, a name no account key takes.</summary>
        const string BackSlot = "ve-tab-truoc";
        const string BackName = "Về tab liền trước";
        /// <summary>The longest a press may last and still count as a click, in ms.</summary>
        const int ClickMost = 200;
        /// <summary>Minutes between two automatic update checks.</summary>
        const int CheckMinutes = 15;
        /// <summary>How long a tab must be held before it lifts to be dragged.</summary>
        const int LiftAfterMs = 400;
        /// <summary>Free memory a new tab needs, in GB.</summary>
        const int SpareGigabytes = 2;

        // ------------------------------------------------------------ state

        readonly float scale;
        readonly List<Account> accounts;
        /// <summary>The tab in hand: docked, or waiting for its window. Null on the home page.</summary>
        Account active;
        /// <summary>The window docked beside the bar, and its right half in split view.</summary>
        IntPtr docked, partner;
        /// <summary>The two tabs of a split view, when one is chosen.</summary>
        Account splitLeft, splitRight;
        Account lastTab;
        /// <summary>The welcome or home page fills the unit instead of a docked window.</summary>
        bool welcome = true;
        bool locked, busy, closing, hasPassword;
        License license;
        Dictionary<string, Keys> hotkeys;
        readonly List<string> registered = new List<string>();
        bool backRegistered;
        NoticePanel noticePanel;
        internal readonly List<Notice> Notices = new List<Notice>();
        bool noticeCollapsed, noticeHalf, noticeFolded;
        PayWindow pay;
        AboutWindow about;
        readonly ToolTip tips = new ToolTip();
        TextBox unlockBox;
        Button forgotButton, setButton, lockButton, changeButton, offButton;
        string notice, panelState;
        bool noticeBad;
        Bitmap logo, logoNoel, logoNamMoi;

        // The bar's mouse state: the pressed and hovered HitTest codes, and a lifted tab.
        int scroll, pressed = -1, hover = -1;
        Point pressedAt;
        bool dragReady;
        Account lifted;
        List<Account> liftFrom;
        int liftGrab, liftTop;
        Timer liftTimer;

        // The unit's place and size.
        bool maximized, unitMinimized, anchored, carried, sizesChanged;
        Point anchor, placedAt;
        /// <summary>The unit to come back to from maximized.</summary>
        Rectangle restoreUnit;
        /// <summary>The docked window's size when its tab has none saved.</summary>
        Size contentSize;
        Grip[] grips;
        DragFrame frame;
        int shownCount = -1;
        IntPtr lastForeground;

        // The mouse button as WatchMouse saw it.
        bool held, lastDrag;
        DateTime heldSince, releasedAt;

        // The licence and the guards.
        readonly Timer licenseTimer = new Timer();
        DateTime savedAt, syncedAt, expiryGuardAt, guardAt, quietUntil;
        bool syncing, usable = true, bannedShown, adminKeyDown;
        string countdownShown;
        string mainZaloName;
        bool sentZaloName;
        readonly List<nint> hiddenByLock = new List<nint>();
        readonly Dictionary<nint, Point> popupHomes = new Dictionary<nint, Point>();

        // The tabs' watch.
        readonly Timer popupTimer = new Timer();
        readonly Dictionary<string, ZaloList> zaloSeen = new Dictionary<string, ZaloList>();
        bool readingToasts;
        int chatSearch;

        // Snow, lids and fireworks.
        readonly Timer snowTimer = new Timer();
        readonly Stopwatch snowClock = new Stopwatch();
        SnowLayer barSnow, panelSnow;
        Bitmap[] flakeSprites;
        bool snowOff, roofWasNewYear;
        readonly Overlay[] roofs = new Overlay[4];
        readonly Timer fireworkTimer = new Timer(), hourlyTimer = new Timer();
        readonly Stopwatch fireworkClock = new Stopwatch();
        readonly Random fireworkRandom = new Random();
        readonly HourlyShow hourlyShow = new HourlyShow();
        readonly BachDang leftBarScenes = new BachDang();
        FireworkLayer barFireworks, panelFireworks;
        bool fireworksOff, fireworksUp;
        float salvoTimeLeft, salvoNextShot, nextShot;
        int pairPending;

        // The sidebar's own timers: the watch (mouse, admin key, guards, the docked window) and
        // the tabs' reading.
        readonly Timer watchTimer = new Timer(), tabTimer = new Timer();
        /// <summary>Where ApplyUnit last put the docked window, and which window that was.</summary>
        Rectangle dockedAt;
        IntPtr dockedWas;

        // ------------------------------------------------------------ start

        /// <summary>Makes the Data folder and runs the sidebar until it closes.</summary>
        internal static void Run()
        {
            CreateDataFolder();
            Application.Run(new Sidebar());
        }

        internal Sidebar()
        {
            // The scale follows the screen's DPI: 1 at 96, 1.25 at 120.
            using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) scale = screen.DpiX / 96f;
            Theme.Load(Paths.ThemeFile, Updates.Current.ToString(), Paths.AdminThemeFile);
            accounts = Store.Load();
            // Loaded before anything makes the handle, because OnHandleCreated registers them.
            hotkeys = Hotkeys.Load();
            hasPassword = Password.Exists;
            CreateLicense();

            Text = AppName;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Theme.Current.Back;
            // The art is not part of the source: one blank picture stands in for the three logos.
            logo = logoNoel = logoNamMoi = new Bitmap(S(96), S(96));

            CreatePanelControls();
            CreateNoticePanel();
            CreateFireworks();
            snowOff = File.Exists(Paths.SnowOffFile);
            barSnow = new SnowLayer(this, BarWidth, scale);
            panelSnow = new SnowLayer(noticePanel, 0, scale);
            snowTimer.Interval = 40;
            snowTimer.Tick += delegate { SnowStep(); };
            grips = new[] { new Grip(this, Edges.Top, S(12)), new Grip(this, Edges.Bottom, S(12)), new Grip(this, Edges.Right, S(12)) };

            // Often enough to tell a click from a drag and to keep the lock's guard tight.
            watchTimer.Interval = 50;
            watchTimer.Tick += delegate { Watch(); };
            tabTimer.Interval = 1000;
            tabTimer.Tick += delegate
            {
                if (closing) return;
                TabWatch();
                // The docked programs move and minimize their own windows; the lids follow.
                LayoutRoofs();
            };

            // The welcome page in the middle of the work area, as tall as the panel wants.
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            int height = Math.Min(PanelHeight, work.Height);
            contentSize = new Size(S(960), height);
            Bounds = new Rectangle(work.X + Math.Max(0, (work.Width - BarWidth - PanelWidth - NoticeWidth) / 2),
                work.Y + (work.Height - height) / 2, BarWidth + PanelWidth, height);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RegisterHotkeys();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Reflow();
            OwnPreview(true);
            ApplySnow();
            ApplyFireworks();
            licenseTimer.Start();
            watchTimer.Start();
            popupTimer.Start();
            tabTimer.Start();
            ShowGuideFirstTime();
        }

        void Watch()
        {
            if (closing) return;
            // Back from the taskbar, or a minimize the window manager never carried out.
            if (unitMinimized && WindowState == FormWindowState.Normal) RestoreUnit();
            WatchMouse();
            CheckAdminKey();
            FollowDocked();
            IntPtr front = Win.GetForegroundWindow();
            // The bar came to the front: the docked windows come up with it.
            if (front != lastForeground && (front == Handle || front == noticePanel.Handle)) RaiseDocked();
            lastForeground = front;
            // A dialog is open: the guards wait until it closes.
            if (busy) return;
            if (locked) GuardLock();
            else GuardExpired();
        }

        /// <summary>
        /// A docked window the person moves or sizes by hand takes the bar and the panel along;
        /// one that moved by itself goes back to its place, and one that maximized itself
        /// maximizes the unit instead. A video played full screen is left alone.
        /// </summary>
        void FollowDocked()
        {
            bool watched = !welcome && !locked && !Dragging && !unitMinimized && WindowState == FormWindowState.Normal
                && docked == dockedWas && Win.Usable(docked) && !Win.IsIconic(docked) && !InVideo(active, docked);
            Rectangle now = watched ? Win.VisibleBounds(docked) : dockedAt;
            if (watched && Win.IsZoomed(docked))
            {
                Win.ShowWindow(docked, Win.SW_RESTORE);
                if (!maximized) ToggleMaximize();
                else Win.MoveVisible(docked, dockedAt);
                return;
            }
            if (now != dockedAt)
            {
                if (!UserDragging)
                {
                    Win.MoveVisible(docked, dockedAt);
                    return;
                }
                carried = true;
                maximized = false;
                dockedAt = now;
                int content = partner != IntPtr.Zero ? now.Width * 2 : now.Width;
                ApplyUnit(new Rectangle(now.X - BarWidth, now.Y, BarWidth + content + NoticeWidth, now.Height), Edges.None, false);
                return;
            }
            // The button is up: the carried place and size are the tab's own from now on.
            if (carried && !UserDragging)
            {
                carried = false;
                Remember();
                RememberSize(contentSize);
                LayoutRoofs();
            }
        }

        // ------------------------------------------------------------ the bar

        Rectangle HomeArea { get { return new Rectangle(0, Header, BarWidth, LogoHeight); } }

        Rectangle TabsArea
        {
            get { return new Rectangle(0, Header + LogoHeight, BarWidth, Math.Max(0, Height - Header - LogoHeight - PlusHeight)); }
        }

        /// <summary>The plus button's row; the folder and the guide share the row under it.</summary>
        Rectangle PlusArea { get { return new Rectangle(0, Height - PlusHeight, BarWidth, S(42)); } }

        Rectangle FolderArea { get { return new Rectangle(S(10), PlusArea.Bottom, BarWidth / 2 - S(12), S(30)); } }

        Rectangle AboutArea { get { return new Rectangle(BarWidth / 2 + S(2), PlusArea.Bottom, BarWidth / 2 - S(12), S(30)); } }

        /// <summary>Tab i's row, moved up by the scroll; it may lie partly outside TabsArea.</summary>
        Rectangle TabRect(int i)
        {
            return new Rectangle(0, TabsArea.Top + i * TabHeight - scroll, BarWidth, TabHeight);
        }

        /// <summary>How far the tabs scroll: all rows less the room for them, never below 0.</summary>
        int MaxScroll { get { return Math.Max(0, accounts.Count * TabHeight - TabsArea.Height); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme t = Theme.Current;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The New Year scene is the bar's background column.
            if (t.NewYear) leftBarScenes.Draw(g, BarWidth, Height - PlusHeight, true, scale);
            if (welcome) DrawWelcome(g);
            using (Pen line = new Pen(t.Line)) g.DrawLine(line, BarWidth - 1, 0, BarWidth - 1, Height);

            DrawHeader(g);

            // Home carries the logo; it stands out on the home page and while locked.
            Rectangle home = new Rectangle((BarWidth - S(48)) / 2, Header + S(4), S(48), S(48));
            bool picked = locked || welcome && active == null;
            Theme.Block(g, Rectangle.Inflate(home, S(4), S(4)), hover == 3 ? t.Hover : picked ? t.Selected : t.Handle, S(10), scale, picked);
            Images.DrawShaped(g, CurrentLogo, home, S(12));

            g.SetClip(TabsArea);
            int lift = lifted == null ? -1 : accounts.IndexOf(lifted);
            for (int i = 0; i < accounts.Count; i++)
            {
                Rectangle r = TabRect(i);
                if (!r.IntersectsWith(TabsArea)) continue;
                if (i == lift) DrawSlot(g, r);
                else DrawTab(g, accounts[i], r);
            }
            g.ResetClip();

            Rectangle plus = new Rectangle((BarWidth - S(34)) / 2, PlusArea.Top + S(4), S(34), S(34));
            Theme.Block(g, plus, hover == 4 ? t.Hover : t.Handle, S(8), scale);
            using (Pen p = new Pen(t.Icon, 2 * scale))
            {
                g.DrawLine(p, plus.X + S(10), plus.Y + plus.Height / 2, plus.Right - S(10), plus.Y + plus.Height / 2);
                g.DrawLine(p, plus.X + plus.Width / 2, plus.Y + S(10), plus.X + plus.Width / 2, plus.Bottom - S(10));
            }
            DrawFolder(g, FolderArea, hover == 5);
            DrawAbout(g, AboutArea, hover == 7);

            if (lifted != null) DrawLifted(g);
        }

        /// <summary>Minimize, maximize or restore, and close, in three equal columns.</summary>
        void DrawHeader(Graphics g)
        {
            Theme t = Theme.Current;
            int w = BarWidth / 3;
            for (int i = 0; i < 3; i++)
            {
                Rectangle cell = new Rectangle(i * w, 0, i == 2 ? BarWidth - 2 * w : w, Header);
                if (hover == i)
                    using (Brush b = new SolidBrush(i == 2 ? Color.FromArgb(232, 17, 35) : t.Hover)) g.FillRectangle(b, cell);
                int cx = cell.X + cell.Width / 2, cy = Header / 2, r = S(5);
                using (Pen p = new Pen(hover == 2 && i == 2 ? Color.White : t.Icon, scale))
                {
                    if (i == 0) g.DrawLine(p, cx - r, cy, cx + r, cy);
                    else if (i == 2)
                    {
                        g.DrawLine(p, cx - r, cy - r, cx + r, cy + r);
                        g.DrawLine(p, cx - r, cy + r, cx + r, cy - r);
                    }
                    else if (!maximized) g.DrawRectangle(p, cx - r, cy - r, 2 * r, 2 * r);
                    else
                    {
                        // Restore: two windows, the back one peeking out above and to the right.
                        g.DrawRectangle(p, cx - r, cy - r + S(2), 2 * r - S(2), 2 * r - S(2));
                        g.DrawLines(p, new[] { new Point(cx - r + S(2), cy - r + S(2)), new Point(cx - r + S(2), cy - r),
                            new Point(cx + r, cy - r), new Point(cx + r, cy + r - S(2)), new Point(cx + r - S(2), cy + r - S(2)) });
                    }
                }
            }
        }

        void DrawFolder(Graphics g, Rectangle r, bool hot)
        {
            Theme t = Theme.Current;
            if (hot) Theme.Block(g, r, t.Hover, S(6), scale);
            Rectangle f = new Rectangle(r.X + (r.Width - S(20)) / 2, r.Y + (r.Height - S(14)) / 2, S(20), S(14));
            using (Pen p = new Pen(t.Icon, scale))
            {
                g.DrawLines(p, new[] { new Point(f.X, f.Bottom), new Point(f.X, f.Y), new Point(f.X + S(7), f.Y),
                    new Point(f.X + S(9), f.Y + S(3)), new Point(f.Right, f.Y + S(3)), new Point(f.Right, f.Bottom), new Point(f.X, f.Bottom) });
            }
        }

        void DrawAbout(Graphics g, Rectangle r, bool hot)
        {
            Theme t = Theme.Current;
            if (hot) Theme.Block(g, r, t.Hover, S(6), scale);
            Rectangle c = new Rectangle(r.X + (r.Width - S(20)) / 2, r.Y + (r.Height - S(20)) / 2, S(20), S(20));
            using (Pen p = new Pen(t.Icon, scale)) g.DrawEllipse(p, c);
            using (Font f = new Font("Segoe UI", 9f, FontStyle.Bold))
                TextRenderer.DrawText(g, "?", f, c, t.Icon, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// One tab: its picture or initials, its name when the row is tall enough, the unread
        /// badge on the picture's corner and the hotkey in the row's corner. A tab the licence no
        /// longer allows is drawn faded.
        /// </summary>
        void DrawTab(Graphics g, Account a, Rectangle r)
        {
            Theme t = Theme.Current;
            bool shown = ReferenceEquals(a, active) || partner != IntPtr.Zero && ReferenceEquals(a, Mate(active));
            bool hot = hover == HitTab + accounts.IndexOf(a);
            if (shown || hot)
                Theme.Block(g, Rectangle.Inflate(r, -S(6), -S(2)), shown ? t.Selected : t.Hover, S(8), scale, shown);

            bool named = r.Height >= NamedRow;
            int side = Math.Min(S(36), r.Height - S(named ? 26 : 8));
            Rectangle pic = new Rectangle(r.X + (r.Width - side) / 2, named ? r.Y + S(6) : r.Y + (r.Height - side) / 2, side, side);
            Bitmap face = a.CustomAvatar ?? a.AutoAvatar;
            if (face != null) Images.DrawShaped(g, face, pic, side / 4);
            else
            {
                using (Brush b = new SolidBrush(t.Line)) g.FillEllipse(b, pic);
                using (Font f = new Font("Segoe UI", Math.Max(6f, side * 0.32f), FontStyle.Bold, GraphicsUnit.Pixel))
                    TextRenderer.DrawText(g, a.Initials, f, pic, t.Text,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            }
            if (named)
                using (Font f = new Font("Segoe UI", 7.5f))
                    TextRenderer.DrawText(g, a.Name, f, new Rectangle(r.X + S(4), pic.Bottom + S(2), r.Width - S(8), S(16)), shown ? t.TextOn : t.Text,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            if (!Allowed(a))
                using (Brush dim = new SolidBrush(Color.FromArgb(150, t.Back))) g.FillRectangle(dim, Rectangle.Inflate(pic, S(2), S(2)));

            // Zalo's own badge as read from its window, else the count, else a dot.
            if (a.ZaloBadge != null)
            {
                int h = S(16), w = Math.Max(h, a.ZaloBadge.Width * h / Math.Max(1, a.ZaloBadge.Height));
                g.DrawImage(a.ZaloBadge, new Rectangle(pic.Right - w + S(6), pic.Y - S(4), w, h));
            }
            else if (a.UnreadText != null)
                using (Font f = new Font("Segoe UI", 7f, FontStyle.Bold))
                {
                    Size text = TextRenderer.MeasureText(a.UnreadText, f, Size.Empty, TextFormatFlags.NoPadding);
                    int h = S(16), w = Math.Max(h, text.Width + S(8));
                    Rectangle badge = new Rectangle(pic.Right - w + S(6), pic.Y - S(4), w, h);
                    using (GraphicsPath path = Images.RoundRect(badge, h / 2))
                    using (Brush b = new SolidBrush(a.Muted ? t.IconOff : Color.FromArgb(214, 30, 30))) g.FillPath(b, path);
                    TextRenderer.DrawText(g, a.UnreadText, f, badge, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            else if (a.UnreadDot)
                using (Brush b = new SolidBrush(a.Muted ? t.IconOff : Color.FromArgb(214, 30, 30)))
                    g.FillEllipse(b, pic.Right - S(5), pic.Y - S(3), S(9), S(9));

            Keys key;
            if (named && hotkeys.TryGetValue(a.Key, out key))
                using (Font f = new Font("Segoe UI", 6.5f))
                    TextRenderer.DrawText(g, Hotkeys.Text(key), f, new Rectangle(r.X + S(6), r.Y + S(3), pic.X - r.X - S(6), S(12)), t.IconOff,
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// The welcome page, top to bottom: the logo (left out when the height has no room for
        /// it), the title, the line under it, the row of controls, the status line, and the
        /// legal text at the foot. Everything is centred right of the bar.
        /// </summary>
        PanelLayout MeasurePanel()
        {
            PanelLayout p = new PanelLayout();
            int left = BarWidth + S(20), width = Math.Max(0, Width - BarWidth - S(40));
            p.Legal = new Rectangle(left, Height - S(44), width, S(36));
            int block = S(60 + 8 + 24 + 24 + 64 + 36), picture = S(96 + 28);
            bool room = Height - S(68) >= block + picture;
            int y = Math.Max(S(16), (Height - S(44) - block - (room ? picture : 0)) / 2);
            p.Picture = new Rectangle(BarWidth + (Width - BarWidth - S(96)) / 2, y, room ? S(96) : 0, room ? S(96) : 0);
            if (room) y += picture;
            p.Title = new Rectangle(left, y, width, S(60));
            p.Sub = new Rectangle(left, y + S(68), width, S(24));
            p.Action = new Rectangle(left, y + S(116), width, S(64));
            // The status line may run to several lines (Launcher's advice has four): it takes the
            // room down to the legal text.
            p.Note = new Rectangle(left, y + S(180), width, Math.Max(S(36), p.Legal.Y - y - S(180)));
            return p;
        }

        Font LegalFont() { return new Font("Segoe UI", 7.5f); }

        string Copyright
        {
            get { return "© " + AppName + " " + Updates.Shown + ". Zalo, Messenger, Lark và Cluega là nhãn hiệu của chủ sở hữu tương ứng."; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState == FormWindowState.Normal && unitMinimized) RestoreUnit();
            scroll = Math.Min(scroll, MaxScroll);
            if (unlockBox != null) RefreshPanel();
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            if (WindowState == FormWindowState.Normal && !maximized && !unitMinimized && !Dragging) KeepPlace();
            FollowFireworks();
        }

        // ------------------------------------------------------------ the unit

        /// <summary>The bar with what fills the space right of it: the welcome page or the docked windows.</summary>
        internal Rectangle Core()
        {
            Rectangle core = Bounds;
            if (!welcome && Win.Usable(docked)) core = Rectangle.Union(core, Win.VisibleBounds(docked));
            if (!welcome && Win.Usable(partner)) core = Rectangle.Union(core, Win.VisibleBounds(partner));
            return core;
        }

        /// <summary>The core and the notice panel right of it.</summary>
        internal Rectangle Unit()
        {
            Rectangle core = Core();
            return new Rectangle(core.X, core.Y, core.Width + NoticeWidth, core.Height);
        }

        /// <summary>
        /// Keeps a unit at least as big as the bar, the panel and a usable window, and no taller
        /// than the work area. A moved left or top edge takes what the minimum adds, so the
        /// opposite edge stays put.
        /// </summary>
        Rectangle Fit(Rectangle unit, Edges moved)
        {
            Rectangle work = Screen.FromRectangle(unit).WorkingArea;
            int width = Math.Max(BarWidth + NoticeWidth + S(320), unit.Width);
            int height = Math.Max(Math.Min(MinBarHeight, work.Height), Math.Min(unit.Height, work.Height));
            return new Rectangle((moved & Edges.Left) != 0 ? unit.Right - width : unit.X,
                (moved & Edges.Top) != 0 ? unit.Bottom - height : unit.Y, width, height);
        }

        /// <summary>
        /// Puts the whole unit into a rectangle: the bar on the left, the welcome page or the
        /// docked window (two halves in split view) beside it, the notice panel on the right.
        /// save marks the person's own move or size, which the tab in hand keeps.
        /// </summary>
        internal void ApplyUnit(Rectangle unit, Edges moved, bool save)
        {
            unit = Fit(unit, moved);
            int content = unit.Width - BarWidth - NoticeWidth;
            if (welcome) SetBounds(unit.X, unit.Y, BarWidth + content, unit.Height);
            else
            {
                SetBounds(unit.X, unit.Y, BarWidth, unit.Height);
                int left = partner != IntPtr.Zero ? content / 2 : content;
                if (Win.Usable(docked))
                {
                    Rectangle target = new Rectangle(unit.X + BarWidth, unit.Y, left, unit.Height);
                    if (Win.VisibleBounds(docked) != target) Win.MoveVisible(docked, target);
                    // What the window took, which may be more than asked when it has a minimum.
                    dockedAt = Win.VisibleBounds(docked);
                    dockedWas = docked;
                }
                if (Win.Usable(partner))
                    Win.MoveVisible(partner, new Rectangle(unit.X + BarWidth + left, unit.Y, content - left, unit.Height));
                if (!maximized) contentSize = new Size(content, unit.Height);
            }
            LayoutNotice();
            LayoutGrips();
            LayoutRoofs();
            FollowFireworks();
            FollowPanelFireworks();
            if (!save) return;
            Remember();
            if (!maximized) RememberSize(new Size(content, unit.Height));
        }

        internal void LayoutGrips()
        {
            bool shown = !closing && !maximized && !unitMinimized && Visible && WindowState == FormWindowState.Normal
                && (welcome || Win.Usable(docked)) && CanResize;
            Rectangle u = shown ? Unit() : Rectangle.Empty;
            // The bar's own edges resize it (EdgesAt); the grips take the rest of the unit's edges.
            int t = S(4), from = welcome ? Right : Left + BarWidth;
            PlaceGrip(grips[0], shown && from < u.Right, new Rectangle(from, u.Y, u.Right - from, t));
            PlaceGrip(grips[1], shown && from < u.Right, new Rectangle(from, u.Bottom - t, u.Right - from, t));
            PlaceGrip(grips[2], shown && from < u.Right, new Rectangle(u.Right - t, u.Y, t, u.Height));
        }

        static void PlaceGrip(Grip grip, bool shown, Rectangle r)
        {
            if (shown) grip.Place(r);
            else if (grip.Visible) grip.Hide();
        }

        /// <summary>The welcome page always sizes; a docked window only when it has a sizing border.</summary>
        bool CanResize
        {
            get { return welcome || Win.Resizable(docked) && (partner == IntPtr.Zero || Win.Resizable(partner)); }
        }

        bool Dragging { get { return frame != null; } }

        internal static Cursor CursorFor(Edges edges)
        {
            bool left = (edges & Edges.Left) != 0, right = (edges & Edges.Right) != 0;
            bool top = (edges & Edges.Top) != 0, bottom = (edges & Edges.Bottom) != 0;
            if (left && top || right && bottom) return Cursors.SizeNWSE;
            if (left && bottom || right && top) return Cursors.SizeNESW;
            if (left || right) return Cursors.SizeWE;
            return top || bottom ? Cursors.SizeNS : Cursors.Default;
        }

        /// <summary>Moves the whole unit with the mouse; only its outline follows until the button is up.</summary>
        internal void BeginMove()
        {
            if (maximized || Dragging || closing) return;
            Rectangle from = Unit();
            Point at = Cursor.Position;
            Drag(Edges.None, delegate(Point p)
            {
                Rectangle r = from;
                r.Offset(p.X - at.X, p.Y - at.Y);
                return r;
            });
        }

        internal void BeginResize(Edges edges)
        {
            if (maximized || Dragging || closing || !CanResize) return;
            Rectangle from = Unit();
            Point at = Cursor.Position;
            Drag(edges, delegate(Point p)
            {
                int dx = p.X - at.X, dy = p.Y - at.Y;
                return Fit(Rectangle.FromLTRB(
                    from.Left + ((edges & Edges.Left) != 0 ? dx : 0), from.Top + ((edges & Edges.Top) != 0 ? dy : 0),
                    from.Right + ((edges & Edges.Right) != 0 ? dx : 0), from.Bottom + ((edges & Edges.Bottom) != 0 ? dy : 0)), edges);
            });
        }

        // Polls the mouse rather than capturing it, so a release over another window still ends
        // the drag. Esc drops it.
        void Drag(Edges edges, Func<Point, Rectangle> shape)
        {
            Rectangle to = Unit();
            frame = new DragFrame(Math.Max(2, S(2)));
            Timer tick = new Timer();
            tick.Interval = 15;
            tick.Tick += delegate
            {
                bool cancel = closing || (Win.GetAsyncKeyState(27) & 0x8000) != 0;
                if (!cancel && MouseHeld())
                {
                    to = shape(Cursor.Position);
                    frame.Outline(to, BarWidth, NoticeWidth);
                    return;
                }
                tick.Stop();
                tick.Dispose();
                frame.Dispose();
                frame = null;
                if (!cancel && to != Unit()) ApplyUnit(to, edges, true);
            };
            tick.Start();
        }

        /// <summary>
        /// A click on the bar or a grip while a docked window has the keyboard leaves the typing
        /// there: the window answers that it does not want to be activated.
        /// </summary>
        internal bool LeaveFocus(ref Message m)
        {
            if (m.Msg != Win.WM_MOUSEACTIVATE) return false;
            IntPtr front = Win.GetForegroundWindow();
            if (front == IntPtr.Zero || front != docked && front != partner) return false;
            m.Result = new IntPtr(3); // MA_NOACTIVATE
            return true;
        }

        internal void ToggleMaximize()
        {
            if (closing) return;
            if (!maximized)
            {
                restoreUnit = Unit();
                maximized = true;
                ApplyUnit(Screen.FromControl(this).WorkingArea, Edges.None, true);
            }
            else
            {
                maximized = false;
                ApplyUnit(restoreUnit.IsEmpty ? TabUnit(active) : restoreUnit, Edges.None, true);
            }
            Invalidate();
        }

        /// <summary>
        /// The bar is minimized. The docked windows are its own and go with it; the panel, the
        /// grips and the lids are hidden here.
        /// </summary>
        internal void MinimizeUnit()
        {
            unitMinimized = true;
            LayoutNotice();
            LayoutGrips();
            LayoutRoofs();
        }

        void RestoreUnit()
        {
            unitMinimized = false;
            OwnPreview(true);
            Reflow();
            RaiseDocked();
            LayoutRoofs();
            ApplySnow();
            ApplyFireworks();
        }

        // ------------------------------------------------------------ the taskbar button

        [DllImport("dwmapi.dll")] static extern int DwmSetIconicThumbnail(IntPtr h, IntPtr bitmap, int flags);
        [DllImport("dwmapi.dll")] static extern int DwmSetIconicLivePreviewBitmap(IntPtr h, IntPtr bitmap, ref Point client, int flags);
        [DllImport("dwmapi.dll")] static extern int DwmInvalidateIconicBitmaps(IntPtr h);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr item);

        /// <summary>
        /// The taskbar button is the bar's, but its preview shows the whole unit: the bar draws
        /// the pictures itself instead of letting Windows take the bar alone.
        /// </summary>
        void OwnPreview(bool on)
        {
            if (!IsHandleCreated) return;
            int value = on ? 1 : 0;
            Win.DwmSetWindowAttribute(Handle, 7, ref value, 4);  // DWMWA_FORCE_ICONIC_REPRESENTATION
            Win.DwmSetWindowAttribute(Handle, 10, ref value, 4); // DWMWA_HAS_ICONIC_BITMAP
        }

        /// <summary>The pictures go out of date: Windows asks for new ones when it next shows them.</summary>
        void PreviewChanged()
        {
            if (IsHandleCreated) DwmInvalidateIconicBitmaps(Handle);
        }

        /// <summary>Answers Windows' requests for the thumbnail and the full-size preview.</summary>
        bool PreviewMessage(ref Message m)
        {
            const int Thumbnail = 0x0323, LivePreview = 0x0326; // WM_DWMSENDICONIC...
            if (m.Msg != Thumbnail && m.Msg != LivePreview) return false;
            using (Bitmap unit = UnitPicture())
            {
                if (m.Msg == Thumbnail)
                {
                    // The largest size that fits the asked box: high word width, low word height.
                    int most = m.LParam.ToInt32();
                    float fit = Math.Min((most >> 16 & 0xFFFF) / (float)unit.Width, (most & 0xFFFF) / (float)unit.Height);
                    using (Bitmap small = new Bitmap(unit, Math.Max(1, (int)(unit.Width * fit)), Math.Max(1, (int)(unit.Height * fit))))
                    {
                        IntPtr h = small.GetHbitmap(Color.FromArgb(0));
                        DwmSetIconicThumbnail(Handle, h, 0);
                        DeleteObject(h);
                    }
                }
                else
                {
                    IntPtr h = unit.GetHbitmap(Color.FromArgb(0));
                    Point at = Point.Empty;
                    DwmSetIconicLivePreviewBitmap(Handle, h, ref at, 0);
                    DeleteObject(h);
                }
            }
            return true;
        }

        // The bar, the docked windows and the panel as one picture. While locked only the bar and
        // its page show, like on the screen.
        Bitmap UnitPicture()
        {
            Rectangle u = Unit();
            Bitmap picture = new Bitmap(Math.Max(1, u.Width), Math.Max(1, u.Height));
            DrawToBitmap(picture, new Rectangle(Left - u.X, Top - u.Y, Width, Height));
            using (Graphics g = Graphics.FromImage(picture))
            {
                foreach (IntPtr w in new[] { docked, partner })
                {
                    if (locked || welcome || !Win.Usable(w)) continue;
                    Rectangle r = Win.Bounds(w);
                    using (Bitmap shot = Popups.Capture(w))
                        if (shot != null) g.DrawImage(shot, r.X - u.X, r.Y - u.Y);
                }
            }
            if (noticePanel.Visible)
                noticePanel.DrawToBitmap(picture, new Rectangle(noticePanel.Left - u.X, noticePanel.Top - u.Y, noticePanel.Width, noticePanel.Height));
            return picture;
        }

        /// <summary>The unseen notices as a red number on the taskbar button.</summary>
        void ShowTaskbarCount()
        {
            int count = UnseenCount;
            if (count == shownCount || !IsHandleCreated) return;
            shownCount = count;
            Taskbar.Count(Handle, count, SystemInformation.SmallIconSize.Width);
        }

        // ------------------------------------------------------------ pages and closing

        /// <summary>
        /// The welcome page takes the place of the docked windows, whose tabs are put away. The
        /// unit keeps its place and height; the page is as wide as the panel wants.
        /// </summary>
        void ShowWelcome()
        {
            Rectangle u = welcome || Win.Usable(docked) ? Unit() : Bounds;
            foreach (Account a in accounts)
                if (a.Window != IntPtr.Zero && (a.Window == docked || a.Window == partner)) Stash(a);
            docked = partner = IntPtr.Zero;
            welcome = true;
            if (WindowState == FormWindowState.Normal && !unitMinimized)
                ApplyUnit(maximized ? Screen.FromControl(this).WorkingArea : new Rectangle(u.X, u.Y, BarWidth + PanelWidth + NoticeWidth, u.Height), Edges.None, false);
            RefreshPanel();
            PreviewChanged();
            Invalidate();
        }

        /// <summary>
        /// Places the unit around the windows just docked for the active tab: its own saved size
        /// at the anchor, or the work area when it was left maximized.
        /// </summary>
        void DockUnit()
        {
            maximized = active.Maximized;
            restoreUnit = Rectangle.Empty;
            ApplyUnit(maximized ? Screen.FromControl(this).WorkingArea : TabUnit(active), Edges.None, false);
            RefreshPanel();
            PreviewChanged();
            Invalidate();
        }

        /// <summary>No tab in hand; the back key returns to the one that was.</summary>
        void ShowHome()
        {
            RememberTab(null);
            active = null;
            ShowWelcome();
        }

        /// <summary>
        /// Asks whether the apps close too: yes, only DrateTra, or stay open.
        /// </summary>
        internal void AskClose()
        {
            if (closing || busy) return;
            DialogResult answer;
            busy = true;
            try { answer = Dialogs.AskClose(this, scale); }
            finally { busy = false; }
            if (answer != DialogResult.Cancel) Quit(answer == DialogResult.Yes);
        }

        /// <summary>
        /// Ends DrateTra. closeApps closes the tabs' programs too; otherwise only the built-in web
        /// pages, which live inside the sidebar, close with it, and the other programs go on
        /// running on their own: the docked ones get their taskbar buttons back and the hidden
        /// ones are noted for the next start.
        /// </summary>
        internal void Quit(bool closeApps)
        {
            closing = true;
            Closer.Close(closeApps ? accounts : accounts.FindAll(a => a.Host != null));
            if (!closeApps)
            {
                SaveAway();
                foreach (IntPtr w in Cluster.Joined()) Cluster.Release(w);
            }
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Alt+F4 and the like ask first, the way the close button does.
            if (!closing && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                AskClose();
                return;
            }
            closing = true;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (Timer t in new[] { licenseTimer, watchTimer, popupTimer, tabTimer }) t.Stop();
            UnregisterHotkeys();
            RemoveSnow();
            ApplyFireworks();
            license.Save();
            if (sizesChanged) Store.SaveSizes(accounts);
            base.OnFormClosed(e);
        }

        /// <summary>
        /// A name reduced to what survives every spelling of it: lower case, no accents, no
        /// spaces or signs. "Zalo PC" and "zalopc" are the same.
        /// </summary>
        internal static string Plain(string text)
        {
            StringBuilder plain = new StringBuilder();
            foreach (char c in (text ?? "").Normalize(NormalizationForm.FormD))
                if (char.IsLetterOrDigit(c)) plain.Append(c == 'đ' || c == 'Đ' ? 'd' : char.ToLowerInvariant(c));
            return plain.ToString();
        }
    }
}
