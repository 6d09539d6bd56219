/*
 * Base for borderless, topmost popup cards. A subclass sets the size through SetSize, which also
 * places the close button, paints its content in Draw, and marks the Link and Copy hit areas.
 * OnPaint then adds the close button and a border on top of that content. Mouse handling turns a
 * press and release into a click that copies, closes, or closes and then contacts the admin.
 * Moving more than a few scaled pixels with the button down hands the card to the system's
 * title-bar drag.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrateTra
{
    internal class PopupCard : Form
    {
        public const string AdminName = "facebook.com/page.admin";
        public const string AdminChat = "https://www.facebook.com/messages/t/page.admin";

        /// <summary>
        /// Multiplier for every layout size. S rounds a design value with it, e.g. at 1.25 S(28) is
        /// 35.
        /// </summary>
        protected readonly float scale;
        protected Rectangle Link = Rectangle.Empty;   // cac diem bam
        protected Rectangle Copy = Rectangle.Empty;
        /// <summary>
        /// Empty until SetSize runs, so the close button cannot be hit before then.
        /// </summary>
        Rectangle close;
        protected bool OverCopy;
        bool overClose;
        bool pressed;                // bat dau bam vao the, cho re chuot de keo
        Point pressedAt;

        protected int S(int v) { return (int)Math.Round(v * scale); }

        protected PopupCard(float scale)
        {
            this.scale = scale;
            Text = "DrateTra Messenger";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Current.Back;
            Font = new Font("Segoe UI", 9f);
            DoubleBuffered = true; TopMost = true; KeyPreview = true;
        }

        protected void SetSize(int width, int height)
        {
            ClientSize = new Size(width, height);
            // The close button is anchored to the top-right corner, 38 scaled units in from the
            // right edge.
            close = new Rectangle(width - S(38), S(10), S(28), S(26));
        }

        // Kenh admin; test override bang Environment
        public static string ChatUrl
        {
            // In test mode the environment value wins if it is set; otherwise the fixed admin chat
            // is used.
            get { return Paths.Test ? Environment.GetEnvironmentVariable("DRATETRA_CHAT") ?? AdminChat : AdminChat; }
        }

        // Mo trang chat admin bang trinh duyet mac dinh
        public static void OpenAdminPage()
        {
            try { Process.Start(ChatUrl); }
            catch (Exception e) { MessageBox.Show("Không mở được:\n" + e.Message + "\n\nNhắn Facebook " + AdminName, "DrateTra Messenger"); }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // The attributes are applied once the handle exists, and again whenever Windows Forms
            // recreates it.
            base.OnHandleCreated(e);
            int corners = 2;       // DWMWCP_ROUND quanh mep ngoai
            int borderColor = -2;  // DWMWA_COLOR_NONE: bo vien he thong
            Win.DwmSetWindowAttribute(Handle, 33, ref corners, 4);
            Win.DwmSetWindowAttribute(Handle, 34, ref borderColor, 4);
        }

        protected virtual void Draw(Graphics g) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Draw(g);

            Theme t = Theme.Current;
            // The close button turns red while hovered, and its glyph then turns white unless the
            // theme is flat.
            using (Brush b = new SolidBrush(overClose ? Color.FromArgb(200, 48, 58) : BackColor))
            using (GraphicsPath cross = Images.RoundRect(close, S(5))) g.FillPath(b, cross);
            TextRenderer.DrawText(g, "✕", Font, close,
                overClose && !t.Flat ? Color.White : t.Icon, Middle);

            // The border pen is at least 2 pixels wide and is inset by half its width, so the
            // whole stroke stays inside the window.
            float width = Math.Max(2, 2 * scale), inset = width / 2;
            Theme.Border(g, new RectangleF(inset, inset, Width - width, Height - width), width, S(8) - inset, S(8) - inset);
        }

        protected const TextFormatFlags Middle = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        protected const TextFormatFlags Wrapped = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

        protected virtual void OnCopy() { }       // lop con co nut copy thi ghi de

        void Hover(bool onClose, bool onCopy)
        {
            // Repaints only when a hover state actually changes, not on every mouse move.
            if (onClose == overClose && onCopy == OverCopy) return;
            overClose = onClose; OverCopy = onCopy; Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Hover(false, false); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool onClose = close.Contains(e.Location), onCopy = Copy.Contains(e.Location);
            Cursor = onClose || onCopy || Link.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            Hover(onClose, onCopy);
            // Moves within 5 scaled pixels of the press point keep the press a click. Beyond that,
            // the press is dropped and the drag begins.
            if (!pressed || (Math.Abs(e.X - pressedAt.X) <= S(5) && Math.Abs(e.Y - pressedAt.Y) <= S(5))) return;
            pressed = false;
            // Re chuot qua nguong thi keo cua so nhu keo thanh tieu de
            Win.ReleaseCapture();
            // Releasing capture and sending a caption button-down message makes Windows run its
            // own window-move loop.
            Win.SendMessage(Handle, Win.WM_NCLBUTTONDOWN, new IntPtr(Win.HT_CAPTION), IntPtr.Zero);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Presses on the close button don't start a drag; OnMouseUp recognizes them by
            // position instead.
            if (e.Button != MouseButtons.Left || close.Contains(e.Location)) return;
            pressed = true; pressedAt = e.Location;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // A release counts as a click if a press began on the card or the release lands on the
            // close button. A drag clears pressed, so its release does nothing.
            bool wasPressed = pressed || close.Contains(e.Location);
            pressed = false;
            if (!wasPressed) return;
            // Copy keeps the card open. Any other click closes it, including a click on empty card
            // space.
            if (Copy.Contains(e.Location)) { OnCopy(); return; }
            bool onLink = Link.Contains(e.Location);
            // Owner is read before Close. A link click goes through the owning Sidebar when there
            // is one, and otherwise straight to the browser.
            Sidebar owner = Owner as Sidebar;
            Close();
            if (!onLink) return;
            if (owner != null) owner.ContactAdmin(); else OpenAdminPage();
        }

        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Escape) Close(); }
    }
}
