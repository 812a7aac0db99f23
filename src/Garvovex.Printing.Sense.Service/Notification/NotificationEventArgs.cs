/*
 * Event data carrying one repository change from a notifier to its subscribers.
 */
using System;
using Garvovex.Printing.Sense.Domain.Model;

namespace Garvovex.Printing.Sense.Service.Notification
{
    public class NotificationEventArgs:EventArgs
    {        
        public ExternalChangeInfo ChangeInfo { get; set; }
    }
}
