/*
 * Takes tabs' programs down. Close asks, the way a user would: every shown window of the
 * account's processes, and its own window even while hidden, gets WM_CLOSE, and a built-in web
 * tab's page is first let out of its WebHost, which is then disposed. It does not wait. Reset is
 * for a program that no longer answers: it ends the processes, waits up to WaitMs for them to go,
 * says whether everything exited, and then disposes the WebHost.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace DrateTra
{
    static class Closer
    {
        const int WaitMs = 5000;

        public static void Close(List<Account> accounts)
        {
            foreach (Account a in accounts)
            {
                if (a.Host != null)
                {
                    IntPtr page = a.Host.Child;
                    // Let out first, so disposing the host never destroys the browser's window
                    // from this side.
                    if (Win.IsWindow(page))
                    {
                        Win.SetParent(page, IntPtr.Zero);
                        Win.PostMessage(page, Win.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                    a.Host.Dispose();
                    a.Host = null;
                }
                foreach (IntPtr w in Win.TopWindows(a.Pids))
                    if (w == a.Window || Win.IsWindowVisible(w)) Win.PostMessage(w, Win.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        // True when every process of the account has exited.
        public static bool Reset(Account a)
        {
            List<int> pids = new List<int>(a.Pids);
            // The hosted page's process is the browser's; it may not be listed yet.
            if (a.Host != null && Win.IsWindow(a.Host.Child))
            {
                int pid = Win.PidOf(a.Host.Child);
                if (pid != 0 && !pids.Contains(pid)) pids.Add(pid);
            }
            List<Process> ending = new List<Process>();
            foreach (int pid in pids)
            {
                try
                {
                    Process p = Process.GetProcessById(pid);
                    ending.Add(p);
                    p.Kill();
                }
                catch (ArgumentException) { }             // already gone
                catch (InvalidOperationException) { }     // exited meanwhile
                catch (Win32Exception) { }                // not ours to end: waited on below
            }
            bool exited = true;
            DateTime until = DateTime.Now.AddMilliseconds(WaitMs);
            foreach (Process p in ending)
                using (p)
                    if (!p.WaitForExit(Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds))) exited = false;
            // Its page has gone with the browser, so nothing is destroyed from this side. A host
            // whose page still hangs is kept, so another Reset finds that process again.
            if (exited && a.Host != null)
            {
                a.Host.Dispose();
                a.Host = null;
            }
            return exited;
        }
    }
}
