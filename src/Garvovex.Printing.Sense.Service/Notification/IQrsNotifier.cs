/*
 * Contract for registering repository notification listeners, raising NotificationEvent for
 * received changes, and unregistering.
 */
using System;
using System.Collections.Generic;
using Garvovex.Printing.Sense.Domain.Model;

namespace Garvovex.Printing.Sense.Service.Notification
{
    public interface IQrsNotifier
    {
        event EventHandler<NotificationEventArgs> NotificationEvent;

        void HandleNotifications(List<ExternalChangeInfo> changeInfos);

        void RegisterPrintingListeners();
        /// <summary>
        /// Declared here as well as on IDisposable, so a caller holding only this interface can
        /// dispose.
        /// </summary>
        void Dispose();
        void UnregisterAllNotifications();
    }
}
