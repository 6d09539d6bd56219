/*
 * Shows the renewal popup: a white card with the bank QR code and account, the price, the transfer
 * note built from the machine code, the time left and a payment status line, or, in the banned
 * build, only a contact button and the machine code. Two thread-pool jobs do the network work:
 * FetchQr gets the payment details and QR image, and Ask syncs the license report. Both hand their
 * results back through Later, so fields are only written on the UI thread. A one-second timer
 * drives the retries and repaints the countdown, and the loading and asking flags keep at most one
 * of each job in flight.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DrateTra
{
    internal class PayWindow : PopupCard
    {
        /// <summary>
        /// Seconds between server checks during the first ten minutes the popup is open.
        /// </summary>
        private const int AskEvery = 5;
        private const TextFormatFlags Line = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        private readonly Sidebar bar;
        private readonly string reason;
        private readonly Rectangle card;
        /// <summary>
        /// Runs on the UI thread, so its tick handler can read and write the fields below without
        /// locking.
        /// </summary>
        private readonly System.Windows.Forms.Timer second = new System.Windows.Forms.Timer();
        private PayInfo info;
        private Bitmap qr;
        /// <summary>
        /// Status text drawn under the footer lines; it is empty when billing is not configured.
        /// </summary>
        private string state;
        /// <summary>
        /// Once a payment has been seen this stays true, so later failures or waiting messages
        /// never replace the success text.
        /// </summary>
        private bool good;
        /// <summary>
        /// True while a FetchQr job is outstanding; it blocks CodeChanged and the timer from
        /// starting a second one.
        /// </summary>
        private bool loading;
        private bool asking;
        private int ticks;
        /// <summary>
        /// Whether the last copy to the clipboard worked; it only matters while copiedUntil lies in
        /// the future.
        /// </summary>
        private bool copied;
        private DateTime copiedUntil;

        // The banned build has no card and no QR, only the admin link.
        internal readonly bool ForBan;

        public PayWindow(Sidebar bar, float scale, string reason) : base(scale)
        {
            this.bar = bar;
            this.reason = reason;

            // Read once, so the layout chosen here stays fixed even if the ban state changes while
            // the popup is open.
            ForBan = bar.Banned;
            card = new Rectangle(S(25), S(86), S(300), S(330));
            if (ForBan)
            {
                SetSize(S(350), S(204));
                Link = new Rectangle(S(75), S(108), Width - S(150), S(38));
            }
            else
            {
                // Unscaled, the card ends at 86 + 330 = 416, so the window is 592 tall; the footer
                // text ends at 416 + 114, just above the copy line at +116 and the link at +142.
                SetSize(S(350), card.Bottom + S(176));
                Link = new Rectangle(S(20), card.Bottom + S(142), Width - S(40), S(22));
            }
            PlaceCopy();
            // Starting as true when OnShown is about to fetch makes the first paint say the QR is
            // loading rather than that it failed.
            loading = Billing.Configured && !ForBan;
            state = Billing.Configured ? "Đang chờ thanh toán… (tự cộng ngày khi nhận được)" : "";

            second.Interval = 1000;
            // Asks the server every five seconds for the first ten minutes,
            // then every thirty, retrying the QR while there is none. The
            // countdown is repainted every second.
            second.Tick += delegate
            {
                // ticks is incremented before the comparison, so second 595 asks (595 % 5), second
                // 599 does not, second 600 switches to the thirty-second step and asks, and the
                // next ask is at 630.
                if (++ticks % (ticks < 600 ? AskEvery : 30) == 0)
                {
                    if (qr == null && !loading && !ForBan)
                        FetchQr();
                    Ask();
                }
                Invalidate();
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Without billing, only the countdown needs the timer; Ask would return at once
            // anyway.
            if (!Billing.Configured)
            {
                second.Start();
                return;
            }
            if (!ForBan)
                FetchQr();
            Ask();
            second.Start();
        }

        // A control that no longer exists has nothing to paint and hosts no
        // thread, so a background job that finishes after the window was
        // closed can simply be thrown away.
        private void Later(MethodInvoker back)
        {
            try
            {
                // The check and the call are not atomic: the handle can still be destroyed in
                // between, and BeginInvoke then throws the exception caught below.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(back);
            }
            catch (InvalidOperationException) { }
        }

        // The copy button sits on the machine code line. Where that line
        // ends depends on how wide the font draws, so the button is measured
        // from the text it copies and placed around it.
        private void PlaceCopy()
        {
            using (Font plain = new Font("Segoe UI", 9f))
            {
                // Text width plus a 6 px gap plus the 14 px icon; DrawCopyLine uses the same gap
                // and icon size, so the two must change together.
                int words = TextWidth(MachineLine, plain) + S(6) + S(14);
                // The button is centred on the window and padded by 6 px on each side, which is
                // why DrawCopyLine starts the text at Copy.X + S(6).
                Copy = new Rectangle((Width - words) / 2 - S(6), ForBan ? S(164) : card.Bottom + S(116),
                    words + S(12), S(22));
            }
        }

        private void FetchQr()
        {
            loading = true;
            // Captured on the UI thread so the result can be matched against the code that was
            // current when the request started.
            string code = bar.MachineCode;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PayInfo got = Billing.Info();
                // image is only built when got is not null, so a non-null qr always comes with a
                // non-null info, and Draw relies on that.
                Bitmap image = got == null ? null : Billing.Qr(got, code);
                Later(delegate
                {
                    // The code changed while the request ran, so the QR is
                    // asked for again with the new one.
                    if (code != bar.MachineCode)
                    {
                        if (image != null)
                            image.Dispose();
                        // loading stays true through the retry, so the timer and CodeChanged do
                        // not start a parallel fetch.
                        FetchQr();
                        return;
                    }
                    loading = false;
                    // A failed fetch leaves qr null and loading false, which lets the next timer
                    // step try again.
                    info = got;
                    if (qr != null)
                        qr.Dispose();
                    qr = image;
                    Invalidate();
                });
            });
        }

        internal void CodeChanged()
        {
            if (qr != null) qr.Dispose();
            qr = null;
            PlaceCopy();
            // If a fetch is already running, FetchQr notices the new code when that fetch returns
            // and fetches again.
            if (Billing.Configured && !loading && !ForBan) FetchQr();
            Invalidate();
        }

        private void Ask()
        {
            // The report is taken from the sidebar on the UI thread, before the job starts; the
            // flag keeps syncs from overlapping when the server is slow.
            if (asking || !Billing.Configured) return;
            asking = true;
            Report report = bar.LicenseReport();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ServerNews news = Billing.Sync(report);
                Later(delegate
                {
                    asking = false;
                    if (news == null)
                    {
                        if (!good)
                            state = "Chưa kết nối được máy chủ, đang thử lại…";
                    }
                    else
                    {
                        // ApplyNews returns the number of days added; zero means the server
                        // answered but no new payment arrived.
                        int added = bar.ApplyNews(news);
                        if (added > 0)
                        {
                            good = true;
                            state = "✔ Đã nhận thanh toán: +" + added + " ngày";
                        }
                        else if (!good)
                        {
                            state = "Đang chờ thanh toán… (tự cộng ngày khi nhận được)";
                        }
                    }
                    Invalidate();
                });
            });
        }

        // Only the admin link, the two lines above it and the machine code.
        private void DrawBan(Graphics g)
        {
            using (Font head = new Font("Segoe UI", 12f, FontStyle.Bold))
            using (Font soft = new Font("Segoe UI", 9f))
            using (Font label = new Font("Segoe UI", 10f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "Máy này đã bị khóa", head, new Rectangle(0, S(14), Width, S(30)),
                    Theme.Current.Bad, BackColor, Middle);
                TextRenderer.DrawText(g, "Chỉ còn dùng được Zalo chính và Messenger.\nLiên hệ admin để được mở.",
                    soft, new Rectangle(S(20), S(52), Width - S(40), S(40)), Theme.Current.Soft, BackColor, Wrapped);

                // The two themes that do not follow the accent get their own fill.
                Color fill = Theme.Current.Flat ? Color.FromArgb(38, 108, 220)
                    : Theme.Current.Noel ? Color.FromArgb(24, 112, 66) : Theme.Current.Accent;
                using (Brush brush = new SolidBrush(fill))
                using (GraphicsPath path = Images.RoundRect(Link, S(9)))
                    g.FillPath(brush, path);
                TextRenderer.DrawText(g, "Liên hệ admin…", label, Link, Color.White, fill, Middle);
                DrawCopyLine(g, soft, Theme.Current.Soft);
            }
        }

        protected override void Draw(Graphics g)
        {
            if (ForBan)
            {
                DrawBan(g);
                return;
            }

            Theme t = Theme.Current;
            Color soft = t.Soft;
            Color faint = t.Noel ? t.Muted : t.CardTime;

            using (Font head = new Font("Segoe UI", 11f, FontStyle.Bold))
            using (Font small = new Font("Segoe UI", 9f))
            using (Font price = new Font("Segoe UI", 12f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "Gia hạn DrateTra", head, new Rectangle(0, S(8), Width, S(30)),
                    t.Text, BackColor, Middle);
                TextRenderer.DrawText(g, reason, small, new Rectangle(S(20), S(40), Width - S(40), S(40)),
                    t.Warn, BackColor, Wrapped);

                using (GraphicsPath shape = Images.RoundRect(card, S(14)))
                    g.FillPath(Brushes.White, shape);

                if (qr != null)
                {
                    // The bottom 60 px of the card are left for the holder and account lines drawn
                    // at Bottom - 48 and Bottom - 28.
                    Rectangle area = new Rectangle(card.X + S(8), card.Y + S(8), card.Width - S(16), card.Height - S(60));
                    // The smaller ratio keeps the aspect: unscaled, the area is 284 x 270, so a
                    // 400 x 400 image scales by 0.675 to 270 x 270 and is centred 7 px in from the
                    // left.
                    double scale = Math.Min((double)area.Width / qr.Width, (double)area.Height / qr.Height);
                    int w = (int)(qr.Width * scale), h = (int)(qr.Height * scale);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(qr, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);

                    using (Font bank = new Font("Segoe UI", 9f, FontStyle.Bold))
                    {
                        // Dark text, since the card stays white in every theme.
                        Color dark = Color.FromArgb(28, 38, 60);
                        TextRenderer.DrawText(g, info.Holder, bank, new Rectangle(card.X, card.Bottom - S(48), card.Width, S(20)),
                            dark, Color.White, Middle);
                        TextRenderer.DrawText(g, info.Bank + " · " + info.Account, small,
                            new Rectangle(card.X, card.Bottom - S(28), card.Width, S(20)), dark, Color.White, Middle);
                    }
                }
                else
                {
                    string say = !Billing.Configured
                        ? "Chưa cài đặt thanh toán tự động.\n\nLiên hệ admin\ncontact.example/admin\nđể gia hạn."
                        : loading ? "Đang lấy mã QR…" : "Chưa lấy được mã QR.\nKiểm tra mạng, app sẽ thử lại.";
                    Rectangle inner = Rectangle.Inflate(card, -S(16), 0);
                    // The height is measured with a 1000 px limit so the wrapped block can be
                    // centred vertically in the card.
                    Size block = TextRenderer.MeasureText(say, small, new Size(inner.Width, 1000), Wrapped);
                    TextRenderer.DrawText(g, say, small, new Rectangle(inner.X, inner.Y + (inner.Height - block.Height) / 2,
                        inner.Width, block.Height), Color.FromArgb(90, 100, 125), Color.White, Wrapped);
                }

                int foot = card.Bottom + S(8);
                TextRenderer.DrawText(g, "12.000đ / 30 ngày", price, new Rectangle(0, foot, Width, S(26)),
                    t.Text, BackColor, Middle);
                // With a non-empty prefix the note is the prefix, a space and the machine code;
                // otherwise it is the machine code alone.
                string tag = info != null && info.Prefix.Length > 0 ? info.Prefix + " " + bar.MachineCode : bar.MachineCode;
                TextRenderer.DrawText(g, "Nội dung chuyển khoản: " + tag, small,
                    new Rectangle(0, foot + S(28), Width, S(20)), soft, BackColor, Middle);
                TextRenderer.DrawText(g, "Thời gian còn lại: " + bar.Countdown, small,
                    new Rectangle(0, foot + S(48), Width, S(20)), faint, BackColor, Middle);
                TextRenderer.DrawText(g, state, small, new Rectangle(S(8), foot + S(70), Width - S(16), S(36)),
                    good ? t.Good : faint, BackColor, Wrapped);
                DrawCopyLine(g, small, soft);

                using (Font under = new Font("Segoe UI", 9f, FontStyle.Underline))
                    TextRenderer.DrawText(g, "Liên hệ admin…", under, Link, t.Link, BackColor, Middle);
            }
        }

        private string MachineLine { get { return "Mã máy: " + bar.MachineCode; } }

        private static int TextWidth(string text, Font font)
        {
            return TextRenderer.MeasureText(text, font, Size.Empty, Line).Width;
        }

        // One line: the code with a small copy mark after it, or a tick and
        // "Đã chép" for two seconds after it is pressed.
        private void DrawCopyLine(Graphics g, Font plain, Color soft)
        {
            // copiedUntil starts at DateTime.MinValue, so nothing is shown as copied until OnCopy
            // runs.
            bool done = DateTime.Now < copiedUntil;
            // A failed copy shows a warning for the same two seconds instead.
            if (done && !copied)
            {
                TextRenderer.DrawText(g, "Chưa chép được, bấm lại", plain, new Rectangle(0, Copy.Y, Width, Copy.Height),
                    Theme.Current.Warn, BackColor, Middle);
                return;
            }

            Color ink = OverCopy ? Theme.Current.Strong : soft;
            int words = TextWidth(MachineLine, plain);
            int left = Copy.X + S(6);
            TextRenderer.DrawText(g, MachineLine, plain, new Rectangle(left, Copy.Y, words, Copy.Height),
                ink, BackColor, Line);

            // The icon sits 6 px after the text, vertically centred in the button, matching the
            // width PlaceCopy reserved.
            Rectangle a = new Rectangle(left + words + S(6), Copy.Y + (Copy.Height - S(14)) / 2, S(14), S(14));
            if (done)
            {
                Color green = Theme.Current.Good;
                using (Pen pen = new Pen(green, 2f * scale))
                {
                    pen.StartCap = pen.EndCap = LineCap.Round;
                    g.DrawLines(pen, new[]
                    {
                        new Point(a.X + S(2), a.Y + S(7)), new Point(a.X + S(6), a.Y + S(11)),
                        new Point(a.X + S(13), a.Y + S(3))
                    });
                }
                TextRenderer.DrawText(g, "Đã chép", plain, new Rectangle(a.Right + S(4), Copy.Y, S(80), Copy.Height),
                    green, BackColor, Line);
                return;
            }

            // Two overlapping sheets stand for copy.
            using (Pen pen = new Pen(OverCopy ? Theme.Current.Strong : (Theme.Current.Noel ? Theme.Current.Muted : Theme.Current.CardTime),
                1.4f * scale))
            using (GraphicsPath back = Images.RoundRect(new Rectangle(a.X + S(1), a.Y, S(9), S(10)), S(2)))
            using (GraphicsPath front = Images.RoundRect(new Rectangle(a.X + S(4), a.Y + S(3), S(9), S(10)), S(2)))
            using (Brush mask = new SolidBrush(BackColor))
            {
                g.DrawPath(pen, back);
                // Filling the front sheet with the background hides the part of the back outline
                // it covers, so the sheets appear stacked.
                g.FillPath(mask, front);
                g.DrawPath(pen, front);
            }
        }

        protected override void OnCopy()
        {
            // The flag records whether the copy worked.
            copied = Clip(bar.MachineCode);
            // Set after the attempt, whether it worked or not, so both the tick and the warning
            // last two seconds.
            copiedUntil = DateTime.Now.AddSeconds(2);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the timer stops its ticks, so no fetch or sync starts after the window
                // is gone; jobs already running are dropped by Later.
                second.Dispose();
                if (qr != null)
                    qr.Dispose();
                qr = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A static delegate rather than a method, so the clipboard call can be swapped out as a
        /// whole.
        /// </summary>
        internal static Func<string, bool> Clip = (string text) =>
        {
            // SetDataObject throws when another program still holds the
            // clipboard open after all its retries.
            try { Clipboard.SetDataObject(text, true, 3, 100); return true; }
            catch (ExternalException) { return false; }
        };
    }
}
