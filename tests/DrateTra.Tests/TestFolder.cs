/*
 * One data folder for the whole test run. Paths reads DRATETRA_TEST into static readonly fields
 * and Billing keeps the first server address it reads (DRATETRA_SERVER), so these settings are
 * made once, as the test assembly loads and before any test touches the app's code: DRATETRA_TEST
 * is a new temp folder, DRATETRA_SERVER a free loopback port and DRATETRA_QR that port's /qr.
 * A setting already made (by the run's start, or by this assembly in another app domain) is kept,
 * and the domain that made one takes it away again when it ends. Billing starts the billing
 * stand-in on that port the first time a test asks for it; Keep puts back a data file a test changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The tests share one data folder and the WinForms message loop, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler only needs one by this name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace DrateTra.Tests
{
    internal static class TestFolder
    {
        private static readonly List<string> made = new List<string>();
        public static readonly string Path = Setting("DRATETRA_TEST", NewFolder);
        public static readonly string Server = Setting("DRATETRA_SERVER", FreePort);
        private static readonly string qr = Setting("DRATETRA_QR", () => Server + "/qr");
        private static Stubs.BillingServer billing;

        [ModuleInitializer]
        internal static void Set() { GC.KeepAlive(qr); }

        // What this domain set up it also takes away as it ends (xunit unloads its app domain;
        // a run in the default domain only exits).
        static TestFolder()
        {
            EventHandler end = delegate
            {
                if (made.Contains("DRATETRA_TEST"))
                    try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                foreach (string name in made) Environment.SetEnvironmentVariable(name, null);
                made.Clear();
            };
            AppDomain.CurrentDomain.DomainUnload += end;
            AppDomain.CurrentDomain.ProcessExit += end;
        }

        private static string Setting(string name, Func<string> make)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(value)) return value;
            Environment.SetEnvironmentVariable(name, value = make());
            made.Add(name);
            return value;
        }

        private static string NewFolder()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dratetra-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port;
        }

        // A data file as a test found it, put back (or taken away again) when the test is done.
        public static IDisposable Keep(string file)
        {
            string text = File.Exists(file) ? File.ReadAllText(file) : null;
            return new Kept(() => { if (text == null) File.Delete(file); else File.WriteAllText(file, text); });
        }

        private sealed class Kept : IDisposable
        {
            private readonly Action back;
            public Kept(Action back) { this.back = back; }
            public void Dispose() { back(); }
        }

        // The billing stand-in, started once for the run on the port of DRATETRA_SERVER.
        public static Stubs.BillingServer Billing
        {
            get
            {
                lock (made)
                    return billing ?? (billing = new Stubs.BillingServer(new Uri(Server).Port));
            }
        }
    }
}
