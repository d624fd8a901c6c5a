using Kazoo.Core.Common.Notifications;

namespace Kazoo.Core.Presentation
{
    /// <summary>
    /// The platform's way of putting notifications on screen; registered by the platform.
    /// </summary>
    public interface INotificationPresenter
    {
        void Show(INotification notification);
        void Update(INotification oldNotification, INotification newNotification);
        void Dismiss(INotification notification);
    }
}
