/*
 * Installs, updates and uninstalls one embedded app for the current Windows user from a single
 * executable, which also copies itself into the install folder to serve as the uninstaller. Main
 * chooses the mode from the arguments: /go removes, /cap-nhat with a process id and a path
 * updates, /im installs quietly, and otherwise a SetupWindow drives Install. Every mode shares
 * static paths and registry keys that are computed once and redirected to a scratch folder and
 * test keys when DRATETRA_TEST is set. Install and Remove check a named mutex first so a running
 * app's files are left alone. Remove erases data before anything else, so a locked profile aborts
 * it with nothing removed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DrateTraSetup
{
    internal static partial class Setup
    {
        /// <summary>
        /// Update also compares this against the target file's ProductName, and it names the
        /// install folder, so changing it moves the install path and breaks updates of older
        /// copies.
        /// </summary>
        public const string Name = "DrateTra Messenger";
        private const string ExeName = "DrateTra Messenger.exe";
        private const string UninstallName = "uninstall.exe";

        // Cài test: đặt DRATETRA_TEST là thư mục tạm.
        private static readonly string Test =
            Environment.GetEnvironmentVariable("DRATETRA_TEST");
        private static bool Testing { get { return !string.IsNullOrEmpty(Test); } }

        /// <summary>
        /// Static initializers run in textual order, so Test must stay above this field. For
        /// example, with DRATETRA_TEST set to C:\t, Folder becomes C:\t\Programs.
        /// </summary>
        public static readonly string
            Folder = Testing
                ? Path.Combine(Test, "Programs")
                : Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Programs", Name);
        /// <summary>
        /// In test mode every location and both registry keys move under the scratch folder or
        /// separate test keys, so a test run never touches a real install; DataRoot is then the
        /// scratch folder itself.
        /// </summary>
        private static readonly string
            Desktop = Testing
                ? Path.Combine(Test, "Desktop")
                : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            StartMenu = Testing
                ? Path.Combine(Test, "StartMenu")
                : Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            RegKey = Testing
                ? @"Software\DrateTraSetupTest"
                : @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DrateTraMessenger",
            DataRoot = Testing
                ? Test
                : PickDataRoot(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData)),
            LicenseKey = Testing
                ? @"Software\DrateTraSetupTestBanQuyen"
                : @"Software\DrateTraMessenger";

        public static string App { get { return Path.Combine(Folder, ExeName); } }

        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            // The flags are found at any position in args, so /im can accompany either an install
            // or a removal.
            bool quiet = Array.IndexOf(args, "/im") >= 0;
            bool remove = Array.IndexOf(args, "/go") >= 0;

            // Hộp thoại phải nét ở mọi mức DPI: gọi trước khi tạo cửa sổ.
            SetProcessDPIAware();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Removal is checked before the 64-bit test, so an uninstall is never refused on
                // that ground.
                if (remove) return Remove(quiet);
                // Update mode needs exactly three arguments, with the id and the path in fixed
                // positions.
                if (args.Length == 3 && args[0] == "/cap-nhat")
                    return Update(args[1], args[2]);
                if (!Environment.Is64BitOperatingSystem)
                {
                    Tell(quiet, "App chỉ chạy trên Windows 10 / 11 bản 64-bit."); return 2;
                }
                if (quiet)
                {
                    // A quiet install never prompts, so it returns 3 (the same code Remove uses)
                    // instead of waiting for the app to close.
                    if (Running()) return 3;
                    Install(true); return 0;
                }
                Application.Run(new SetupWindow());
                return 0;
            }
            catch (Exception exception)
            {
                // Uncaught failures from every mode, including Update's wait timeout, end here as
                // code 1. The other codes are 0 done, 2 not 64-bit, 3 app running or cancelled, 4
                // data locked and 5 bad update arguments.
                Tell(quiet, "Không thực hiện được:\n" + exception.Message);
                return 1;
            }
        }

        // Cập nhật: chờ bản cũ (pid) thoát rồi chép bản mới đè lên target.
        private static int Update(string pid, string target)
        {
            int id;
            // Only a file whose ProductName equals Name is ever overwritten; any other target, or
            // an unparsable id, returns 5 before anything is touched.
            if (!int.TryParse(pid, out id) || !File.Exists(target)
                || FileVersionInfo.GetVersionInfo(target).ProductName != Name)
                return 5;
            // The full path is needed so the comparison with App below ignores relative forms of
            // the same path.
            target = Path.GetFullPath(target);

            // Waits up to 90 seconds for the old process. GetProcessById throws ArgumentException
            // when the id is no longer running, which counts as already exited. A timeout throws
            // IOException outside Update's own try, so Main reports it.
            try { using (Process old = Process.GetProcessById(id))
                if (!old.WaitForExit(90000)) throw new IOException("App cũ chưa tắt."); }
            catch (ArgumentException) { }

            try
            {
                // When the target is the installed copy, a full Install also refreshes the
                // uninstaller, shortcuts and registry version; any other copy only has its exe
                // replaced.
                bool current = string.Equals(target, Path.GetFullPath(App),
                    StringComparison.OrdinalIgnoreCase);
                // The desktop shortcut is recreated only if it already exists, so an update keeps
                // the user's earlier choice.
                string desktopShortcut = Path.Combine(Desktop, Name + ".lnk");
                // The old exe can stay locked briefly after its process exits, so this tries up to
                // 20 times with 500 ms pauses (19 sleeps, about 9.5 s) and rethrows on the last
                // failure.
                for (int attempt = 1; ; attempt++)
                    try
                    {
                        if (current) Install(File.Exists(desktopShortcut));
                        else CopyApp(target);
                        break;
                    }
                    catch (IOException) { if (attempt >= 20) throw; Thread.Sleep(500); }
                    catch (UnauthorizedAccessException)
                    { if (attempt >= 20) throw; Thread.Sleep(500); }
            }
            catch (Exception exception)
            {
                Tell(false, "Chưa cập nhật được:\n" + exception.Message
                    + "\n\nBản cũ vẫn dùng được. Thử lại sau, hoặc cài bằng file cài đặt.");
                // After a failed update the old exe is started again, if it still exists, so the
                // user is not left without the app.
                if (File.Exists(target)) Process.Start(target);
                return 1;
            }
            Process.Start(target);
            return 0;
        }
        private static void CopyApp(string target)
        {
            // Writes the new exe beside the target and then swaps it in with File.Replace, so the
            // target changes only after the whole copy has succeeded. The finally removes the temp
            // file if the replace fails.
            string temp = target + ".moi";
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.exe"))
            using (FileStream destination = File.Create(temp)) source.CopyTo(destination);
            try { File.Replace(temp, target, null); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Quiet mode writes to standard error because no window should appear.
        /// </summary>
        private static void Tell(bool quiet, string text)
        {
            // /im: in ra STDERR thay cho hộp thoại.
            if (quiet) Console.Error.WriteLine(text);
            else MessageBox.Show(text, Name);
        }

        // Mutex do app tạo khi đang chạy.
        public static bool Running()
        {
            // Only the mutex's existence matters: opening it means the app is running, and the
            // handle is closed at once so it does not keep the mutex alive.
            Mutex mutex;
            if (!Mutex.TryOpenExisting(Testing ? @"Local\ZaloGop-chay-thu" : @"Local\ZaloGop", out mutex)) return false;
            mutex.Dispose();
            return true;
        }

        // true: đã đóng, false: người dùng bỏ cuộc.
        public static bool WaitClosed()
        {
            // Loops until the mutex is gone, so Retry clicked while the app is still open just
            // asks again.
            while (Running())
                if (MessageBox.Show(Name + " đang mở.\n"
                        + "Hãy tắt app (nút ✕ trên thanh bên) rồi bấm Retry.",
                        Name, MessageBoxButtons.RetryCancel) != DialogResult.Retry)
                    return false;
            return true;
        }

        public static void Install(bool desktopIcon)
        {
            // The exe is overwritten in place with File.Create, so the caller must ensure the app
            // is not running, as Main, Update and SetupWindow do.
            Directory.CreateDirectory(Folder);
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.exe"))
            using (FileStream destination = File.Create(App)) source.CopyTo(destination);

            string uninstall = Path.Combine(Folder, UninstallName);
            // When the installer is already running as uninstall.exe, copying the file onto itself
            // would fail, so the copy is skipped.
            string running = Application.ExecutablePath;
            if (!string.Equals(running, uninstall, StringComparison.OrdinalIgnoreCase))
                File.Copy(running, uninstall, true);

            Shortcut(Path.Combine(StartMenu, Name + ".lnk"));
            if (desktopIcon) Shortcut(Path.Combine(Desktop, Name + ".lnk"));

            // The entry goes under the current user's hive, which is why no admin rights are
            // needed.
            using (RegistryKey appKey = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                appKey.SetValue("DisplayName", Name);
                appKey.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(App).FileVersion);
                appKey.SetValue("Publisher", "@nha-phat-hanh");
                appKey.SetValue("DisplayIcon", App);
                appKey.SetValue("InstallLocation", Folder);
                // The /go switch makes Main take the removal path.
                appKey.SetValue("UninstallString", "\"" + uninstall + "\" /go");
                // Windows expects this value in KB. For example, a 5,242,880-byte app plus a
                // 1,048,576-byte uninstaller gives 6,291,456 / 1024 = 6144.
                appKey.SetValue("EstimatedSize", (int)((new FileInfo(App).Length
                    + new FileInfo(uninstall).Length) / 1024),
                    RegistryValueKind.DWord);
                // These hide the Modify and Repair actions, because only install and remove exist.
                appKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                appKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        private static int Remove(bool quiet)
        {
            if (!quiet)
            {
                // Button2 makes Cancel the default button, so pressing Enter does not wipe the
                // data.
                if (MessageBox.Show("Gỡ " + Name + " khỏi máy?\n\n"
                        + "SẼ XÓA toàn bộ dữ liệu của app: Zalo thêm (Zalo 2, 3…), Lark thêm, "
                        + "các tab web (phải đăng nhập lại từ đầu), cài đặt, mật khẩu khóa, thời hạn dùng.\n\n"
                        + "GIỮ NGUYÊN: Zalo chính và Lark PC đang dùng trên máy, tệp trong thư mục Data.",
                        Name,
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.OK) return 0;
                if (!WaitClosed()) return 3;
            }
            else if (Running()) return 3;
            // Data goes first because it is the step that can fail on locked files; if it fails,
            // the shortcuts, exe and registry entry are all still in place.
            if (!EraseData())
            {
                Tell(quiet, "Còn Zalo, Lark hoặc Edge của DrateTra đang chạy nên chưa xóa được dữ liệu.\n"
                    + "Hãy tắt chúng (hoặc khởi động lại máy) rồi gỡ lại. Chưa gỡ gì cả.");
                return 4;
            }

            string[] shortcut = { Path.Combine(StartMenu, Name + ".lnk"),
                Path.Combine(Desktop, Name + ".lnk") };
            foreach (string lnk in shortcut) if (File.Exists(lnk)) File.Delete(lnk);
            if (File.Exists(App)) File.Delete(App);
            // Passing false means a key that is already missing is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            if (!quiet) MessageBox.Show("Đã gỡ DrateTra Messenger.", Name);

            // A running exe cannot delete itself, so cmd waits about two seconds (three pings one
            // second apart) and then deletes it. rmdir without /s removes the Data and install
            // folders only if they are empty, so user files in Data survive. The temp working
            // directory keeps cmd from holding the install folder open.
            string uninstall = Path.Combine(Folder, UninstallName);
            // Đang chạy từ uninstall.exe: nhờ cmd xóa nó và thư mục cài sau khi thoát.
            if (string.Equals(Application.ExecutablePath, uninstall,
                StringComparison.OrdinalIgnoreCase))
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + uninstall + "\" & rmdir \""
                    + Path.Combine(Folder, "Data") + "\" 2>nul & rmdir \"" + Folder + "\" 2>nul")
                { UseShellExecute = false, CreateNoWindow = true,
                  WorkingDirectory = Path.GetTempPath() });
            else
            {
                // Run from the setup file: nothing holds the uninstaller copy, so it goes now, and
                // the Data and install folders with it when they are empty.
                Delete(uninstall);
                foreach (string folder in new[] { Path.Combine(Folder, "Data"), Folder })
                    if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
            }
            return 0;
        }

        // Máy nào đã có thư mục dữ liệu ZaloGop thì cứ giữ dữ liệu của nó,
        // máy mới dùng DrateTra-Messenger.
        private static string PickDataRoot(string local)
        {
            // An existing data folder under the first name is kept, so earlier data stays where it
            // is; otherwise the second name is used.
            string zaloGop = Path.Combine(local, "ZaloGop");
            return Directory.Exists(zaloGop) ? zaloGop : Path.Combine(local, "DrateTra-Messenger");
        }

        // Chỉ xóa dữ liệu của app; false khi hồ sơ đang bị khóa.
        private static bool EraseData()
        {
            if (Directory.Exists(DataRoot))
            {
                string ho = Path.Combine(DataRoot, "ho-so");
                // The profile folder is renamed before anything is deleted. If any file inside is
                // in use, the rename throws and the method returns false with nothing erased yet.
                string xoa = ho + ".dang-xoa";
                if (Directory.Exists(ho))
                {
                    // A leftover folder from an interrupted earlier removal is cleared first,
                    // because Directory.Move fails when the destination already exists.
                    if (Directory.Exists(xoa)) Erase(new DirectoryInfo(xoa));
                    try { Directory.Move(ho, xoa); }
                    catch (IOException) { return false; }
                    catch (UnauthorizedAccessException) { return false; }
                }
                // Erasing is best effort here: files that still fail to delete are skipped and the
                // method still returns true.
                foreach (string folder in new[] { xoa, Path.Combine(DataRoot, "avatar") })
                {
                    if (Directory.Exists(folder))
                        Erase(new DirectoryInfo(folder));
                }

                // Chỉ tệp dữ liệu ở gốc DataRoot.
                foreach (string pattern in new[] { "*.txt", "*.dat" })
                    foreach (string file in Directory.GetFiles(DataRoot, pattern)) Delete(file);
                // The root folder is removed only when nothing else, such as a Data folder,
                // remains in it.
                if (Directory.GetFileSystemEntries(DataRoot).Length == 0) Directory.Delete(DataRoot);
            }
            // The licence key is deleted even when no data folder exists.
            Registry.CurrentUser.DeleteSubKeyTree(LicenseKey, false);
            return true;
        }

        private static void Erase(DirectoryInfo folder)
        {
            // Junctions and symbolic links are not entered, so only the link itself is deleted and
            // the folder it points to is left alone.
            if ((folder.Attributes & FileAttributes.ReparsePoint) == 0)
                foreach (FileSystemInfo child in folder.GetFileSystemInfos())
                {
                    DirectoryInfo sub = child as DirectoryInfo;
                    if (sub != null) Erase(sub);
                    else Delete(child.FullName);
                }
            try
            {
                // Read-only is cleared because a read-only folder cannot be deleted. The
                // non-recursive delete then fails silently if any child survived.
                folder.Attributes &= ~FileAttributes.ReadOnly;
                folder.Delete(false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void Delete(string file)
        {
            // Setting Normal clears read-only and hidden flags that would block the delete;
            // failures are ignored so one stuck file does not stop the rest.
            try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void Shortcut(string path)
        {
            // Creating the folder first lets Save succeed when the Start menu or test folder does
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            IShellLinkW link = (IShellLinkW)new ShellLink();
            link.SetPath(App);
            link.SetWorkingDirectory(Folder);
            link.SetDescription("Bean All-In-One Messenger");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
            // The COM object is released at once instead of waiting for finalization.
            Marshal.ReleaseComObject(link);
        }

        /// <summary>
        /// COM calls go through the vtable in declaration order, so these methods must keep this
        /// exact order even though most are unused; the unused getters take IntPtr only to fill
        /// their slots.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath(IntPtr file, int length, IntPtr data, int flags);
            void GetIDList(out IntPtr list); void SetIDList(IntPtr list);
            void GetDescription(IntPtr text, int length);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
            void GetWorkingDirectory(IntPtr folder, int length);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
            void GetArguments(IntPtr text, int length);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);
            void GetHotkey(out short key); void SetHotkey(short key);
            void GetShowCmd(out int show); void SetShowCmd(int show);
            void GetIconLocation(IntPtr path, int length, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr window, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }

    internal class SetupWindow : Form
    {
        /// <summary>
        /// The system DPI divided by 96, for example 1.5 at 144 DPI, used by S to scale every size
        /// and position.
        /// </summary>
        private readonly float scale;
        private readonly CheckBox desktop, open;
        private readonly Button install;

        public SetupWindow()
        {
            // Nhân kích thước và vị trí theo DPI hệ thống.
            using (Graphics graphics = CreateGraphics()) scale = graphics.DpiX / 96f;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            Text = "Cài đặt " + Setup.Name;
            Font = new Font("Segoe UI", 9.5f);
            // Automatic scaling is off because S already scales everything by hand, and doing both
            // would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(S(440), S(430));
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            PictureBox logo = new PictureBox();
            // The image is copied into a new Bitmap because a bitmap loaded from a stream needs
            // that stream for its lifetime, and this stream is disposed right away.
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("capybara.png"))
            using (Bitmap png = new Bitmap(stream))
                logo.Image = new Bitmap(png);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            Put(logo, 160, 18, 120, 120);

            Label title = Words(Setup.Name + " " + version, 148, 34,
                Color.FromArgb(17, 36, 71));
            title.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            Words("Gom Zalo, Lark và trang nhắn tin vào một cửa sổ.", 184, 24, Color.FromArgb(94, 108, 132));
            Words("Muốn dùng Zalo, Lark thì máy cần cài sẵn\n"
                + "Zalo PC, Lark PC bản gốc.", 214, 44, Color.FromArgb(94, 108, 132));

            desktop = Option("Tạo biểu tượng ngoài màn hình", 270);
            open = Option("Mở app sau khi cài", 298);

            install = new Button();
            // The button reads as an update when the app exe is already installed.
            install.Text = File.Exists(Setup.App) ? "Cập nhật" : "Cài đặt";
            install.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            install.FlatStyle = FlatStyle.Flat;
            install.FlatAppearance.BorderSize = 0;
            install.BackColor = Color.FromArgb(0, 104, 255);
            install.ForeColor = Color.White;
            install.Click += (sender, e) => Run();
            Put(install, 120, 340, 200, 42);
            // Pressing Enter anywhere in the window runs the install.
            AcceptButton = install;

            Words("Cài cho riêng tài khoản Windows này, không cần quyền admin.", 392, 22, Color.FromArgb(158, 166, 182));
        }

        /// <summary>
        /// Rounds a 96-DPI value to the current DPI, for example S(440) at scale 1.5 gives 660.
        /// </summary>
        private int S(int v) { return (int)Math.Round(v * scale); }

        private void Put(Control c, int x, int y, int w, int h)
        {
            c.SetBounds(S(x), S(y), S(w), S(h));
            Controls.Add(c);
        }
        private Label Words(string text, int y, int h, Color color)
        {
            Label label = new Label();
            label.Text = text;
            label.ForeColor = color;
            label.TextAlign = ContentAlignment.MiddleCenter;
            // Turning off mnemonics makes an ampersand in the text show literally.
            label.UseMnemonic = false;
            Put(label, 10, y, 420, h);
            return label;
        }
        private CheckBox Option(string text, int y)
        {
            CheckBox box = new CheckBox();
            box.Text = text;
            // Both options start checked, so the default is a desktop icon and opening the app
            // after install.
            box.Checked = true;
            Put(box, 100, y, 320, 24);
            return box;
        }

        private void Run()
        {
            // If the user gives up while the app is still open, nothing is installed and the
            // window stays open.
            if (!Setup.WaitClosed()) return;
            // The button is disabled during the install to stop a second click from starting
            // another copy, and it is enabled again only on failure.
            install.Enabled = false;
            try
            {
                Setup.Install(desktop.Checked);
                if (open.Checked) Process.Start(Setup.App);
                else MessageBox.Show(this, "Đã cài xong. Mở app từ menu Start hoặc biểu tượng ngoài màn hình.", Setup.Name);
                Close();
            }
            catch (Exception exception)
            {
                install.Enabled = true;
                MessageBox.Show(this, "Không cài được:\n" + exception.Message, Setup.Name);
            }
        }
    }
}
