/*
 * The window that holds a built-in web tab's app window inside the sidebar's unit. The page window
 * is made a child of this borderless form and kept filling it, so the unit moves and sizes the form
 * and the page follows. IsHost tells these forms apart from other windows.
 */
using System;
using System.Windows.Forms;

namespace DrateTra
{
    internal class WebHost : Form
    {
        public IntPtr Child { get; private set; }

        public WebHost()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
        }

        // Takes the page window in; it keeps filling this form until the form is disposed.
        public void Hold(IntPtr page)
        {
            Child = page;
            Win.SetParent(page, Handle);
            Fit();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Fit();
        }

        private void Fit()
        {
            if (Child != IntPtr.Zero && IsHandleCreated)
                Win.SetWindowPos(Child, IntPtr.Zero, 0, 0, ClientSize.Width, ClientSize.Height, Win.NOZORDER | Win.NOACTIVATE);
        }

        public static bool IsHost(IntPtr h)
        {
            return Control.FromHandle(h) is WebHost;
        }
    }
}
