/*
 * Reads toast notifications from the Windows notification center through UserNotificationListener
 * and turns each into a plain Toast record. Status and Ask check and request permission; Read
 * blocks the calling thread while the async query runs, and it fills in title and body only for
 * apps the caller's filter accepts. Every failure is caught: Status reports Unsupported, Ask does
 * nothing, and Read returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace DrateTra
{
    /// <summary>
    /// Title and Body stay null unless Read's filter accepted the app and a generic toast binding
    /// was found.
    /// </summary>
    internal class Toast
    {
        public uint Id;
        public string App;
        public string AppId;
        public string Title;
        public string Body;
        public DateTime At;
    }

    internal static class WinToasts
    {
        public enum Access { Allowed, Denied, Unknown, Unsupported }

        public static Access Status()
        {
            try
            {
                // Any status other than Allowed or Denied maps to Unknown.
                switch (UserNotificationListener.Current.GetAccessStatus())
                {
                    case UserNotificationListenerAccessStatus.Allowed: return Access.Allowed;
                    case UserNotificationListenerAccessStatus.Denied: return Access.Denied;
                }
                return Access.Unknown;
            }
            catch (Exception) { return Access.Unsupported; }
        }

        // Yeu cau quyen doc thong bao
        public static void Ask()
        {
            // The returned operation is not awaited, so the answer has to be read later through
            // Status.
            try { UserNotificationListener.Current.RequestAccessAsync(); }
            catch (Exception) { }
        }

        // null khi he thong khong doc duoc,
        // khac voi [] khi Trung tam thong bao dang trong.
        public static List<Toast> Read(Func<string, string, bool> wanted)
        {
            try
            {
                var op = UserNotificationListener.Current.GetNotificationsAsync(NotificationKinds.Toast);
                // Polls every 20 ms for at most 250 tries, about 5 seconds; an operation still
                // running, failed or canceled after that gives null.
                for (int tried = 0; tried < 250 && op.Status == Windows.Foundation.AsyncStatus.Started; tried++)
                    System.Threading.Thread.Sleep(20);
                if (op.Status != Windows.Foundation.AsyncStatus.Completed) return null;
                var toasts = new List<Toast>();
                foreach (var one in op.GetResults())
                {
                    var toast = new Toast();
                    try
                    {
                        toast.Id = one.Id;
                        toast.App = one.AppInfo.DisplayInfo.DisplayName;
                        toast.AppId = one.AppInfo.AppUserModelId;
                        toast.At = one.CreationTime.LocalDateTime;
                        // The filter sees the display name and app model id; only accepted apps
                        // have their text read.
                        if (wanted(toast.App, toast.AppId)) Fill(toast, one);
                    }
                    catch (Exception) { }
                    toasts.Add(toast);            // thong bao hong 1 cai khong mat ca lo
                }
                return toasts;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The first non-empty trimmed text element becomes the title and the rest are joined by
        /// newlines: elements "Team", "", "Hello", "Bye" give Title "Team" and Body "Hello\nBye".
        /// </summary>
        private static void Fill(Toast toast, UserNotification one)
        {
            var generic = one.Notification.Visual.GetBinding(KnownNotificationBindings.ToastGeneric);
            if (generic == null) return;
            var lines = new StringBuilder();
            foreach (var element in generic.GetTextElements())
            {
                var line = (element.Text ?? "").Trim();
                if (line.Length == 0) continue;
                if (toast.Title == null) toast.Title = line;        // dong dau la tieu de
                else { if (lines.Length > 0) lines.Append('\n'); lines.Append(line); }
            }
            toast.Body = lines.ToString();
        }
    }
}
