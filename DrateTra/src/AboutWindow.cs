/*
 * The guide: a borderless window over the whole unit (bar, docked window, notice panel). It takes
 * a picture of the unit as it opens, shows it dimmed, and lights up each guide spot with a frame
 * in the spot's colour. Each spot's title and detail go in a label inside the words area (the
 * part between the bar and the panel): bar spots on its left side, panel spots on its right, at
 * the height the spot asks for, pushed apart when they would overlap, with a line to the spot.
 * The logo and a heading sit in the middle; on a narrow words area the labels of both sides and
 * the heading are kept apart too. A click or Esc closes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrateTra
{
    internal class AboutWindow : Form
    {
        private readonly float scale;
        private readonly Point origin;              // the unit's corner on screen
        private readonly Rectangle area;            // the words area, in this window's coordinates
        private readonly List<GuideSpot> spots;
        private readonly Bitmap logo;
        /// <summary>The unit as it looked when the guide opened; null when the screen could not be read.</summary>
        private readonly Bitmap shot;
        /// <summary>Where each spot's label goes, in the order of spots.</summary>
        private readonly Rectangle[] labels;
        /// <summary>Where the logo, the heading and how to close go.</summary>
        private readonly Rectangle heading;
        private readonly Font head = new Font("Segoe UI", 14f, FontStyle.Bold);
        private readonly Font bold = new Font("Segoe UI", 10f, FontStyle.Bold);
        private readonly Font body = new Font("Segoe UI", 9f);

        private const string Title = "Hướng dẫn sử dụng", HowToClose = "Bấm vào bất kỳ đâu hoặc nhấn Esc để đóng";

        private int S(int v) { return (int)Math.Round(v * scale); }

        public AboutWindow(float scale, Rectangle unit, Rectangle area, List<GuideSpot> spots, Bitmap logo)
        {
            this.scale = scale;
            this.spots = spots;
            this.logo = logo;
            origin = unit.Location;
            this.area = Local(area);
            Text = Title;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;
            DoubleBuffered = true;
            KeyPreview = true;
            Cursor = Cursors.Hand;
            Bounds = unit;
            shot = Snapshot(unit);
            labels = Arrange(out heading);
        }

        /// <summary>Spots and the words area arrive in screen coordinates.</summary>
        private Rectangle Local(Rectangle r)
        {
            r.Offset(-origin.X, -origin.Y);
            return r;
        }

        private static Bitmap Snapshot(Rectangle unit)
        {
            Bitmap picture = null;
            try
            {
                picture = new Bitmap(unit.Width, unit.Height);
                using (Graphics g = Graphics.FromImage(picture)) g.CopyFromScreen(unit.Location, Point.Empty, unit.Size);
                return picture;
            }
            // A locked desktop or an empty unit gives no picture; the guide is then drawn on black.
            catch (Win32Exception) { }
            catch (ArgumentException) { }
            if (picture != null) picture.Dispose();
            return null;
        }

        // Each label is sized to its words and aims at the spot's AimY height (its middle when
        // unset); Under puts the label below that height instead of around it. The heading's
        // block (logo, heading, how to close) aims a quarter down the words area. Blocks that
        // share columns would overlap when at the same height: those on one side always, and
        // on a narrow words area those of both sides and the heading. They are pushed down in
        // order of height, then back up from the bottom edge.
        private Rectangle[] Arrange(out Rectangle middle)
        {
            Rectangle[] boxes = new Rectangle[spots.Count + 1];
            for (int i = 0; i < spots.Count; i++)
            {
                GuideSpot s = spots[i];
                Size words = Words(s);
                Rectangle spot = Local(s.Area);
                int aim = s.AimY != 0 ? s.AimY - origin.Y : spot.Y + spot.Height / 2;
                int y = s.Under ? aim : aim - words.Height / 2;
                int x = s.Right ? area.Right - S(24) - words.Width : area.Left + S(24);
                boxes[i] = new Rectangle(x, y, words.Width, words.Height);
            }
            int size = S(72), wide = Math.Max(size, Math.Max(TextRenderer.MeasureText(Title, head).Width, TextRenderer.MeasureText(HowToClose, body).Width));
            boxes[spots.Count] = new Rectangle(area.X + (area.Width - wide) / 2, area.Y + area.Height / 4 - size / 2, wide, size + S(64));

            int gap = S(8);
            List<int> order = new List<int>();
            for (int i = 0; i < boxes.Length; i++) order.Add(i);
            order.Sort((a, b) => boxes[a].Y != boxes[b].Y ? boxes[a].Y.CompareTo(boxes[b].Y) : a.CompareTo(b));
            for (int k = 0; k < order.Count; k++)
            {
                int floor = gap;
                for (int j = 0; j < k; j++)
                    if (Across(boxes[order[j]], boxes[order[k]])) floor = Math.Max(floor, boxes[order[j]].Bottom + gap);
                if (boxes[order[k]].Y < floor) boxes[order[k]].Y = floor;
            }
            for (int k = order.Count - 1; k >= 0; k--)
            {
                int ceiling = Height - gap;
                for (int j = k + 1; j < order.Count; j++)
                    if (Across(boxes[order[j]], boxes[order[k]])) ceiling = Math.Min(ceiling, boxes[order[j]].Y - gap);
                if (boxes[order[k]].Bottom > ceiling) boxes[order[k]].Y = ceiling - boxes[order[k]].Height;
            }
            middle = boxes[spots.Count];
            Array.Resize(ref boxes, spots.Count);
            return boxes;
        }

        /// <summary>Two blocks share columns, so one has to go above the other.</summary>
        private static bool Across(Rectangle a, Rectangle b) { return a.Left < b.Right && b.Left < a.Right; }

        /// <summary>A wide spot's words may run longer before they wrap.</summary>
        private Size Words(GuideSpot s)
        {
            int most = S(s.Wide ? 300 : 220);
            Size title = TextRenderer.MeasureText(s.Title, bold, new Size(most, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            Size detail = TextRenderer.MeasureText(s.Detail, body, new Size(most, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return new Size(Math.Max(title.Width, detail.Width) + S(20), title.Height + detail.Height + S(14));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (shot != null) g.DrawImageUnscaled(shot, 0, 0);
            using (Brush dim = new SolidBrush(Color.FromArgb(shot != null ? 170 : 255, 10, 14, 24)))
                g.FillRectangle(dim, ClientRectangle);

            DrawHeading(g);
            for (int i = 0; i < spots.Count; i++) DrawSpot(g, spots[i], labels[i]);
        }

        // The logo, the heading and how to close, in the middle of the words area, at the
        // height Arrange left them.
        private void DrawHeading(Graphics g)
        {
            int size = S(72);
            int cx = area.X + area.Width / 2, y = heading.Y;
            if (logo != null) Images.DrawShaped(g, logo, new Rectangle(cx - size / 2, y, size, size), size * 6 / 25);
            TextRenderer.DrawText(g, Title, head, new Rectangle(area.X, y + size + S(10), area.Width, S(30)),
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, HowToClose, body, new Rectangle(area.X, y + size + S(42), area.Width, S(22)),
                Color.FromArgb(190, 198, 214), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        // The spot undimmed in its frame, the line from the label to the spot's near edge, and the
        // label: its title in the spot's colour over the detail in white.
        private void DrawSpot(Graphics g, GuideSpot s, Rectangle box)
        {
            Rectangle spot = Local(s.Area);
            if (shot != null)
            {
                Rectangle lit = Rectangle.Intersect(spot, new Rectangle(Point.Empty, shot.Size));
                g.DrawImage(shot, lit, lit, GraphicsUnit.Pixel);
            }
            Rectangle frame = Rectangle.Inflate(spot, S(3), S(3));
            int y = Math.Max(frame.Top, Math.Min(frame.Bottom, box.Y + box.Height / 2));
            Point near = new Point(s.Right ? frame.Left : frame.Right, y);
            Point from = new Point(s.Right ? box.Right : box.Left, box.Y + box.Height / 2);
            using (Pen pen = new Pen(s.Color, Math.Max(2f, 2f * scale)))
            using (GraphicsPath path = Images.RoundRect(frame, S(8)))
            using (Brush dot = new SolidBrush(s.Color))
            {
                g.DrawPath(pen, path);
                g.DrawLine(pen, from, near);
                g.FillEllipse(dot, near.X - S(4), near.Y - S(4), S(8), S(8));
            }

            using (GraphicsPath path = Images.RoundRect(box, S(8)))
            using (Brush back = new SolidBrush(Color.FromArgb(230, 24, 30, 44)))
            using (Pen edge = new Pen(s.Color, Math.Max(1f, scale)))
            {
                g.FillPath(back, path);
                g.DrawPath(edge, path);
            }
            Rectangle words = Rectangle.Inflate(box, -S(10), -S(7));
            int titleHeight = TextRenderer.MeasureText(s.Title, bold, new Size(words.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            TextRenderer.DrawText(g, s.Title, bold, new Rectangle(words.X, words.Y, words.Width, titleHeight), s.Color,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, s.Detail, body, new Rectangle(words.X, words.Y + titleHeight, words.Width, words.Height - titleHeight),
                Color.White, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Close();
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keys)
        {
            if (keys != Keys.Escape) return base.ProcessCmdKey(ref message, keys);
            Close();
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (shot != null) shot.Dispose();
                foreach (Font f in new[] { head, bold, body }) f.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
