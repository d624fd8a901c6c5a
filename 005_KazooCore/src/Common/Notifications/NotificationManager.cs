/*
 * Shows, updates and dismisses notifications through a presenter resolved from the MvvmCross
 * container on every call, caching each shown notification by id with a timer that dismisses it
 * once its expiry elapses. UpdateNotification replaces a cached notification and restarts its
 * timer, or falls back to ShowNotification when the id is not cached. Whenever no presenter
 * resolves, an operation leaves the cache untouched. Dispose stops every pending timer and empties
 * the cache.
 */
using System;
using System.Collections.Generic;
using Kazoo.Core.Presentation;
using MvvmCross.Platform;
using ohLog;
using CyreTro.Os.App;

namespace Kazoo.Core.Common.Notifications
{
    class NotificationManager : INotificationManager, IDisposable
    {
        /// <summary>
        /// An entry exists from a successful show until dismissal, holding the notification
        /// currently presented and the timer that will dismiss it.
        /// </summary>
        private readonly Dictionary<uint, Tuple<INotification, SafeTimer>> notificationCache;
        private readonly ILog log;
        private readonly Func<INotificationPresenter> presenterFactory;

        public NotificationManager(ILog log)
        {
            notificationCache = new Dictionary<uint, Tuple<INotification, SafeTimer>>();
        }

        public void ShowNotification(INotification notification)
        {
            var presenter = GetNotificationPresenter();

            if(presenter != null)
            {
                presenter.Show(notification);

                // Expiry goes through DismissNotification, so a timed-out notification takes the
                // same cancel, dismiss and remove path as a manual dismissal.
                var timer = new SafeTimer(() =>
                {
                    DismissNotification(notification.Id);
                });
                timer.FireIn(notification.Expiry);

                var notificationAndTimer = new Tuple<INotification, SafeTimer> (notification, timer);
                // Dictionary.Add throws on an id already cached, so a notification still showing
                // is changed through UpdateNotification.
                notificationCache.Add(notification.Id, notificationAndTimer);   
            }
        }

        public void UpdateNotification(INotification updatedNotification)
        {
            if(!notificationCache.ContainsKey(updatedNotification.Id))
            {
                Mvx.Resolve<ILog>()
                    .With(nameof(NotificationManager), nameof(UpdateNotification))
                    .Write("Updating a notification that is no longer in the cache. Reverting back to showing it.");
                ShowNotification(updatedNotification);
                return;
            }

            var presenter = GetNotificationPresenter();
            var cachedNotification = notificationCache[updatedNotification.Id];

            if(presenter != null)
            {
                // The old timer is stopped first so it cannot dismiss the updated notification on
                // the old schedule; the presenter receives the previous notification to know what
                // it replaces.
                cachedNotification.Item2.Cancel();
                cachedNotification.Item2.Dispose();
                presenter.Update(cachedNotification.Item1, updatedNotification);

                var timer = new SafeTimer(() =>
                {
                    DismissNotification(updatedNotification.Id);
                });
                timer.FireIn(updatedNotification.Expiry);

                var notificationAndTimer = new Tuple<INotification, SafeTimer> (updatedNotification, timer);
                // Overwriting the entry makes later updates and dismissals use the new
                // notification and its new timer.
                notificationCache[updatedNotification.Id] = notificationAndTimer;
            }
        }

        public void DismissNotification(uint notificationId)
        {
            if(!notificationCache.ContainsKey(notificationId))
            {
                Mvx.Resolve<ILog>()
                    .With(nameof(NotificationManager), nameof(DismissNotification))
                    .Write("Dismissing a notification that is no longer in the cache. Assuming it must have already been dismissed");

                return;
            }

            var presenter = GetNotificationPresenter();
            var cachedNotification = notificationCache[notificationId];

            // With no presenter, the entry and its timer stay cached.
            if(presenter != null)
            {
                cachedNotification.Item2.Cancel();
                cachedNotification.Item2.Dispose();
                presenter.Dismiss(cachedNotification.Item1);
                notificationCache.Remove(notificationId);
            }
        }

        private INotificationPresenter GetNotificationPresenter()
        {
            try
            {
                // Any resolution failure is logged and becomes null, which every caller treats as
                // doing nothing.
                return Mvx.Resolve<INotificationPresenter>();
            }
            catch(Exception e)
            {
                Mvx.Resolve<ILog>()
                    .With(nameof(NotificationManager), nameof(GetNotificationPresenter))
                    .Write("Failed to resolve notification presenter. Notification wont be shown.", e);
                return null;
            }
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the timers are stopped here; the presenter is not called.
                foreach(var item in notificationCache)
                {
                    var timer = item.Value.Item2;
                    timer.Cancel();
                    timer.Dispose();
                }

                notificationCache.Clear();
            }
        }

        #endregion
    }
}
