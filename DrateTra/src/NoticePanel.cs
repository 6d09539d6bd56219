/*
 * The notice panel: a borderless owned window that the sidebar places to the right of the docked
 * window at one of three widths (full, half, or the collapsed strip). Open, it shows a header
 * with the unseen count and a clear mark, the notices newest first as cards (picture or badge,
 * count, time, a close mark on hover), and a footer with the settings gear and the licence clock.
 * Collapsed, it is a strip that unfolds on a click. Every action goes back to the sidebar (open,
 * dismiss, clear, settings, size, payment, fireworks); the panel keeps only its scroll and hover
 * state. The festive themes add their art: the 2027 skyline with its countdown and the fireworks
 * switch for New Year, the pine and the ribbon for Noel. Hints and the clock's countdown show in
 * owner-drawn tips in the theme's tip colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrateTra
{
    internal class NoticePanel : Form
    {
        private const int WsExToolWindow = 0x80;
        private const int HintMs = 4000;
        private const TextFormatFlags Line = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        private const TextFormatFlags Middle = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        // What the mouse can be over, besides a notice.
        private const string Gear = "gear", Clock = "clock", Clear = "clear", Fire = "fire", Tree = "tree", Strip = "strip";

        private readonly Sidebar bar;
        private readonly float scale;
        private readonly Font bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        private readonly Font body = new Font("Segoe UI", 8.5f);
        private readonly Font small = new Font("Segoe UI", 7f);
        private readonly Font icon = new Font("Segoe UI Symbol", 11f);
        private readonly ToolTip tips = new ToolTip();      // names what the mouse is over
        private readonly ToolTip say = new ToolTip();       // Hint
        /// <summary>Repaints the 2027 countdown once a second while the New Year theme is on.</summary>
        private readonly System.Windows.Forms.Timer second = new System.Windows.Forms.Timer();
        private readonly BachDang art = new BachDang();
        private readonly Pine pine;
        /// <summary>Each card as last painted, so a click finds the notice under it.</summary>
        private readonly List<KeyValuePair<Rectangle, Notice>> cards = new List<KeyValuePair<Rectangle, Notice>>();
        private int scroll;
        /// <summary>A Notice or one of the area names above; a click needs the same one at press and release.</summary>
        private object hover, pressed;
        private bool overClose;
        private string said;                                // the hint on show, for its size

        public NoticePanel(Sidebar bar)
        {
            this.bar = bar;
            scale = bar.Px(1000) / 1000f;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Current.Back;
            DoubleBuffered = true;
            ResizeRedraw = true;
            pine = new Pine(delegate { if (Theme.Current.Noel && !bar.NoticeCollapsed) Invalidate(TreeArea); });
            second.Interval = 1000;
            second.Tick += delegate { if (Visible && !bar.NoticeCollapsed) Invalidate(new Rectangle(0, FooterTop - Px(12), Width, Px(12))); };
            foreach (ToolTip t in new[] { tips, say })
            {
                // The panel shows without taking the focus, and an inactive window shows tips only with ShowAlways.
                t.ShowAlways = true;
                t.OwnerDraw = true;
                t.Popup += delegate(object o, PopupEventArgs e) { e.ToolTipSize = TipSize(o == say ? said : tips.GetToolTip(e.AssociatedControl), o == say); };
                t.Draw += DrawTip;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                // A tool window has no Alt+Tab entry of its own.
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExToolWindow;
                return parameters;
            }
        }

        private int Px(int v) { return bar.Px(v); }

        internal void Place(Rectangle r)
        {
            // Placed before it shows, so it never flashes at a default spot.
            if (Bounds != r) Bounds = r;
            if (!Visible) Show(bar);
        }

        // ------------------------------------------------------------ layout

        /// <summary>Half width and the strip put the gear and the clock one above the other.</summary>
        private bool Stacked { get { return bar.NoticeCollapsed || bar.NoticeNarrow; } }
        private int FootRow { get { return Px(24); } }
        private int FooterTop { get { return Height - (Stacked ? 2 : 1) * FootRow; } }
        private int CardHeight { get { return Px(58); } }

        internal Rectangle GearArea
        {
            get
            {
                return Stacked ? new Rectangle((Width - FootRow) / 2, Height - FootRow, FootRow, FootRow)
                    : new Rectangle(Px(6), Height - FootRow, FootRow, FootRow);
            }
        }

        internal Rectangle ClockArea
        {
            get
            {
                int w = Math.Min(Width - Px(4), Px(40));
                return Stacked ? new Rectangle((Width - w) / 2, Height - 2 * FootRow, w, FootRow)
                    : new Rectangle(Width - Px(6) - w, Height - FootRow, w, FootRow);
            }
        }

        private Rectangle Header { get { return new Rectangle(0, 0, Width, Px(30)); } }

        /// <summary>The Noel ribbon under the header, with its bow in the middle.</summary>
        private Rectangle Ribbon { get { return new Rectangle(0, Header.Bottom, Width, Theme.Current.Noel ? Px(8) : 0); } }

        private Rectangle ClearArea
        {
            get
            {
                int w = bar.NoticeNarrow ? Px(22) : Px(52);
                return new Rectangle(Width - Px(4) - w, Header.Y + Px(4), w, Px(22));
            }
        }

        private Rectangle FireArea { get { return new Rectangle(ClearArea.X - Px(24), ClearArea.Y, Px(22), Px(22)); } }

        private Rectangle TreeArea
        {
            get
            {
                int w = Px(72), h = Px(84);
                return new Rectangle(bar.NoticeNarrow ? (Width - w) / 2 : Width - w - Px(6), FooterTop - h - Px(4), w, h);
            }
        }

        /// <summary>
        /// The cards end above the season's art: the skyline's title for New Year, the pine for
        /// Noel, else just above the footer.
        /// </summary>
        private Rectangle ListArea
        {
            get
            {
                int bottom = FooterTop - Px(4);
                if (Theme.Current.NewYear)
                {
                    BachDangLayout lay = BachDang.Measure(Width, Height, bar.NoticeNarrow, scale);
                    if (lay.Valid) bottom = (int)lay.TitleTop;
                }
                else if (Theme.Current.Noel) bottom = TreeArea.Top;
                return Rectangle.FromLTRB(0, Ribbon.Bottom, Width, Math.Max(Ribbon.Bottom, bottom));
            }
        }

        // ------------------------------------------------------------ painting

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme t = Theme.Current;
            if (bar.NoticeCollapsed) DrawStrip(g, t);
            else
            {
                if (t.NewYear) DrawNewYear(g, t);
                if (t.Noel) pine.Draw(g, TreeArea);
                DrawCards(g, t);
                DrawHeader(g, t);
                if (t.Noel)
                {
                    Rectangle band = Ribbon;
                    Gift.Band(g, band);
                    Gift.Bow(g, Width / 2f, band.Y + band.Height / 2f, 0.22f * scale);
                }
            }
            DrawGear(g, t);
            DrawBattery(g, t);
            // The seam against the docked window.
            using (Pen seam = new Pen(t.Line)) g.DrawLine(seam, 0, 0, 0, Height);
        }

        private void DrawNewYear(Graphics g, Theme t)
        {
            // The skyline sits at the bottom of the panel and the fireworks layer burst above it;
            // the countdown line goes between the art and the footer.
            art.Draw(g, Width, Height, bar.NoticeNarrow, scale);
            string left = bar.NoticeNarrow ? BachDang.CountdownDigits(DateTime.Now) : BachDang.CountdownText(DateTime.Now);
            if (left.Length == 0) left = BachDang.CountdownText(DateTime.Now);
            TextRenderer.DrawText(g, left, small, new Rectangle(0, FooterTop - Px(12), Width, Px(12)), t.Link, Middle | TextFormatFlags.EndEllipsis);
        }

        private void DrawHeader(Graphics g, Theme t)
        {
            Rectangle h = Header;
            int x = Px(8);
            int unseen = bar.UnseenCount;
            if (unseen > 0) x = Pill(g, unseen, x, h.Y + h.Height / 2, t.CardMark) + Px(5);
            int right = bar.Notices.Count > 0 ? ClearArea.Left : Width - Px(4);
            if (t.NewYear) right = FireArea.Left;
            // Half width has room for the count and the marks only.
            if (!bar.NoticeNarrow)
                TextRenderer.DrawText(g, "Thông báo mới", bold, new Rectangle(x, h.Y, Math.Max(0, right - x - Px(2)), h.Height), t.Text, Line);
            if (bar.Notices.Count > 0)
                TextRenderer.DrawText(g, bar.NoticeNarrow ? "✕" : "Xóa hết", body, ClearArea,
                    Equals(hover, Clear) ? t.Strong : t.Icon, Middle);
            if (t.NewYear) DrawFireSwitch(g, t);
        }

        // Eight rays round a spark: bright while the fireworks are on.
        private void DrawFireSwitch(Graphics g, Theme t)
        {
            Rectangle a = FireArea;
            Color ink = !bar.FireworksOn ? t.IconOff : Equals(hover, Fire) ? t.Strong : t.Link;
            float cx = a.X + a.Width / 2f, cy = a.Y + a.Height / 2f, inner = Px(3), outer = Px(8);
            using (Pen p = new Pen(ink, Math.Max(1f, 1.4f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                for (int k = 0; k < 8; k++)
                {
                    double angle = k * Math.PI / 4;
                    float dx = (float)Math.Cos(angle), dy = (float)Math.Sin(angle);
                    g.DrawLine(p, cx + dx * inner, cy + dy * inner, cx + dx * outer, cy + dy * outer);
                }
        }

        private void DrawCards(Graphics g, Theme t)
        {
            Rectangle area = ListArea;
            List<Notice> list = bar.Notices;
            cards.Clear();
            // Rows that went away can leave the scroll past the end, so it is clamped on every paint.
            scroll = Math.Max(0, Math.Min(scroll, list.Count * CardHeight - area.Height));
            if (list.Count == 0)
            {
                TextRenderer.DrawText(g, "Chưa có thông báo mới", body, new Rectangle(area.X, area.Y + Px(12), area.Width, Px(40)),
                    t.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                return;
            }
            GraphicsState state = g.Save();
            g.SetClip(area);
            for (int i = 0; i < list.Count; i++)
            {
                Rectangle r = new Rectangle(area.X, area.Y + i * CardHeight - scroll, area.Width, CardHeight);
                if (r.Bottom <= area.Top) continue;
                if (r.Top >= area.Bottom) break;
                cards.Add(new KeyValuePair<Rectangle, Notice>(r, list[i]));
                DrawCard(g, t, list[i], Card(r));
            }
            g.Restore(state);
        }

        private Rectangle Card(Rectangle row) { return Rectangle.Inflate(row, -Px(6), -Px(3)); }
        private Rectangle CloseOf(Rectangle card) { return new Rectangle(card.Right - Px(22), card.Y + Px(3), Px(19), Px(19)); }

        private void DrawCard(Graphics g, Theme t, Notice n, Rectangle c)
        {
            bool over = ReferenceEquals(hover, n);
            Theme.Block(g, c, n.Seen ? t.Card : t.CardNew, Px(8), scale, over);
            if (!n.Seen)
                using (Brush mark = new SolidBrush(t.CardMark)) g.FillRectangle(mark, c.X + Px(2), c.Y + Px(9), Px(3), c.Height - Px(18));

            Account a = bar.AccountOf(n.Key);
            string name = a != null ? a.Name : n.Key;
            // A group folds several chats of the account, so it is named after the account.
            string title = n.Grouped || n.Chat == null ? name : n.Chat;
            bool narrow = bar.NoticeNarrow;
            int size = narrow ? Px(28) : Px(34);
            Rectangle picture = narrow ? new Rectangle(c.X + Px(8), c.Y + Px(5), size, size)
                : new Rectangle(c.X + Px(10), c.Y + (c.Height - size) / 2, size, size);
            DrawPicture(g, t, n, a, picture);
            Color head = n.Seen ? t.CardSeen : t.CardText;

            if (narrow)
            {
                // Room for the picture, the count and one line of name only.
                if (n.Count > 1) Pill(g, n.Count, picture.Right + Px(4), picture.Y + Px(9), t.CardMark);
                TextRenderer.DrawText(g, title, small, new Rectangle(c.X + Px(6), c.Bottom - Px(16), c.Width - Px(10), Px(14)), head, Line);
            }
            else
            {
                int x = picture.Right + Px(8), right = c.Right - Px(8);
                int time = Px(38);
                Rectangle top = new Rectangle(x, c.Y + Px(6), right - x, Px(18));
                TextRenderer.DrawText(g, title, bold, new Rectangle(top.X, top.Y, top.Width - time, top.Height), head, Line);
                if (!over)
                    TextRenderer.DrawText(g, When(n.At), small, new Rectangle(right - time, top.Y, time, top.Height), t.CardTime,
                        Line | TextFormatFlags.Right);
                int textRight = right;
                if (n.Count > 1) textRight = right - Px(4) - PillWidth(n.Count);
                TextRenderer.DrawText(g, n.Text ?? "", body, new Rectangle(x, c.Y + Px(26), textRight - x, Px(18)), t.CardBody, Line);
                if (n.Count > 1) Pill(g, n.Count, textRight + Px(4), c.Y + Px(35), t.CardMark);
            }
            if (over)
                TextRenderer.DrawText(g, "✕", body, CloseOf(c), overClose ? Color.FromArgb(200, 48, 58) : t.CardTime, Middle);
        }

        // The sender's picture from the popup, else the account's own, else its initials; the Zalo
        // badge sits on its corner.
        private void DrawPicture(Graphics g, Theme t, Notice n, Account a, Rectangle r)
        {
            Bitmap face = n.Picture ?? (a == null ? null : a.CustomAvatar ?? a.AutoAvatar);
            if (face != null) Images.DrawShaped(g, face, r, r.Width / 2);
            else
            {
                using (Brush b = new SolidBrush(t.Accent)) g.FillEllipse(b, r);
                TextRenderer.DrawText(g, a != null ? a.Initials : "?", bold, r, Color.White, Middle);
            }
            if (n.Badge == null || n.Badge.Height == 0) return;
            int h = Px(16), w = Math.Min(Px(30), n.Badge.Width * h / n.Badge.Height);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(n.Badge, new Rectangle(r.Right - w + Px(4), r.Y - Px(3), w, h));
        }

        private static string When(DateTime at)
        {
            return at.Date == DateTime.Today ? at.ToString("HH:mm") : at.ToString("dd/MM");
        }

        private static string PillText(int count) { return count > 99 ? "99+" : count.ToString(); }

        private int PillWidth(int count)
        {
            return Math.Max(Px(18), TextRenderer.MeasureText(PillText(count), small, Size.Empty, TextFormatFlags.NoPadding).Width + Px(8));
        }

        // A rounded count at x, centred on y; returns its right edge.
        private int Pill(Graphics g, int count, int x, int y, Color fill)
        {
            Rectangle r = new Rectangle(x, y - Px(8), PillWidth(count), Px(16));
            using (GraphicsPath path = Images.RoundRect(r, Px(8)))
            using (Brush b = new SolidBrush(fill))
                g.FillPath(b, path);
            TextRenderer.DrawText(g, PillText(count), small, r, Color.White, Middle);
            return r.Right;
        }

        // The collapsed strip: the unseen count and the title written downwards.
        private void DrawStrip(Graphics g, Theme t)
        {
            if (Equals(hover, Strip))
                using (Brush b = new SolidBrush(t.Hover)) g.FillRectangle(b, 0, 0, Width, FooterTop);
            int y = Px(8);
            int unseen = bar.UnseenCount;
            if (unseen > 0)
            {
                Pill(g, unseen, (Width - PillWidth(unseen)) / 2, y + Px(8), t.CardMark);
                y += Px(24);
            }
            // Turned a quarter round, so the title reads downwards along the strip.
            GraphicsState turned = g.Save();
            g.TranslateTransform(Width / 2f, y);
            g.RotateTransform(90);
            using (StringFormat middle = new StringFormat { LineAlignment = StringAlignment.Center })
            using (Brush ink = new SolidBrush(t.Text))
                g.DrawString("Thông báo mới", bold, ink, new RectangleF(0, -Width / 2f, Math.Max(0, FooterTop - y), Width), middle);
            g.Restore(turned);
        }

        private void DrawGear(Graphics g, Theme t)
        {
            TextRenderer.DrawText(g, "⚙", icon, GearArea, Equals(hover, Gear) ? t.Strong : t.Icon, Middle);
        }

        // The licence as a battery: full and marked ∞ while unlimited, empty and crossed when
        // banned, otherwise filled with the share of a paid period left, turning to warning and
        // then red as the time runs short.
        private void DrawBattery(Graphics g, Theme t)
        {
            Rectangle a = ClockArea;
            int tip = Px(3), h = Px(12), w = Math.Min(a.Width - Px(4) - tip, Px(28));
            Rectangle shell = new Rectangle(a.X + (a.Width - w - tip) / 2, a.Y + (a.Height - h) / 2, w, h);
            Color ink = Equals(hover, Clock) ? t.Strong : t.Icon;
            TimeSpan left = bar.TimeLeft;
            Color fill = bar.Banned || (!bar.Unlimited && left.TotalDays < 1) ? t.Bad
                : !bar.Unlimited && left.TotalDays < License.TrialDays ? t.Warn : t.Good;
            using (Pen p = new Pen(ink, Math.Max(1f, 1.2f * scale)))
            using (GraphicsPath path = Images.RoundRect(shell, Px(3)))
                g.DrawPath(p, path);
            using (Brush b = new SolidBrush(ink)) g.FillRectangle(b, shell.Right, shell.Y + h / 3, tip, h - 2 * (h / 3));
            int inner = (int)Math.Round((shell.Width - Px(4)) * bar.BatteryLevel);
            if (inner > 0)
                using (Brush b = new SolidBrush(fill)) g.FillRectangle(b, shell.X + Px(2), shell.Y + Px(2), inner, shell.Height - Px(4));
            if (bar.Unlimited) TextRenderer.DrawText(g, "∞", small, shell, t.Back, Middle);
            else if (bar.Banned) TextRenderer.DrawText(g, "✕", small, shell, t.Bad, Middle);
        }

        // ------------------------------------------------------------ tips

        private Size TipSize(string text, bool hint)
        {
            Size s = TextRenderer.MeasureText(text ?? "", hint ? body : small);
            return new Size(s.Width + Px(16), s.Height + Px(10));
        }

        private void DrawTip(object sender, DrawToolTipEventArgs e)
        {
            Theme t = Theme.Current;
            using (Brush back = new SolidBrush(t.TipBack)) e.Graphics.FillRectangle(back, e.Bounds);
            using (Pen edge = new Pen(t.TipEdge)) e.Graphics.DrawRectangle(edge, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, sender == say ? body : small, e.Bounds, t.TipText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        private string ClockText
        {
            get
            {
                string state = bar.Banned ? "Máy đã bị khóa" : bar.Unlimited ? "Đang dùng không giới hạn" : "Còn lại: " + bar.Countdown;
                return state + "\nMã máy: " + bar.MachineCode + "\nBấm để mở bảng gia hạn";
            }
        }

        private string TipFor(object at)
        {
            if (Equals(at, Clock)) return ClockText;
            if (Equals(at, Gear)) return "Cài đặt";
            if (Equals(at, Clear)) return "Xóa hết thông báo";
            if (Equals(at, Fire)) return bar.FireworksOn ? "Tắt pháo hoa" : "Bật pháo hoa";
            if (Equals(at, Strip)) return "Mở ô thông báo";
            return null;
        }

        /// <summary>
        /// A short message near the top of the panel for a few seconds; on the bar when the panel
        /// is not on screen. Its right edge keeps to the panel's, so a narrow panel at the screen
        /// edge pushes it left over the docked window.
        /// </summary>
        internal void Hint(string text)
        {
            said = text;
            if (!Visible)
            {
                say.Show(text, bar, Px(8), Px(34), HintMs);
                return;
            }
            say.Show(text, this, Math.Min(Px(8), Width - Px(8) - TipSize(text, true).Width), Ribbon.Bottom + Px(4), HintMs);
        }

        /// <summary>The clock's picture and, while the mouse is on it, its countdown.</summary>
        internal void RefreshBattery()
        {
            Invalidate(ClockArea);
            if (Equals(hover, Clock)) tips.SetToolTip(this, ClockText);
        }

        /// <summary>
        /// Follows the New Year theme: the countdown ticks only while it is on, and its art is
        /// let go when it is off.
        /// </summary>
        internal void SyncNewYear()
        {
            if (Theme.Current.NewYear) second.Start();
            else
            {
                second.Stop();
                art.ClearCache();
            }
            Invalidate();
        }

        // ------------------------------------------------------------ mouse

        private object HitAt(Point p, out bool onClose)
        {
            onClose = false;
            if (GearArea.Contains(p)) return Gear;
            if (ClockArea.Contains(p)) return Clock;
            if (bar.NoticeCollapsed) return p.Y < FooterTop ? Strip : null;
            if (bar.Notices.Count > 0 && ClearArea.Contains(p)) return Clear;
            if (Theme.Current.NewYear && FireArea.Contains(p)) return Fire;
            if (!ListArea.Contains(p)) return Theme.Current.Noel && TreeArea.Contains(p) ? Tree : null;
            foreach (KeyValuePair<Rectangle, Notice> row in cards)
            {
                // A row removed since the last paint is no longer there to click.
                if (!row.Key.Contains(p) || !bar.Notices.Contains(row.Value)) continue;
                onClose = CloseOf(Card(row.Key)).Contains(p);
                return row.Value;
            }
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool onClose;
            object at = HitAt(e.Location, out onClose);
            Cursor = at == null ? Cursors.Default : Cursors.Hand;
            if (Equals(at, hover) && onClose == overClose) return;
            hover = at;
            overClose = onClose;
            tips.SetToolTip(this, TipFor(at));
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover == null) return;
            hover = null;
            overClose = false;
            tips.SetToolTip(this, null);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            bool onClose;
            pressed = e.Button == MouseButtons.Left ? HitAt(e.Location, out onClose) : null;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool onClose;
            object at = HitAt(e.Location, out onClose);
            bool clicked = at != null && Equals(at, pressed) && e.Button == MouseButtons.Left;
            pressed = null;
            if (!clicked) return;
            Notice n = at as Notice;
            if (n != null)
            {
                if (onClose) bar.DismissNotice(n);
                else bar.OpenNotice(n);
            }
            else if (Equals(at, Gear)) bar.ShowNoticeSettings(this, new Point(GearArea.Right, GearArea.Top));
            else if (Equals(at, Clock)) bar.TogglePay();
            else if (Equals(at, Clear)) bar.ClearNotices();
            else if (Equals(at, Fire)) bar.ToggleFireworks();
            else if (Equals(at, Tree)) pine.Shake();
            else if (Equals(at, Strip)) bar.NextNoticeSize();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Half a card per notch; the paint clamps it to the list.
            scroll -= Math.Sign(e.Delta) * CardHeight / 2;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                second.Dispose();
                tips.Dispose();
                say.Dispose();
                art.Dispose();
                pine.Dispose();
                foreach (Font f in new[] { bold, body, small, icon }) f.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
