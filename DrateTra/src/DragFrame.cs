/*
 * Draws a drag outline as a borderless, top-most form cut by a Region into a hollow ring. The
 * constructor sets its colour from Theme.Current.Accent, CreateParams adds the extended styles
 * that keep it out of input and activation, and Outline reshapes, moves and shows it for each
 * rectangle passed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrateTra
{
    // The frame drawn while a panel is dragged. It never takes input or focus:
    // WS_EX_TRANSPARENT plus WS_EX_NOACTIVATE, and it only exists during the drag.
    class DragFrame : Form
    {
        private const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
        private const uint SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
        private readonly int line;
        private Rectangle shown;
        public DragFrame(int line)
        {
            this.line = line;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Scaling is off so line and the rectangles given to Outline are used as raw pixels.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Current.Accent;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return p;
            }
        }

        // One hollow ring, divided at the bar and, if present, at the notice column.
        public void Outline(Rectangle unit, int barWidth, int noticeWidth)
        {
            // The drag ticks often and outlines the same cell on nearly every tick;
            // rebuilding and replacing the region regardless redraws the ring for nothing.
            if (Visible && unit == shown) return;
            shown = unit;
            Region ring = new Region(new Rectangle(Point.Empty, unit.Size));
            int left = barWidth - line / 2, right = noticeWidth > 0
                ? unit.Width - noticeWidth - line / 2 : unit.Width - line;
            ring.Exclude(Rectangle.FromLTRB(line, line, left, unit.Height - line));
            ring.Exclude(Rectangle.FromLTRB(left + line, line, right, unit.Height - line));
            if (noticeWidth > 0) ring.Exclude(Rectangle.FromLTRB(right + line, line, unit.Width - line, unit.Height - line));
            // The new region is assigned before the old one is disposed, so the form never holds a
            // disposed region.
            Region old = Region; Region = ring;
            if (old != null) old.Dispose();
            // Move to the whole unit rectangle so the ring cannot drift.
            Win.SetWindowPos(Handle, IntPtr.Zero, unit.X, unit.Y, unit.Width, unit.Height, SWP_NOACTIVATE | SWP_NOZORDER);
            // Show comes after positioning, so the first appearance is already at the unit's
            // place.
            if (!Visible) Show();
        }
    }
}
