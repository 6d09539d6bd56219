/*
 * Runs one background thread that polls the embedded browser's local debugging endpoint for the
 * advertising page. It opens a DevTools WebSocket to that page and sends the bundled tag script,
 * plus an optional personal script, both as a new-document script and as an immediate evaluation.
 * The socket is then held open only to notice when it ends; after a close or failure the loop
 * waits three seconds and looks for the page again. The settings side stores the personal path in
 * a one-line file and aborts the socket published in the shared held field, so the next connection
 * reloads the scripts. Prepare must run on the browser's start info before launch, or there is no
 * debugging port to find.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DrateTra
{
    // Injects the tag script into the Cluega page over the WebView2 DevTools port.
    // Page.addScriptToEvaluateOnNewDocument applies it again on every new document,
    // and Runtime.evaluate applies it to the page that is already open.
    static class CluegaTags
    {
        /// <summary>
        /// Prefix match: FindPage accepts any page target whose URL starts with this text, so
        /// deeper paths on the same site also count.
        /// </summary>
        const string Page = "https://ads.cluega.com/";
        // Used when there is no personal script.
        const string ClearPersonal = "try{var l=window.__beanCluegaLoc;if(l&&typeof l.dung==='function')l.dung();window.__beanCluegaLoc=undefined;}catch(e){}";

        /// <summary>
        /// Set once and never cleared, so at most one watcher thread ever runs per process.
        /// </summary>
        static Thread watcher;
        /// <summary>
        /// The socket Hold is currently using; SetPersonal reads it under gate from another thread
        /// and aborts it.
        /// </summary>
        static ClientWebSocket held;
        static readonly object gate = new object();

        /// <summary>
        /// The test variable switches to the second port when it is present at all, even with an
        /// empty value.
        /// </summary>
        public static readonly int Port =
            System.Environment.GetEnvironmentVariable("DRATETRA_TEST") == null ? 9230 : 9239;

        // Allow CDP before WebView2 starts.
        public static void Prepare(ProcessStartInfo psi)
        {
            // Environment variables on a start info only take effect with shell execution off; the
            // browser reads the extra-arguments variable at launch and opens the debugging port
            // that Loop polls.
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"] =
                "--remote-debugging-port=" + Port +
                " --disable-features=msWebOOUI,msPdfOOUI,msSmartScreenProtection" +
                " --autoplay-policy=no-user-gesture-required";
        }

        // One background thread for the app. It reconnects when the socket closes.
        public static void Watch()
        {
            Watch(Port, Page, Script());
        }

        // Tests can use another port and fake JavaScript.
        internal static void Watch(int port, string page, string script)
        {
            // Script returns null when the embedded resource is missing, and then no thread is
            // started at all.
            if (script == null)
            {
                return;
            }
            lock (gate)
            {
                // Later calls return here, so the port, page and script of the first call stay in
                // force.
                if (watcher != null)
                {
                    return;
                }
                watcher = new Thread(() => Loop(port, page, script));
                watcher.IsBackground = true;
                watcher.Name = "Cluega Tags";
                watcher.Start();
            }
        }

        // First line of the personal tags file. Empty file or missing file means Public.
        public static string PersonalPath
        {
            get
            {
                try
                {
                    if (!File.Exists(Paths.TagsPersonalFile))
                    {
                        return null;
                    }
                    string[] lines = File.ReadAllLines(Paths.TagsPersonalFile);
                    // Only the first line counts; an empty file or a whitespace-only first line
                    // gives null, the same as no file.
                    string path = lines.Length > 0 ? lines[0].Trim() : "";
                    return path.Length > 0 ? path : null;
                }
                catch (IOException)
                {
                    return null;
                }
                catch (UnauthorizedAccessException)
                {
                    return null;
                }
            }
        }

        // Settings status text.
        public static string ModeText
        {
            get
            {
                string path = PersonalPath;
                if (path == null)
                {
                    return "Tags Cluega: Public";
                }
                // The name is still shown when the file has gone missing, with a warning appended
                // so a stale path is visible in settings.
                return "Tags Cluega: Personal (" + Path.GetFileName(path) + ")" +
                    (File.Exists(path) ? "" : " - KHÔNG THẤY TỆP");
            }
        }

        // Save personal path, or delete the file to use Public.
        public static void SetPersonal(string path)
        {
            try
            {
                // Creates the settings folder first so the write below can succeed on a first run.
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.TagsPersonalFile));
                // A null or empty path switches back to Public by removing the file, which
                // PersonalPath then reports as null.
                if (string.IsNullOrEmpty(path))
                {
                    if (File.Exists(Paths.TagsPersonalFile))
                    {
                        File.Delete(Paths.TagsPersonalFile);
                    }
                }
                else
                {
                    File.WriteAllText(Paths.TagsPersonalFile, path, Encoding.UTF8);
                }
            }
            catch (IOException)
            {
                // On a failed save the socket is left alone, so the running session keeps its
                // current scripts.
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            // Abort the held socket so the loop reconnects with the new script.
            ClientWebSocket current;
            // Copy under gate, then abort outside it. The abort makes Hold's pending receive
            // throw, Loop swallows that, sleeps three seconds and reconnects, and the new Hold
            // reads the personal script afresh.
            lock (gate)
            {
                current = held;
            }
            if (current != null)
            {
                try
                {
                    // Any error here is ignored; the watcher reconnects on its own once the socket
                    // ends.
                    current.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        // JavaScript from the personal path. Missing or unreadable file means Public.
        static string PersonalScript()
        {
            string path = PersonalPath;
            if (path == null)
            {
                return null;
            }
            // Read again on every connection, so edits to the chosen file apply on the next
            // connect; bad path characters or formats, like IO and access errors, fall back to
            // Public.
            try
            {
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }

        // Embedded tag script.
        static string Script()
        {
            // The name must match the embedded resource exactly; a mismatch returns null, which
            // stops Watch from starting.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("cluega-tags.js"))
            {
                if (stream == null)
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Loops for the life of the process: find the target, hold a connection until it ends,
        /// then pause three seconds. The pause also follows a missing page or any caught error.
        /// </summary>
        static void Loop(int port, string page, string script)
        {
            while (true)
            {
                try
                {
                    string id = FindPage(port, page);
                    if (id != null)
                    {
                        Hold("ws://127.0.0.1:" + port + "/devtools/page/" + id, script);
                    }
                }
                catch (PlatformNotSupportedException)
                {
                    // The system has no WebSocket client support here; retrying cannot help, so
                    // the thread ends and injection stays off.
                    break;
                }
                catch (Exception)
                {
                    // Try again below.
                }
                Thread.Sleep(3000);
            }
        }

        // Finds the Cluega page target in the DevTools list.
        static string FindPage(int port, string page)
        {
            // The /json/list endpoint answers with a JSON array of targets, each carrying type,
            // url and id.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/json/list");
            // No proxy, so the loopback request bypasses any system proxy; the three-second
            // timeouts keep one poll from stalling the loop.
            req.Proxy = null;
            req.Timeout = req.ReadWriteTimeout = 3000;
            string body;
            try
            {
                using (WebResponse res = req.GetResponse())
                using (StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                // A closed or refusing port, for example while the browser is still starting,
                // counts as no page found.
                return null;
            }
            // Any reply that is not an array gives null; when several tabs match, the first one
            // listed wins.
            object[] items = new JavaScriptSerializer().DeserializeObject(body) as object[];
            if (items == null)
            {
                return null;
            }
            foreach (object item in items)
            {
                Dictionary<string, object> tab = item as Dictionary<string, object>;
                object type, url, id;
                // Every field is type-checked before the casts below, so a malformed entry is
                // skipped instead of throwing.
                if (tab != null && tab.TryGetValue("type", out type) && "page".Equals(type) &&
                    tab.TryGetValue("url", out url) && url is string && ((string)url).StartsWith(page, StringComparison.Ordinal) &&
                    tab.TryGetValue("id", out id) && IsId(id as string))
                {
                    return (string)id;
                }
            }
            return null;
        }

        // Target ids are normal letters, numbers, and dashes.
        static bool IsId(string id)
        {
            // The id is pasted into the WebSocket URL, so only ids of at most 64 ASCII letters,
            // digits and dashes pass; an id containing a slash or a space returns false.
            if (string.IsNullOrEmpty(id) || id.Length > 64)
            {
                return false;
            }
            foreach (char c in id)
            {
                if ((c < '0' || c > '9') && (c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && c != '-')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns when the socket closes or the connect takes over five seconds; on a throw it
        /// leaves through the finally block. In every case the using block disposes the socket.
        /// </summary>
        static void Hold(string url, string script)
        {
            using (ClientWebSocket ws = new ClientWebSocket())
            {
                if (!ws.ConnectAsync(new Uri(url), System.Threading.CancellationToken.None).Wait(5000))
                {
                    return;
                }
                // Published only once connected, so SetPersonal never aborts a socket that is
                // still opening.
                lock (gate)
                {
                    held = ws;
                }
                try
                {
                    // Read before any send, so a single connection uses one consistent personal
                    // choice.
                    string personal = PersonalScript();
                    // Ids 1 to 5 are fixed per connection and replies are never matched to them.
                    // The sends are one-way and their order is what matters: the tag script is
                    // registered and run before the personal one.
                    Send(ws, 1, "Page.enable", new Dictionary<string, object>());
                    Send(ws, 2, "Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { { "source", script } });
                    Send(ws, 3, "Runtime.evaluate", new Dictionary<string, object> { { "expression", script } });
                    // The personal script runs after the tag script. Without one, the
                    // previous Personal session is cleared instead of reusing its window global.
                    if (personal != null)
                    {
                        Send(ws, 4, "Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { { "source", personal } });
                        Send(ws, 5, "Runtime.evaluate", new Dictionary<string, object> { { "expression", personal } });
                    }
                    else
                    {
                        Send(ws, 4, "Runtime.evaluate", new Dictionary<string, object> { { "expression", ClearPersonal } });
                    }
                    // Replies and events are read into this buffer and thrown away; a message
                    // larger than the buffer simply takes several reads.
                    byte[] buffer = new byte[16384];
                    // Wait for close; SetPersonal aborts the socket to reload the scripts.
                    while (ws.State == WebSocketState.Open)
                    {
                        // Blocks with no timeout; an abort from SetPersonal or a browser shutdown
                        // makes this throw, which leaves through the finally block.
                        WebSocketReceiveResult res = ws.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None).Result;
                        if (res.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    lock (gate)
                    {
                        // Clears held only if it still points at this socket, so a newer value is
                        // left in place.
                        if (held == ws)
                        {
                            held = null;
                        }
                    }
                }
            }
        }

        // JSON text protocol for Chrome DevTools.
        static void Send(ClientWebSocket ws, int id, string method, Dictionary<string, object> args)
        {
            // Builds the DevTools request object with id, method and params, and sends it as one
            // complete text frame.
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["id"] = id;
            payload["method"] = method;
            payload["params"] = args;
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raised limit so a large script source serializes instead of throwing.
            js.MaxJsonLength = int.MaxValue;
            byte[] frame = Encoding.UTF8.GetBytes(js.Serialize(payload));
            // Waits for each send to finish, so commands reach the browser in call order.
            ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).Wait();
        }
    }
}
