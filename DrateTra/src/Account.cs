/*
 * Holds the state of each chat window or account and the locations of every data file. Create and
 * the Pc and Web factories build an Account and set its profile folder name to its key. The rest
 * of the fields hold process and window handles, unread badge results and avatars, and ClearUnread
 * resets the badge part. Paths works out its root folder once, when the type is first used, and
 * builds every file path from that root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DrateTra
{
    internal class Account
    {
        public string Key, Name, Initials;
        public string Url;
        public string ProfileName;         // thư mục hồ sơ
        public string DefaultProfile;
        public bool BuiltIn;
        public Kind Kind;
        public WebHost Host;               // kênh web tích hợp trên Windows
        public bool Away;
        public bool ClosedByUser;
        /// <summary>
        /// IsZalo is true only for the three kinds listed. IsNative is true for every kind except
        /// Web, so it also covers PcApp and those three kinds.
        /// </summary>
        public bool IsZalo { get { return Kind == Kind.ZaloDefault || Kind == Kind.ZaloProfile || Kind == Kind.ZaloOtherUser; } }
        public bool IsNative { get { return Kind != Kind.Web; } }

        public List<int> Pids = new List<int>();
        public IntPtr Window = IntPtr.Zero;
        public DateTime LaunchedAt = DateTime.MinValue; // lần cuối mở

        /// <summary>
        /// When a Host is present, its Child handle is used instead of Window. Without a host this
        /// falls back to Window, which is IntPtr.Zero until it is set.
        /// </summary>
        public IntPtr PageWindow { get { return Host == null ? Window : Host.Child; } }

        /// <summary>
        /// Only built-in web accounts count as embedded. A web account with BuiltIn false does not.
        /// </summary>
        public bool Embedded { get { return Kind == Kind.Web && BuiltIn; } }

        public DateTime BoundAt = DateTime.MinValue;
        public DateTime UnreadAt = DateTime.MinValue;
        public string UnreadText;  // số chưa đọc, ví dụ "9+"
        public int UnreadNumber;
        public bool UnreadDot;     // có ghim chấm
        public Bitmap CustomAvatar, AutoAvatar;    // CustomAvatar = ảnh bạn tự chọn
        public long PendingAvatar;
        public Bitmap ZaloBadge;
        /// <summary>
        /// Here -1 means no value yet, and ClearUnread sets this field and ChatUnread back to -1.
        /// </summary>
        public int RedBaseline = -1;
        public int ChatUnread = -1;
        /// <summary>
        /// All three tests must hold: the Web kind, BuiltIn set, and the key "mess".
        /// </summary>
        public bool IsDefaultMessenger { get { return Kind == Kind.Web && BuiltIn && Key == "mess"; } }
        public bool IsMessenger
        {
            get
            {
                if (Kind != Kind.Web) return false;
                if (Key == "mess") return true;
                Uri uri;
                if (!Uri.TryCreate(Url, UriKind.Absolute, out uri)) return false;
                if (uri.Host == "messenger.com" || uri.Host.EndsWith(".messenger.com")) return true;
                return (uri.Host == "facebook.com" || uri.Host.EndsWith(".facebook.com")) &&
                    uri.AbsolutePath.StartsWith("/messages");
            }
        }
        public int[] BadgePrint;
        public int[] PendingBadgePrint;
        public int BadgeMissing;    // bao nhiêu lần liên tiếp không đọc được ảnh
        public int LastCount;
        public bool LastDot;
        public bool Muted;          // tắt ping riêng cho từng cửa sổ/tài khoản
        public bool Extensions;
        public bool Restarting;

        public string Program;          // đường dẫn ứng dụng Native
        public string StartUrl;
        public string BrowserId;        // trình duyệt riêng
        public int Waiting;
        public Size WindowSize;
        public bool Maximized;          // lần trước đóng đang phóng to
        public override string ToString() { return Name; }

        public static Account Create(string key, string name, string initials, Kind kind)
        {
            var a = new Account();
            a.Key = key; a.Name = name; a.Initials = initials; a.Kind = kind;
            // Because both start as the key, Paths.Profile(key) is the default profile folder.
            a.ProfileName = a.DefaultProfile = key;
            return a;
        }

        public static Account Pc(string key, string name, string program)
        {
            // The initial is the name's first character in upper case. An empty name makes
            // Substring throw.
            var a = Create(key, name, name.Substring(0, 1).ToUpper(), Kind.PcApp);
            a.Program = program;
            a.AutoAvatar = Store.ProgramIcon(program);
            return a;
        }

        public static Account Web(string key, string name, string url, bool builtIn)
        {
            var a = Create(key, name, name.Substring(0, 1).ToUpper(), Kind.Web);
            a.Url = url; a.BuiltIn = builtIn;
            return a;
        }

        public void ClearUnread()
        {
            // The badge bitmap is disposed before its reference is dropped. BadgePrint, LastCount
            // and the avatars are left unchanged.
            if (ZaloBadge != null) ZaloBadge.Dispose();
            ZaloBadge = null;
            UnreadText = null; UnreadNumber = 0; UnreadDot = false;
            RedBaseline = -1; Waiting = 0; ChatUnread = -1;
        }
    }

    // Đường dẫn hợp nhất
    internal static class Paths
    {
        public const string LarkSingleton = "LarkInternationalSingleton";

        internal static string DataRoot(string local)
        {
            // The older ZaloGop folder under the local data folder wins whenever it exists, so
            // data already there keeps being used. Otherwise the DrateTra-Messenger folder is
            // used.
            string legacy = Path.Combine(local, "ZaloGop");
            return Directory.Exists(legacy) ? legacy : Path.Combine(local, "DrateTra-Messenger");
        }

        // Kiểm thử dùng thư mục do biến môi trường chỉ định.
        private static readonly string TestRoot = Environment.GetEnvironmentVariable("DRATETRA_TEST");
        /// <summary>
        /// Any non-empty DRATETRA_TEST value moves Root to that folder and also moves DataFolder
        /// under it instead of beside the executable.
        /// </summary>
        public static readonly bool Test = !string.IsNullOrEmpty(TestRoot);
        public static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Static initializers run in declaration order, so TestRoot, Test and Local must stay
        /// above Root, and Root must stay above every path built from it. If Root were moved lower,
        /// those paths would be combined with a null root and Path.Combine would throw.
        /// </summary>
        public static readonly string Root = Test ? TestRoot : DataRoot(Local);
        public static readonly string LarkFile = Path.Combine(Root, "lark-them.txt");
        public static readonly string ProgramFile = Path.Combine(Root, "duong-dan.txt");
        public static readonly string UpgradeFile = Path.Combine(Root, "cau-hinh-1.9.txt");
        public static readonly string MutedFile = Path.Combine(Root, "tat-thong-bao.txt");
        public static readonly string HotkeyFile = Path.Combine(Root, "phim-tat.txt");
        public static readonly string ThemeFile = Path.Combine(Root, "theme.txt");
        public static readonly string AdminThemeFile = Path.Combine(Root, "theme-quan-ly.txt");
        public static readonly string AdminThemeSeenFile = Path.Combine(Root, "theme-da-nhan.txt");
        public static readonly string SnowOffFile = Path.Combine(Root, "tat-tuyet.txt");
        public static readonly string FireworksOffFile = Path.Combine(Root, "tat-phao-hoa.txt");
        public static readonly string ExtensionFile = Path.Combine(Root, "tien-ich.txt");
        public static readonly string LicenseFile = Path.Combine(Root, "ban-quyen.dat");
        public static readonly string NamesFile = Path.Combine(Root, "ten-tab.txt");
        public static readonly string AppsFile = Path.Combine(Root, "ung-dung.txt");
        public static readonly string AwayFile = Path.Combine(Root, "cua-so-dang-an.txt");
        public static readonly string OrderFile = Path.Combine(Root, "thu-tu.txt");
        public static readonly string RemovedFile = Path.Combine(Root, "da-xoa.txt");
        public static readonly string ZaloFile = Path.Combine(Root, "zalo-them.txt");
        public static readonly string PcAppFile = Path.Combine(Root, "ung-dung-pc.txt");
        public static readonly string BrowserFile = Path.Combine(Root, "trinh-duyet.txt");
        public static readonly string LastBrowserFile = Path.Combine(Root, "trinh-duyet-chon-lan-truoc.txt");
        public static readonly string LockFile = Path.Combine(Root, "khoa.txt");
        public static readonly string TagsPersonalFile = Path.Combine(Root, "tags-cluega-personal.txt");
        public static readonly string NoticeFile = Path.Combine(Root, "o-thong-bao.txt");
        public static readonly string SizeFile = Path.Combine(Root, "kich-thuoc.txt");
        public static readonly string GuideFile = Path.Combine(Root, "chua-xem-huong-dan.txt");
        public static readonly string DataFolder = Path.Combine(Test ? Root : Path.GetDirectoryName(Application.ExecutablePath), "Data");

        /// <summary>
        /// The backslash in the second argument nests files under subfolders of Root. For example,
        /// Avatar("mess", true) gives Root\avatar\mess.auto.png, and the same call with false gives
        /// Root\avatar\mess.png.
        /// </summary>
        public static string Profile(string name) { return Path.Combine(Root, "ho-so\\" + name); }
        public static string Avatar(string key, bool auto) { return Path.Combine(Root, "avatar\\" + key + (auto ? ".auto.png" : ".png")); }

        public static string Edge()
        {
            // ProgramFiles(x86) is tried before ProgramFiles, and unset variables are skipped. The
            // first msedge.exe that exists is returned, or null when neither location has one.
            foreach (string root in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                                        Environment.GetEnvironmentVariable("ProgramFiles") })
            {
                if (string.IsNullOrEmpty(root)) continue;
                string path = Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe");
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }
}
