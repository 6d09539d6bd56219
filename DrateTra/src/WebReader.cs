/*
 * Reads what a browser window shows of its page. Title takes the window's own title, which a
 * browser makes of the page's title followed by its own name, and gives the page's part: an app
 * window with no browser name keeps its title as it is.
 */
using System;
using System.Text;

namespace DrateTra
{
    internal static class WebReader
    {
        // What the Chromium browsers put after the page's title. Edge writes a zero-width space
        // inside its name.
        private static readonly string[] Names =
        {
            " - Google Chrome", " - Microsoft\u200b Edge", " - Microsoft Edge", " - Cốc Cốc",
            " - Brave", " - Opera", " - Vivaldi", " - Chromium"
        };

        /// <summary>The title of the page the window shows; null when there is no such window.</summary>
        public static string Title(IntPtr window)
        {
            if (window == IntPtr.Zero || !Win.IsWindow(window)) return null;
            StringBuilder text = new StringBuilder(512);
            Win.GetWindowText(window, text, text.Capacity);
            string title = text.ToString();
            foreach (string name in Names)
                if (title.EndsWith(name, StringComparison.Ordinal))
                    return title.Substring(0, title.Length - name.Length);
            return title;
        }
    }
}
