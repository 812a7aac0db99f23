/*
 * No-op notifier for desktop mode: registration, unregistration, handling and both Dispose forms
 * do nothing, and this class never raises NotificationEvent, so subscribers receive no
 * notifications.
 */
using System;
using System.Collections.Generic;
using Garvovex.Printing.Sense.Domain.Model;

namespace Garvovex.Printing.Sense.Service.Notification
{
    public sealed class DesktopQrsNotifier : IDisposable, IQrsNotifier
    {
        void IDisposable.Dispose()
        {
        }

        public event EventHandler<NotificationEventArgs> NotificationEvent;

        public void HandleNotifications(List<ExternalChangeInfo> changeInfos)
        {
        }

        public void RegisterPrintingListeners()
        {
        }

        void IQrsNotifier.Dispose()
        {
        }

        public void UnregisterAllNotifications()
        {
        }
    }
}
