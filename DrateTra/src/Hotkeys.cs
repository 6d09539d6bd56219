/*
 * Loads, saves, validates and formats per-account global shortcuts held as Keys values. The hotkey
 * file has one key=number line per account; Load keeps only entries Refuse accepts, Save rewrites
 * the whole file, Text formats a shortcut for display, and Modifiers converts one for
 * RegisterHotKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace DrateTra
{
    // Each account's own global shortcut.
    static class Hotkeys
    {
        // Account key → shortcut.
        public static Dictionary<string, Keys> Load()
        {
            Dictionary<string, Keys> map = new Dictionary<string, Keys>();
            if (!File.Exists(Paths.HotkeyFile)) return map;
            foreach (string line in File.ReadAllLines(Paths.HotkeyFile, System.Text.Encoding.UTF8))
            {
                int pos = line.IndexOf('=');
                int keyIndex;
                // A line is skipped if it has no '=', an empty account key or a non-numeric value;
                // the account key is everything before the first '='.
                if (pos <= 0 || !int.TryParse(line.Substring(pos + 1), out keyIndex)) continue;
                Keys key = (Keys)keyIndex;
                // Entries Refuse rejects are dropped, and a later line for the same account
                // overwrites an earlier one.
                if (Refuse(key) == null) map[line.Substring(0, pos)] = key;
            }
            return map;
        }

        public static void Save(Dictionary<string, Keys> map)
        {
            List<string> lines = new List<string>();
            // Each value is written as its integer Keys code with the modifier flags included, so
            // Load reads back the same combination.
            foreach (KeyValuePair<string, Keys> kv in map) lines.Add(kv.Key + "=" + (int)kv.Value);
            Directory.CreateDirectory(Paths.Root);
            File.WriteAllLines(Paths.HotkeyFile, lines.ToArray(), System.Text.Encoding.UTF8);
        }

        static bool IsDigit(Keys key) { return (key >= Keys.D0 && key <= Keys.D9) || (key >= Keys.NumPad0 && key <= Keys.NumPad9); }
        static bool IsFunction(Keys key) { return key >= Keys.F1 && key <= Keys.F24; }

        // Display text of a shortcut, e.g. "Ctrl+Shift+5".
        public static string Text(Keys k)
        {
            // The key code is split from the modifier flags; e.g. Alt plus NumPad3 gives "Alt+Num
            // 3", and keys with no special case use their enum name.
            Keys key = k & Keys.KeyCode;
            string name =
                (key >= Keys.D0 && key <= Keys.D9) ? ((int)key - (int)Keys.D0).ToString() :
                (key >= Keys.NumPad0 && key <= Keys.NumPad9) ? "Num " + ((int)key - (int)Keys.NumPad0) :
                key == Keys.Oemtilde ? "`" :
                key == Keys.OemMinus ? "-" :
                key == Keys.Oemplus ? "=" : key.ToString();
            return ((k & Keys.Control) != 0 ? "Ctrl+" : "") + ((k & Keys.Shift) != 0 ? "Shift+" : "")
                + ((k & Keys.Alt) != 0 ? "Alt+" : "") + name;
        }

        // RegisterHotKey modifiers, with MOD_NOREPEAT.
        public static uint Modifiers(Keys k)
        {
            // Example: Ctrl+Shift+5 gives 0x4000 | 2 | 4 = 0x4006.
            return (uint)(0x4000 | ((k & Keys.Alt) != 0 ? 1 : 0)
                | ((k & Keys.Control) != 0 ? 2 : 0) | ((k & Keys.Shift) != 0 ? 4 : 0));
        }

        // null means the key is acceptable; otherwise the reason it is refused, shown while the
        // user is still in the dialog.
        public static string Refuse(Keys k)
        {
            Keys key = k & Keys.KeyCode;
            // A modifier key pressed on its own, or no key at all, is refused before any
            // combination is checked.
            if (key == Keys.None || key == Keys.ControlKey || key == Keys.ShiftKey
                || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin)
                return "Giữ Alt (hoặc Ctrl) rồi bấm thêm một phím.";
            bool ctrl = (k & Keys.Control) != 0, shift = (k & Keys.Shift) != 0, alt = (k & Keys.Alt) != 0;
            if (alt && (key == Keys.F4 || key == Keys.Tab || key == Keys.Escape || key == Keys.Space || key == Keys.Delete))
                return "Tổ hợp này Windows đang dùng.";
            // Only Alt, Ctrl+Shift, or Ctrl with a digit or function key is accepted.
            if (alt || (ctrl && shift) || (ctrl && (IsDigit(key) || IsFunction(key)))) return null;
            return "Dùng Alt, Ctrl+Shift hoặc Ctrl+số để không đè lên phím sao chép, dán…";
        }
    }
}
