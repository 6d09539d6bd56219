/*
 * Tracks top-level windows whose extended style and owner it has changed. Join attaches a window
 * to a bar with no taskbar button, Hide turns it into a tool window under its original owner, and
 * Release puts back the first-recorded owner and app-window bit. Remember records the original
 * state before the first change, and Find checks the pid so a recycled handle never inherits a
 * record. Version goes up whenever a record is added or released or the joined state flips.
 */
using System;
using System.Collections.Generic;

namespace DrateTra
{
    static class Cluster
    {
        /// <summary>
        /// ExStyle is the extended-style index; ToolWindow and AppWindow are the only bits Apply
        /// changes.
        /// </summary>
        private const int ExStyle = -20, ToolWindow = 0x80, AppWindow = 0x40000;
        private const double HideGraceSeconds = 30;
        public static int Version;

        // handle → PID at the time we changed it. A top-level process can close its window and
        // the same IntPtr can be reused; the PID stops a stale record reaching another window.
        static readonly Dictionary<IntPtr, State> records = new Dictionary<IntPtr, State>();

        class State
        {
            public int Pid;
            public IntPtr Owner;
            /// <summary>
            /// Holds only the AppWindow bit of the original extended style, so it is either 0 or
            /// AppWindow.
            /// </summary>
            public int AppWindowBit;
            public bool Joined;
            // When the window was last hidden from the taskbar.
            public DateTime TabHiddenAt = DateTime.MinValue;
        }

        // Returns the state record only if it was made for the window we are looking at now.
        static State Find(IntPtr h)
        {
            State s;
            if (!records.TryGetValue(h, out s)) return null;
            if (Win.PidOf(h) != s.Pid) return null;   // recycled, and the old record is stale
            return s;
        }

        public static bool Contains(IntPtr h) { return Find(h) != null; }

        public static bool IsJoined(IntPtr h) { State s = Find(h); return s != null && s.Joined; }

        // Whether the window had WS_EX_APPWINDOW before we changed it.
        public static bool HadAppWindow(IntPtr h)
        {
            State s = Find(h);
            return s != null && s.AppWindowBit != 0;
        }

        // Every joined window we can still identify; stale records are dropped on the way.
        public static List<IntPtr> Joined()
        {
            List<IntPtr> joined = new List<IntPtr>();
            // The loop runs over a copy of the keys because stale records are removed while it
            // runs.
            foreach (IntPtr k in new List<IntPtr>(records.Keys))
            {
                State s = Find(k);
                if (s == null) { records.Remove(k); continue; }   // recycled or destroyed
                if (s.Joined) joined.Add(k);
            }
            return joined;
        }

        public static void Join(IntPtr h, IntPtr bar)
        {
            State s = Remember(h);
            if (s == null) return;
            // Apply runs on every call, so a joined window that reset its style or owner is pulled
            // back under bar; Version and the taskbar call only follow the first join.
            Apply(h, bar, 0);
            if (s.Joined) return;
            s.Joined = true;
            Version++;
            Taskbar.Show(h, false);
        }

        public static void Hide(IntPtr h)
        {
            State s = Remember(h);
            if (s == null) return;

            // Always rewrite, owner included.
            bool changed = Apply(h, s.Owner, ToolWindow);
            // changed is true when Apply wrote anything or the window was just unjoined. With
            // nothing changed, a call 10 s after the last hide returns early, while one at 31 s
            // hides the button again.
            if (s.Joined) { s.Joined = false; Version++; changed = true; }

            // Remove the taskbar button again when something changed; otherwise at most once per
            // grace period.
            if (!changed &&
                (DateTime.Now - s.TabHiddenAt).TotalSeconds < HideGraceSeconds) return;
            s.TabHiddenAt = DateTime.Now;
            Taskbar.Show(h, false);
        }

        public static void Release(IntPtr h)
        {
            State s = Find(h);
            // The record is dropped before the hung check, so a hung window is forgotten and never
            // restored later.
            records.Remove(h);
            // A hung window is left alone.
            if (s == null || Win.IsHungAppWindow(h)) return;
            // ToolWindow is cleared and only the recorded AppWindow bit is set back.
            Apply(h, s.Owner, s.AppWindowBit);
            Version++;
            // An owned window gets no taskbar button back; only an unowned, visible window is
            // shown again.
            if (s.Owner == IntPtr.Zero && Win.IsWindowVisible(h)) Taskbar.Show(h, true);
        }

        // Called just before we alter a window, so Release() can put back exactly what was there.
        static State Remember(IntPtr h)
        {
            if (h == IntPtr.Zero || !Win.IsWindow(h) || Win.IsHungAppWindow(h)) return null;
            State s = Find(h);
            if (s != null) return s;   // already ours, and the first reading is the real one
            s = new State();
            s.Pid = Win.PidOf(h);
            s.Owner = Win.GetWindow(h, 4); // GW_OWNER
            s.AppWindowBit = Win.GetWindowLong(h, ExStyle) & AppWindow;
            records[h] = s;
            Version++;
            return s;
        }

        // Writes only what is wrong. Returns true if anything changed.
        static bool Apply(IntPtr h, IntPtr owner, int flags)
        {
            bool changed = false;
            int style = Win.GetWindowLong(h, ExStyle);
            // Example: style 0x40100 with flags ToolWindow gives (0x40100 & ~0x40080) | 0x80 =
            // 0x180; every bit besides the two managed ones is kept.
            int want = (style & ~(AppWindow | ToolWindow)) | flags;
            if (want != style)
            {
                changed = true;
                Win.SetWindowLong(h, ExStyle, want);
                // Without this nothing actually happens, and the window keeps its button.
                Win.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, Win.NOSIZE | Win.NOMOVE | Win.NOZORDER | Win.NOACTIVATE | 0x0020);
            }
            // The owner is compared on its own and written only when it differs.
            if (Win.GetWindow(h, 4) != owner)
            {
                Win.SetWindowLongPtr(h, -8, owner); // GWLP_HWNDPARENT
                changed = true;
            }
            return changed;
        }
    }
}
