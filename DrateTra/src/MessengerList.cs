/*
 * Opens a chat by its id in the chat list of a Messenger page (messenger.com or Facebook's
 * messages). Every chat in that list is a link to the chat's address, which holds "/t/" and the
 * chat's id, so Open reads the links the page shows through UI Automation, hands their addresses
 * to Pick and follows the first one that leads to the id. Two links to one id are one chat. The
 * search looks only at what the list shows now and stops as soon as the caller no longer wants it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace DrateTra
{
    internal static class MessengerList
    {
        private static readonly Condition Links =
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Hyperlink);

        /// <summary>
        /// Searches the page's own drawing window inside page, or window when page holds none.
        /// </summary>
        public static PcChats.Result Open(IntPtr window, IntPtr page, string id, Func<bool> wanted)
        {
            try
            {
                List<KeyValuePair<AutomationElement, string>> links = Shown(window, page, wanted);
                if (links == null) return PcChats.Result.Stopped;
                int index;
                PcChats.Result result = Pick(links.ConvertAll(l => l.Value), id, out index);
                if (result != PcChats.Result.Done) return result;
                if (!wanted()) return PcChats.Result.Stopped;
                return PcChats.Act(links[index].Key) ? PcChats.Result.Done : PcChats.Result.Failed;
            }
            // The page redrew its list or closed while it was read: the next pass reads it again.
            catch (Exception) { return PcChats.Result.NotShown; }
        }

        /// <summary>
        /// The links the page shows now, each with its address; null when the caller stopped
        /// wanting them on the way.
        /// </summary>
        internal static List<KeyValuePair<AutomationElement, string>> Shown(IntPtr window, IntPtr page, Func<bool> wanted)
        {
            IntPtr drawn = Win.FindChild(page, "Chrome_RenderWidgetHostHWND");
            List<KeyValuePair<AutomationElement, string>> links = new List<KeyValuePair<AutomationElement, string>>();
            foreach (AutomationElement link in AutomationElement.FromHandle(drawn != IntPtr.Zero ? drawn : window).FindAll(TreeScope.Descendants, Links))
            {
                if (!wanted()) return null;
                object value;
                if (link.Current.IsOffscreen || !link.TryGetCurrentPattern(ValuePattern.Pattern, out value)) continue;
                links.Add(new KeyValuePair<AutomationElement, string>(link, ((ValuePattern)value).Current.Value));
            }
            return links;
        }

        /// <summary>
        /// The first address whose "/t/" part names exactly this id (the id ends at "/", "?", "#"
        /// or the address's end); index is its place, or -1 with NotShown.
        /// </summary>
        internal static PcChats.Result Pick(IList<string> addresses, string id, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(id)) return PcChats.Result.NotShown;
            Regex chat = new Regex("/t/" + Regex.Escape(id) + "(?:[/?#]|$)");
            for (int i = 0; i < addresses.Count; i++)
                if (addresses[i] != null && chat.IsMatch(addresses[i]))
                {
                    index = i;
                    return PcChats.Result.Done;
                }
            return PcChats.Result.NotShown;
        }
    }
}
