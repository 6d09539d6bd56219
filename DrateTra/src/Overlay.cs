/*
 * A picture with per-pixel alpha laid over another window: the snow, the lids on top of the
 * docked windows and the fireworks are drawn through it. It is a borderless layered window that
 * the mouse clicks through and that never takes focus. Canvas hands out the Graphics of a
 * Win.Surface of the size asked for, made anew only when the size changes; Present pushes that
 * picture to the screen at a point, and MoveTo moves what is shown without pushing it again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrateTra
{
    internal class Overlay : Form
    {
        private const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Mono's windows take no layered picture: a shown overlay is an empty opaque box there, so
        /// under Mono it is never put on screen.
        /// </summary>
        private static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

        private Win.Surface surface;

        public Overlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Sizes are raw pixels, the same as the surface's.
            AutoScaleMode = AutoScaleMode.None;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return p;
            }
        }

        /// <summary>
        /// The drawing surface, kept while the size stays the same; fresh is true when it was just
        /// made, so what was drawn on the old one is gone and the caller must draw it all.
        /// </summary>
        public Graphics Canvas(Size size, out bool fresh)
        {
            fresh = surface == null || surface.Size != size;
            if (fresh)
            {
                if (surface != null) surface.Dispose();
                surface = new Win.Surface(size);
            }
            return surface.Graphics;
        }

        // Shows the picture as drawn, its top-left corner at the screen point.
        public void Present(Point location)
        {
            surface.Show(Handle, location);
        }

        public void MoveTo(Point location)
        {
            Win.SetWindowPos(Handle, IntPtr.Zero, location.X, location.Y, 0, 0, Win.NOSIZE | Win.NOZORDER | Win.NOACTIVATE);
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value && !Mono);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && surface != null)
            {
                surface.Dispose();
                surface = null;
            }
            base.Dispose(disposing);
        }
    }
}
