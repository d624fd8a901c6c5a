/*
 * Notifications are values: a Notification is built once with all its fields and handed to an
 * INotificationManager, which shows it, replaces it or dismisses it by its Id.
 */
using System;

namespace Kazoo.Core.Common.Notifications
{
    /// <summary>
    /// The members take the values 0, 1 and 2, so an unset priority reads as Information.
    /// </summary>
    public enum ENotificationPriority
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// The options are bit flags that combine, so test for Dismissable with a bitwise AND rather
    /// than equality; None (0) means no option is set.
    /// </summary>
    [Flags]
    public enum ENotificationOptions
    {
        None = 0,
        Dismissable = 1
    }

    /// <summary>
    /// A message for the user, shown by the platform's presenter until it expires or is dismissed;
    /// OnInteraction runs when the user acts on it.
    /// </summary>
    public interface INotification
    {
        uint Id { get; }
        object Publisher { get; }
        ENotificationPriority Priority { get; }
        string Message { get; }
        ENotificationOptions Options { get; }
        TimeSpan Expiry { get; }
        Action<INotification> OnInteraction { get; }
    }

    /// <summary>
    /// Shows, replaces and dismisses notifications by Id (NotificationManager).
    /// </summary>
    public interface INotificationManager
    {
        void ShowNotification(INotification notification);
        void UpdateNotification(INotification updatedNotification);
        void DismissNotification(uint notificationId);
    }

    public class Notification : INotification
    {
        /// <summary>
        /// The constructor stores each argument as given, with no checks. Because the setters are
        /// private, changing a notification means building a new one and passing it to
        /// UpdateNotification.
        /// </summary>
        public Notification(uint id, object publisher, ENotificationPriority priority, string message, ENotificationOptions options, TimeSpan expiry, Action<INotification> onInteraction)
        {
            Id = id;
            Publisher = publisher;
            Priority = priority;
            Message = message;
            Options = options;
            Expiry = expiry;
            OnInteraction = onInteraction;
        }

        public uint Id { get; private set; }
        public object Publisher { get; private set; }
        public ENotificationPriority Priority { get; private set; }
        public string Message { get; private set; }
        public ENotificationOptions Options { get; private set; }
        public TimeSpan Expiry { get; private set; }
        public Action<INotification> OnInteraction { get; private set; }
    }
}
