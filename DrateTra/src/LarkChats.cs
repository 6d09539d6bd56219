/*
 * Opens a chat in Lark PC. Open looks the chat's title up in the chat list Lark's window shows,
 * by the same rule and the same UI Automation reading as the other PC apps (PcChats), and tells
 * whether the chat was opened. PopupTitle reads which chat one of Lark's message popups is about:
 * the first text the popup shows.
 */
using System;
using System.Windows.Automation;

namespace DrateTra
{
    internal static class LarkChats
    {
        private static readonly Condition Texts =
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text);

        public static bool Open(IntPtr window, string title)
        {
            return PcChats.Open(window, title, null, () => true) == PcChats.Result.Done;
        }

        /// <summary>The popup's first non-empty text, or null when none can be read.</summary>
        public static string PopupTitle(IntPtr popup)
        {
            try
            {
                foreach (AutomationElement text in AutomationElement.FromHandle(popup).FindAll(TreeScope.Descendants, Texts))
                {
                    string name = (text.Current.Name ?? "").Trim();
                    if (name.Length > 0) return name;
                }
            }
            // The popup went away while it was read.
            catch (Exception) { }
            return null;
        }
    }
}
