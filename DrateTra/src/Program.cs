/*
 * The start of DrateTra. Main makes the process DPI aware, so the sidebar measures in real pixels,
 * and holds the named mutex that says the app is running: DrateTraSetup looks for it before it
 * installs, updates or uninstalls, and a second start finds it taken and ends at once. The test
 * copy (DRATETRA_TEST) uses its own name, so it never blocks the real one.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DrateTra
{
    static class Program
    {
        [STAThread]
        internal static void Main()
        {
            Win.SetProcessDPIAware();
            bool first;
            // Held until Run returns, so the name stays taken for as long as the sidebar is open.
            using (Mutex running = new Mutex(true, Paths.Test ? @"Local\ZaloGop-chay-thu" : @"Local\ZaloGop", out first))
            {
                if (!first) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Sidebar.Run();
            }
        }
    }
}
