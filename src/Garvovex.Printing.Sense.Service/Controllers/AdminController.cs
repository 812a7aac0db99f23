/*
 * Exposes admin HTTP endpoints under the "printing" prefix: a POST that hands change notifications
 * to the notifier on a background task, a GET that reports whether the route activator is
 * listening, and a GET that flips that listening state. The notifier and activator come in through
 * the constructor and are shared by all three actions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using Garvovex.Printing.Sense.Domain.Model;
using Garvovex.Printing.Sense.Service.Extensions;
using Garvovex.Printing.Sense.Service.Notification;
using Garvovex.Printing.Sense.Service.ServerMode;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Service.Controllers
{
    [RoutePrefix(RoutePrefix.ADMIN_ROUTE_PREFIX)]
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class AdminController : ApiController
    {
        private readonly IQrsNotifier _qrsNotifier;
        private readonly RouteActivator _routeActivator;
        private readonly IQSLog _log;

        public AdminController(IQSLogManager logManager, IQrsNotifier qrsNotifier, RouteActivator routeActivator)
        {
            if (qrsNotifier == null)
            {
                throw new ArgumentNullException(nameof(qrsNotifier));
            }

            if (routeActivator == null)
            {
                throw new ArgumentNullException(nameof(routeActivator));
            }

            _qrsNotifier = qrsNotifier;
            _routeActivator = routeActivator;
            _log = logManager.GetLogger(Facility.System, _declaringType);
        }

        [HttpPost]
        [Route("notified")]
        public void GetNotification(List<ExternalChangeInfo> changeInfos)
        {
            // The request returns at once; the notifications are handled on a task, and a failure
            // there is only logged, never reported in the HTTP response.
            Task.Factory.StartNew(() =>
            {
                _qrsNotifier.HandleNotifications(changeInfos);
            }).Catch<Exception>(ex => _log.Error("Error handling the change notifications", ex));
        }

        [HttpGet]
        [Route("alive")]
        public bool GetStatus()
        {
            return _routeActivator.IsListening;
        }

        [Route("toggle")]
        [HttpGet]
        public bool Toggle()
        {
            // Inverts the current state, so two calls restore it; the true result says nothing
            // about the new state, which GetStatus reports.
            _routeActivator.Listen(!_routeActivator.IsListening);
            return true;
        }    

        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;        
    }
}
