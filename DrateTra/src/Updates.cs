/*
 * Finds out whether a newer version is out and fetches its setup file. The question goes to the
 * same server Billing uses, so a build with no server has nothing to check. GET /phien-ban answers
 * the newest version (phienBan), its notes (ghiChu) and the link of its setup file (tai, whole or
 * relative to the server). Download saves that file in the temp folder; Sidebar.InstallUpdate
 * then hands it to DrateTraSetup's /cap-nhat mode. Failures the window shows are Expected ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace DrateTra
{
    // One newer version on the server.
    internal class UpdateInfo
    {
        public Version Version;
        public string Notes;
        public Uri Link;
    }

    internal static class Updates
    {
        // Ba phần, như bản báo lên máy chủ và bản ghi trong theme.txt.
        public static readonly Version Current = Three(Assembly.GetExecutingAssembly().GetName().Version);

        public static string Shown { get { return Current.ToString(3); } }

        private static Version Three(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }

        // Giống Billing.Expected, thêm lỗi ghi file tạm và lần tải bị dừng.
        public static bool Expected(Exception ex)
        {
            return ex is WebException || ex is IOException || ex is ArgumentException ||
                ex is InvalidOperationException || ex is FormatException || ex is InvalidCastException ||
                ex is OverflowException || ex is NotSupportedException || ex is UriFormatException ||
                ex is UnauthorizedAccessException || ex is OperationCanceledException;
        }

        // Chép thân trả lời sang to, báo phần trăm nguyên mỗi khi nó đổi, dừng khi stop bảo.
        private static void Copy(Uri url, Stream to, long most, Action<int> progress, Func<bool> stop)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = request.ReadWriteTimeout = 10000;
            request.UserAgent = "DrateTra";
            using (WebResponse reply = request.GetResponse())
            using (Stream from = reply.GetResponseStream())
            {
                long length = reply.ContentLength;
                long got = 0;
                int shown = -1;
                byte[] chunk = new byte[8192];
                while (true)
                {
                    if (stop != null && stop()) throw new OperationCanceledException("Đã dừng tải.");
                    int n = from.Read(chunk, 0, chunk.Length);
                    if (n <= 0) break;
                    to.Write(chunk, 0, n);
                    got += n;
                    if (got > most) throw new IOException("Phản hồi quá lớn.");
                    int percent = length > 0 ? (int)Math.Min(100, got * 100 / length) : 0;
                    if (progress == null || percent == shown) continue;
                    shown = percent;
                    progress(percent);
                }
                // Đứt giữa chừng thì số byte thiếu so với độ dài máy chủ báo.
                if (length >= 0 && got != length) throw new IOException("Tải chưa đủ, đường truyền bị ngắt.");
                if (progress != null && shown != 100) progress(100);
            }
        }

        public static UpdateState Check(out UpdateInfo info)
        {
            info = null;
            if (!Billing.Configured) return UpdateState.NotConfigured;
            try
            {
                var buffer = new MemoryStream();
                Copy(new Uri(Billing.Server + "/phien-ban"), buffer, 1024 * 1024, null, null);
                var got = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(buffer.ToArray()));
                object version, notes, link;
                if (got == null || !got.TryGetValue("phienBan", out version) || version == null) return UpdateState.Failed;
                Version newest = Three(new Version(Convert.ToString(version, CultureInfo.InvariantCulture)));
                if (newest <= Current) return UpdateState.UpToDate;
                Uri file;
                if (!got.TryGetValue("tai", out link) || !(link is string) ||
                    !Uri.TryCreate(new Uri(Billing.Server + "/"), (string)link, out file) ||
                    (file.Scheme != Uri.UriSchemeHttp && file.Scheme != Uri.UriSchemeHttps))
                    return UpdateState.Failed;
                got.TryGetValue("ghiChu", out notes);
                info = new UpdateInfo { Version = newest, Link = file, Notes = notes as string ?? "" };
                return UpdateState.Available;
            }
            catch (Exception ex) { if (Expected(ex)) return UpdateState.Failed; throw; }
        }

        // Trả về file cài mới trong thư mục tạm; lỗi hay bị dừng thì xóa phần đã tải rồi ném tiếp.
        public static string Download(UpdateInfo info, Action<int> progress, Func<bool> stop)
        {
            string file = Path.Combine(Path.GetTempPath(), "DrateTraSetup-" + info.Version.ToString(3) + ".exe");
            try
            {
                using (var to = new FileStream(file, FileMode.Create, FileAccess.Write))
                    Copy(info.Link, to, long.MaxValue, progress, stop);
                return file;
            }
            catch (Exception)
            {
                File.Delete(file);
                throw;
            }
        }
    }
}
