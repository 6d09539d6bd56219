/*
 * Provides the thin edge windows that let the borderless sidebar be resized. Each Grip is an
 * owned, non-activating tool window on one side of the sidebar. At works out which edge or corner
 * the mouse is over, and that choice sets the cursor and is passed to the sidebar's BeginResize.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrateTra
{
    // A nearly invisible strip along one edge of the sidebar that shows the
    // resize cursor and starts a resize when pressed.
    internal class Grip : Form
    {
        private const int WsExToolWindow = 0x80;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;

        private readonly Sidebar bar;
        private readonly Edges side;
        /// <summary>
        /// Length in pixels at each end of the strip that counts as a corner.
        /// </summary>
        private readonly int corner;
        /// <summary>
        /// Last bounds applied, kept so that unchanged placements skip the native call.
        /// </summary>
        private Rectangle placed;

        public Grip(Sidebar bar, Edges side, int corner)
        {
            this.bar = bar;
            this.side = side;
            this.corner = corner;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;
            Opacity = 0.01;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // A tool window has no Alt+Tab entry, alongside the hidden taskbar button.
                parameters.ExStyle |= WsExToolWindow;
                return parameters;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // When LeaveFocus reports the message as handled, the default processing is skipped.
            if (bar.LeaveFocus(ref m))
                return;
            base.WndProc(ref m);
        }

        public void Place(Rectangle r)
        {
            if (!Visible)
            {
                Show(bar);
                // Cleared after showing so the first SetWindowPos always runs, whatever bounds
                // Show gave the window.
                placed = Rectangle.Empty;
            }
            if (r == placed) return;
            // Moves and sizes the strip without changing its stacking order or taking focus.
            Win.SetWindowPos(Handle, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, SwpNoZOrder | SwpNoActivate);
            placed = r;
        }

        private Edges At(Point p)
        {
            Edges result = side;
            if (side == Edges.Left || side == Edges.Right)
            {
                // For a left grip with corner 8 and height 600, y = 3 gives Left|Top, y = 595
                // gives Left|Bottom, and anything between gives plain Left.
                if (p.Y < corner) result |= Edges.Top;
                else if (p.Y >= placed.Height - corner) result |= Edges.Bottom;
            }
            else
            {
                if (p.X < corner) result |= Edges.Left;
                else if (p.X >= placed.Width - corner) result |= Edges.Right;
            }
            return result;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = Sidebar.CursorFor(At(e.Location));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) bar.BeginResize(At(e.Location));
        }
    }
}
