/*
 * Opens a chat by its name in a PC messaging app's chat list, read through UI Automation. Open
 * reads the list items the window shows, hands their texts to Pick, and opens the one item Pick
 * settles on with the item's own invoke or select action. Pick is the rule: an item matches when
 * one of its lines is the chat's name (or starts the line before a comma), and when several do,
 * the words of the message narrow them to the ones whose preview holds those words. The search
 * looks only at what the list shows now and stops as soon as the caller no longer wants it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace DrateTra
{
    internal static class PcChats
    {
        /// <summary>What one search for a chat came to.</summary>
        internal enum Result
        {
            /// <summary>No item of the list shows the chat.</summary>
            NotShown,
            /// <summary>More than one item shows it and the message does not tell them apart.</summary>
            Twins,
            /// <summary>The chat's item was opened.</summary>
            Done,
            /// <summary>The caller stopped wanting the search before it ended.</summary>
            Stopped,
            /// <summary>The chat's item was found but would not open.</summary>
            Failed
        }

        // A preview shows the start of the message only, cut to the list's width.
        private const int PreviewStart = 16;

        private static readonly Condition ListItems =
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);
        private static readonly Condition Texts =
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text);

        public static Result Open(IntPtr window, string chat, string words, Func<bool> wanted)
        {
            try
            {
                List<AutomationElement> items = new List<AutomationElement>();
                List<string> texts = new List<string>();
                foreach (AutomationElement item in AutomationElement.FromHandle(window).FindAll(TreeScope.Descendants, ListItems))
                {
                    if (!wanted()) return Result.Stopped;
                    if (item.Current.IsOffscreen) continue;
                    items.Add(item);
                    texts.Add(TextOf(item));
                }
                int index;
                Result result = Pick(texts, chat, words, out index);
                if (result != Result.Done) return result;
                if (!wanted()) return Result.Stopped;
                return Act(items[index]) ? Result.Done : Result.Failed;
            }
            // The app redrew its list or closed while it was read: the next pass reads it again.
            catch (Exception) { return Result.NotShown; }
        }

        /// <summary>
        /// Picks the item that shows the chat. index is the chosen item's place in texts, or -1
        /// unless the result is Done.
        /// </summary>
        internal static Result Pick(IList<string> texts, string chat, string words, out int index)
        {
            index = -1;
            string name = Fold(chat);
            if (name.Length == 0) return Result.NotShown;
            List<int> hits = new List<int>();
            for (int i = 0; i < texts.Count; i++)
                foreach (string line in Fold(texts[i]).Split('\n'))
                    if (line == name || line.StartsWith(name + ","))
                    {
                        hits.Add(i);
                        break;
                    }
            string said = Fold(words).Replace('\n', ' ');
            if (hits.Count > 1 && said.Length > 0)
            {
                string start = said.Length > PreviewStart ? said.Substring(0, PreviewStart) : said;
                List<int> narrowed = hits.FindAll(i => Fold(texts[i]).Replace('\n', ' ').Contains(start));
                if (narrowed.Count > 0) hits = narrowed;
            }
            if (hits.Count == 0) return Result.NotShown;
            if (hits.Count > 1) return Result.Twins;
            index = hits[0];
            return Result.Done;
        }

        /// <summary>The item's name, then the names of the texts inside it, one a line.</summary>
        private static string TextOf(AutomationElement item)
        {
            StringBuilder text = new StringBuilder(item.Current.Name);
            foreach (AutomationElement part in item.FindAll(TreeScope.Descendants, Texts))
                text.Append('\n').Append(part.Current.Name);
            return text.ToString();
        }

        /// <summary>Opens an item through its invoke action, or else by selecting it.</summary>
        internal static bool Act(AutomationElement item)
        {
            object pattern;
            if (item.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
            {
                ((InvokePattern)pattern).Invoke();
                return true;
            }
            if (item.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern))
            {
                ((SelectionItemPattern)pattern).Select();
                return true;
            }
            return false;
        }

        /// <summary>Lower case, composed accents, each line's spaces run together and trimmed.</summary>
        private static string Fold(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string folded = text.Normalize(NormalizationForm.FormC).ToLower(CultureInfo.InvariantCulture).Replace("\r", "");
            folded = Regex.Replace(folded, @"[ \t\u00a0]+", " ");
            return Regex.Replace(folded, @" ?\n ?", "\n").Trim();
        }
    }
}
