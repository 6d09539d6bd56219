/*
 * Stand-in for the outside programs a DrateTra tab starts: Zalo PC (Zalo.exe), Lark PC (Lark.exe),
 * a browser (msedge.exe, chrome.exe, browser.exe, brave.exe, opera.exe, vivaldi.exe), Cluega PC
 * (cluega-im-desktop.exe) and Windows Explorer (explorer.exe). A copy under the program's file name
 * opens one window titled for that program and lists the arguments, the working folder and the
 * profile variables (USERPROFILE, APPDATA, LOCALAPPDATA) it was started with, and writes the same
 * lines to standard output. As Cluega PC it also opens the DevTools port that
 * WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS (or an argument) names, on loopback: /json/list answers one
 * page at https://ads.cluega.com/, and that page's WebSocket takes the DevTools commands, answers
 * each with an empty result and lists the scripts they carry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class FakeApp
{
    const string PageId = "CLUEGA-PAGE-1";
    const string PageUrl = "https://ads.cluega.com/";

    static readonly Dictionary<string, string> Titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "zalo", "Zalo" }, { "lark", "Lark" }, { "cluega-im-desktop", "Cluega PC" }, { "explorer", "File Explorer" },
        { "msedge", "Microsoft Edge" }, { "chrome", "Google Chrome" }, { "browser", "Cốc Cốc" },
        { "brave", "Brave" }, { "opera", "Opera" }, { "vivaldi", "Vivaldi" },
    };

    static TextBox log;

    [STAThread]
    static void Main(string[] args)
    {
        string exe = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        string title;
        if (!Titles.TryGetValue(exe, out title)) title = exe;

        Application.EnableVisualStyles();
        Form f = new Form { Text = title, ClientSize = new Size(820, 560), StartPosition = FormStartPosition.Manual, Location = new Point(40, 40) };
        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 10f) };
        f.Controls.Add(log);

        Say("Stand-in for " + title + " (" + Path.GetFileName(Assembly.GetEntryAssembly().Location) + ")");
        Say("Folder: " + Environment.CurrentDirectory);
        Say("Arguments (" + args.Length + "):");
        foreach (string a in args) Say("  " + a);
        foreach (string name in new[] { "USERPROFILE", "APPDATA", "LOCALAPPDATA", "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS" })
            Say(name + "=" + Environment.GetEnvironmentVariable(name));

        // The browser reads its switches from the variable as well as from the command line.
        Match port = Regex.Match(string.Join(" ", args) + " " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"),
            @"--remote-debugging-port=(\d+)");
        // Opened once the window shows, so every line lands in it.
        if (port.Success) f.Shown += delegate { Serve(int.Parse(port.Groups[1].Value)); };
        Application.Run(f);
    }

    // Into the window, and to standard output for a try that reads it there.
    static void Say(string line)
    {
        if (!log.InvokeRequired) Console.WriteLine(line);
        if (log.InvokeRequired) log.BeginInvoke((MethodInvoker)delegate { Say(line); });
        else log.AppendText(line + Environment.NewLine);
    }

    static void Serve(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Say("DevTools on 127.0.0.1:" + port);
        new Thread(delegate ()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(delegate () { try { Answer(client); } catch (Exception x) { Say("! " + x.Message); } finally { client.Close(); } })
                    { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    // One HTTP request: the target list, or the page's WebSocket.
    static void Answer(TcpClient client)
    {
        NetworkStream s = client.GetStream();
        string head = ReadHead(s);
        string path = head.Split(' ')[1];
        int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
        Match key = Regex.Match(head, @"\r\nSec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase);
        if (path == "/json/list" || path == "/json")
        {
            string body = new JavaScriptSerializer().Serialize(new[] { new Dictionary<string, object> {
                { "id", PageId }, { "type", "page" }, { "title", "Cluega Ads" }, { "url", PageUrl },
                { "webSocketDebuggerUrl", "ws://127.0.0.1:" + port + "/devtools/page/" + PageId } } });
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            Write(s, "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=UTF-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(bytes, 0, bytes.Length);
            Say("GET " + path);
        }
        else if (path == "/devtools/page/" + PageId && key.Success)
        {
            string accept;
            using (SHA1 sha = SHA1.Create())
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Write(s, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            Say("WebSocket " + path + " open");
            Talk(s);
            Say("WebSocket closed");
        }
        else Write(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
    }

    static string ReadHead(Stream s)
    {
        StringBuilder head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            int b = s.ReadByte();
            if (b < 0) throw new IOException("closed before the request ended");
            head.Append((char)b);
        }
        return head.ToString();
    }

    static void Write(Stream s, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        s.Write(bytes, 0, bytes.Length);
    }

    // Text messages are DevTools commands; each gets {"id":n,"result":{}}. Ends on a close frame.
    static void Talk(Stream s)
    {
        MemoryStream message = new MemoryStream();
        while (true)
        {
            byte[] two = Read(s, 2);
            int op = two[0] & 0x0F;
            long length = two[1] & 0x7F;
            if (length == 126) { byte[] n = Read(s, 2); length = (n[0] << 8) | n[1]; }
            else if (length == 127) { byte[] n = Read(s, 8); length = 0; foreach (byte b in n) length = (length << 8) | b; }
            byte[] mask = (two[1] & 0x80) != 0 ? Read(s, 4) : null;
            byte[] data = Read(s, (int)length);
            if (mask != null) for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
            if (op == 8) { Frame(s, 8, new byte[0]); return; }
            if (op == 9) { Frame(s, 10, data); continue; }
            message.Write(data, 0, data.Length);
            if ((two[0] & 0x80) == 0) continue;          // more fragments follow
            string text = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            Command(s, text);
        }
    }

    static void Command(Stream s, string text)
    {
        JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        Dictionary<string, object> command = js.DeserializeObject(text) as Dictionary<string, object>;
        if (command == null) { Say("? " + text); return; }
        Dictionary<string, object> args = command.ContainsKey("params") ? command["params"] as Dictionary<string, object> : null;
        object script = null;
        if (args != null && !args.TryGetValue("source", out script)) args.TryGetValue("expression", out script);
        Say("#" + command["id"] + " " + command["method"] + (script == null ? "" : ":"));
        if (script != null) foreach (string line in ((string)script).TrimEnd().Split('\n')) Say("    " + line.TrimEnd('\r'));
        Frame(s, 1, Encoding.UTF8.GetBytes("{\"id\":" + js.Serialize(command["id"]) + ",\"result\":{}}"));
    }

    static byte[] Read(Stream s, int count)
    {
        byte[] data = new byte[count];
        for (int got = 0; got < count; )
        {
            int n = s.Read(data, got, count - got);
            if (n <= 0) throw new IOException("the socket ended");
            got += n;
        }
        return data;
    }

    // One unmasked frame from the server side.
    static void Frame(Stream s, int op, byte[] data)
    {
        MemoryStream f = new MemoryStream();
        f.WriteByte((byte)(0x80 | op));
        if (data.Length < 126) f.WriteByte((byte)data.Length);
        else if (data.Length < 65536) { f.WriteByte(126); f.WriteByte((byte)(data.Length >> 8)); f.WriteByte((byte)data.Length); }
        else { f.WriteByte(127); for (int i = 7; i >= 0; i--) f.WriteByte((byte)((long)data.Length >> (8 * i))); }
        f.Write(data, 0, data.Length);
        s.Write(f.ToArray(), 0, (int)f.Length);
    }
}
