/*
 * Fetches payment details, syncs licence state and builds payment QR images against a billing
 * server. The server address comes from an embedded resource, or from an environment variable in
 * test mode. Every network call goes through Download, and JSON replies go through Json and then
 * Read or Info. When no address is configured, the public methods Info and Sync return null
 * without any network access. Foreseeable network and parse failures become null results, while
 * other exceptions still propagate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace DrateTra
{
    internal static class Billing
    {
        /// <summary>
        /// Caches the resolved address after the first read, including an empty result, so the
        /// resource is read only once per process.
        /// </summary>
        private static string server;

        static Billing()
        {
            // OR-ing adds TLS 1.2 and keeps any protocols that were already enabled, before any
            // request is made.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        // Địa chỉ này chỉ được nhúng lúc build; không có nó thì chạy như bản chưa cài phí.
        public static string Server
        {
            get
            {
                if (server != null) return server;
                // Stays empty when the resource is missing or has no line starting with http,
                // which leaves billing unconfigured.
                string read = "";
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("may-chu.txt"))
                {
                    if (stream != null)
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string line = reader.ReadLine();
                            // Chỉ dòng bắt đầu bằng http tính như địa chỉ.
                            while (line != null && read.Length == 0)
                            {
                                if (line.Trim().StartsWith("http")) read = line.Trim();
                                line = reader.ReadLine();
                            }
                        }
                }
                // Biến môi trường chỉ dùng khi kiểm thử.
                string test = Paths.Test ? Environment.GetEnvironmentVariable("DRATETRA_SERVER") : null;
                // In test mode an unset variable yields null, so ?? falls back to the resource
                // value. A trailing slash is dropped so that Server + "/may" never has a doubled
                // slash.
                return server = (test ?? read).TrimEnd('/');
            }
        }

        // Không máy chủ thì bỏ trọn phí, không xin giá, không gửi báo, không hiện ngân hàng, không hiện tin hệ thống.
        public static bool Configured { get { return Server.Length > 0; } }

        private static byte[] Download(string url, byte[] send)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Both the connect/response timeout and the stream read/write timeout are 10000 ms.
            request.Timeout = request.ReadWriteTimeout = 10000;
            request.UserAgent = "DrateTra";
            if (send != null)
            {
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = send.Length;
                // Turns off Expect: 100-continue so the JSON body goes out at once, without
                // waiting for an interim reply.
                request.ServicePoint.Expect100Continue = false;
                using (var stream = request.GetRequestStream()) stream.Write(send, 0, send.Length);
            }
            using (WebResponse reply = request.GetResponse())
            using (Stream stream = reply.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                byte[] chunk = new byte[8192];
                int n = stream.Read(chunk, 0, chunk.Length);
                while (n > 0)
                {
                    buffer.Write(chunk, 0, n);
                    // Bộ nối mạng gốc không chặn số byte; trang lỗi hoặc trả lời méo không được nuốt hết RAM của máy.
                    if (buffer.Length > 4 * 1024 * 1024) throw new IOException("Phản hồi quá lớn.");
                    n = stream.Read(chunk, 0, chunk.Length);
                }
                return buffer.ToArray();
            }
        }

        private static Dictionary<string, object> Json(string path, byte[] send)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Encoding.UTF8.GetString(Download(Server + path, send)));
        }

        /// <summary>
        /// A missing key or a null value gives "" rather than null, so callers can test Length
        /// without a null check.
        /// </summary>
        private static string Text(Dictionary<string, object> from, string name)
        {
            object value;
            return from.TryGetValue(name, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        // Chỉ nuốt lỗi máy dự đoán được; lỗi lập trình phải nổ ra để người viết thấy đúng chỗ.
        private static bool Expected(Exception ex)
        {
            // Any type not listed here is rethrown by the catch blocks in Info, Sync and Qr.
            return ex is WebException || ex is IOException || ex is ArgumentException ||
                ex is InvalidOperationException || ex is FormatException || ex is InvalidCastException ||
                ex is OverflowException || ex is NotSupportedException || ex is UriFormatException;
        }

        public static PayInfo Info()
        {
            if (!Configured) return null;
            try
            {
                var got = Json("/cau-hinh", null);
                var info = new PayInfo { Bank = Text(got, "nganHang"), Account = Text(got, "soTaiKhoan"),
                    Holder = Text(got, "chuTaiKhoan"), Prefix = Text(got, "tienTo") };
                // Both bank and account must be non-empty; holder and prefix may be empty.
                return info.Bank.Length > 0 && info.Account.Length > 0 ? info : null;
            }
            catch (Exception ex) { if (Expected(ex)) return null; throw; }
        }

        // Giờ không ghi múi thì coi là UTC.
        private static bool Time(string text, out DateTime utc)
        {
            DateTimeOffset at;
            // With AssumeUniversal, "10:00" is read as 10:00 UTC, while "10:00+07:00" becomes
            // 03:00 UTC. On failure, utc is the default value and the method returns false.
            bool parsed = DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out at);
            utc = at.UtcDateTime;
            return parsed;
        }

        private static bool Number(Dictionary<string, object> from, string name, out long value)
        {
            // A missing key fails through the "" from Text. A decimal JSON number such as 12.5
            // also fails, because NumberStyles.Integer rejects the point.
            return long.TryParse(Text(from, name), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value);
        }

        private static ServerNews Read(Dictionary<string, object> got)
        {
            // A reply without a "giaoDich" key is not treated as a sync reply at all.
            if (got == null || !got.ContainsKey("giaoDich")) return null;
            var news = new ServerNews { Payments = new List<Payment>() };
            DateTime at;
            if (Time(Text(got, "bayGio"), out at)) news.Now = at;
            if (License.ValidCode(Text(got, "doiMa"))) news.NewCode = Text(got, "doiMa");
            object ban;
            // Banned is set only when the value is a real JSON boolean. A string "true" is
            // ignored.
            if (got.TryGetValue("ban", out ban) && ban is bool) news.Banned = (bool)ban;
            object theme;
            if (got.TryGetValue("theme", out theme))
            {
                var item = theme as Dictionary<string, object>;
                long n;
                // A theme counts only when its "so" value is a positive integer.
                if (item != null && Number(item, "so", out n) && n > 0)
                {
                    news.ThemeSeq = n;
                    news.ThemeId = Text(item, "id").Trim();
                }
            }
            foreach (var item in Items(got, "giaoDich"))
            {
                long amount;
                // A payment is dropped if its amount is not an integer, its time cannot be parsed,
                // or its id is empty.
                if (!Number(item, "soTien", out amount) || !Time(Text(item, "luc"), out at)) continue;
                if (Text(item, "id").Length == 0) continue;
                news.Payments.Add(new Payment { Id = Text(item, "id"), Amount = amount, At = at });
            }
            foreach (var item in Items(got, "dieuChinh"))
            {
                long id;
                long days;
                if (!Number(item, "id", out id) || id <= 0) continue;
                // Limiting days to ±3650 also makes the (int) cast below lossless.
                if (!Number(item, "soNgay", out days) || days == 0 || Math.Abs(days) > 3650) continue;
                if (!Time(Text(item, "luc"), out at)) continue;
                long cancels;
                // If parsing fails, TryParse leaves cancels at 0, so "buCho" is optional. Math.Max
                // then clamps any negative value to 0.
                Number(item, "buCho", out cancels);
                news.Changes.Add(new Adjustment { Id = id, Days = (int)days, At = at, Cancels = Math.Max(0, cancels) });
            }
            return news;
        }

        // Máy chủ cũ trả 404 cho đường mới.
        private static bool NoSuchPage(WebException ex)
        {
            // The using disposes the error response that comes with the exception.
            using (var response = ex.Response as HttpWebResponse)
                return response != null && (response.StatusCode == HttpStatusCode.NotFound ||
                    response.StatusCode == HttpStatusCode.MethodNotAllowed);
        }

        public static ServerNews Sync(Report report)
        {
            if (!Configured) return null;
            try
            {
                var body = new Dictionary<string, object>();
                body["ma"] = report.Code;
                body["phienBan"] = report.Version;
                // Until is written in a fixed invariant format with a literal Z appended.
                body["han"] = report.Until.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
                body["tinhPhi"] = report.PaidMode;
                body["daNhan"] = report.LastChange;
                body["themeDaNhan"] = report.ThemeSeen;
                if (!string.IsNullOrEmpty(report.ThemeNow)) body["themeDung"] = report.ThemeNow;
                // The mark is sent only when Hardware.Mark returns non-null. The optional theme
                // and name fields are likewise omitted when empty.
                var sign = Hardware.Mark();
                if (sign != null) body["dau"] = sign;
                if (!string.IsNullOrEmpty(report.HintName)) body["tenGoiY"] = report.HintName;
                byte[] send = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                try { return Read(Json("/may", send)); }
                catch (WebException ex)
                {
                    // Only a 404 or 405 triggers the fallback. Any other WebException reaches the
                    // outer catch and becomes null.
                    if (!NoSuchPage(ex)) throw;
                    // Máy chủ cũ nhận đường tra theo mã.
                    return Read(Json("/kiem-tra?ma=" + Uri.EscapeDataString(report.Code), null));
                }
            }
            catch (Exception ex) { if (Expected(ex)) return null; throw; }
        }

        public static string QrUrl(PayInfo info, string code)
        {
            // Unlike Info and Sync, this method does not check Configured, so callers must supply
            // a PayInfo themselves.
            string api = Paths.Test ? Environment.GetEnvironmentVariable("DRATETRA_QR") : null;
            return (api ?? "https://vietqr.app/img") + "?acc=" + Uri.EscapeDataString(info.Account) +
                "&bank=" + Uri.EscapeDataString(info.Bank) + "&amount=" + 12000L +
                "&des=" + Uri.EscapeDataString(info.Prefix.Length > 0 ? info.Prefix + " " + code : code);
        }

        // Trả lỗi mạng là null, không phải ảnh trắng.
        public static Bitmap Qr(PayInfo info, string code)
        {
            try
            {
                byte[] png = Download(QrUrl(info, code), null);
                using (var stream = new MemoryStream(png))
                using (Image source = Image.FromStream(stream)) return new Bitmap(source);
            }
            catch (Exception ex) { if (Expected(ex)) return null; throw; }
        }

        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> from, string name)
        {
            object value;
            // A missing key or a non-list value yields nothing. A string is enumerable, but its
            // characters are not dictionaries, so it also yields nothing.
            if (!from.TryGetValue(name, out value) || !(value is System.Collections.IEnumerable)) yield break;
            foreach (object item in (System.Collections.IEnumerable)value)
            {
                var map = item as Dictionary<string, object>;
                // Non-object elements such as numbers or nulls in the array are skipped silently.
                if (map != null) yield return map;
            }
        }
    }
}
