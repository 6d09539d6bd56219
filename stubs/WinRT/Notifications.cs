/*
 * Stand-in for the WinRT notification listener of Windows.UI.Notifications and .Management (and the
 * Windows.ApplicationModel app info a toast names) that WinToasts.cs uses, called members only.
 * No user here can grant access, so access stays denied and reading fails as it does on Windows
 * without access: WinToasts.Read returns null. No toast ever exists, so the toast shapes carry
 * nothing.
 */
using System;
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.UI.Notifications.Management
{
    public enum UserNotificationListenerAccessStatus { Unspecified = 0, Allowed = 1, Denied = 2 }

    public sealed class UserNotificationListener
    {
        private UserNotificationListener() { }

        public static UserNotificationListener Current { get; } = new UserNotificationListener();

        public UserNotificationListenerAccessStatus GetAccessStatus() { return UserNotificationListenerAccessStatus.Denied; }

        // Nobody is asked, so the answer is the status as it stands.
        public IAsyncOperation<UserNotificationListenerAccessStatus> RequestAccessAsync()
        {
            return Operation.Done(GetAccessStatus());
        }

        public IAsyncOperation<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds)
        {
            return Operation.Failed<IReadOnlyList<UserNotification>>(
                new UnauthorizedAccessException("Access is denied."));
        }
    }
}

namespace Windows.UI.Notifications
{
    [Flags]
    public enum NotificationKinds : uint { Unknown = 0, Toast = 1 }

    public static class KnownNotificationBindings
    {
        public static string ToastGeneric { get { return "ToastGeneric"; } }
    }

    public sealed class UserNotification
    {
        public uint Id { get; }
        public AppInfo AppInfo { get; }
        public DateTimeOffset CreationTime { get; }
        public Notification Notification { get; }
    }

    public sealed class Notification
    {
        public NotificationVisual Visual { get; }
    }

    public sealed class NotificationVisual
    {
        // A visual here holds no binding of any template.
        public NotificationBinding GetBinding(string templateName) { return null; }
    }

    public sealed class NotificationBinding
    {
        public IReadOnlyList<AdaptiveNotificationText> GetTextElements() { return new AdaptiveNotificationText[0]; }
    }

    public sealed class AdaptiveNotificationText
    {
        public string Text { get; }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class AppInfo
    {
        public string AppUserModelId { get; }
        public AppDisplayInfo DisplayInfo { get; }
    }

    public sealed class AppDisplayInfo
    {
        public string DisplayName { get; }
    }
}
