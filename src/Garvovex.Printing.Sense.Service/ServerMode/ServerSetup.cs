/*
 * Drives server-mode startup and reacts to repository notifications. CertificatesAreInstalled
 * starts the settings handler, and the first settings received trigger a fresh registration of
 * notification listeners followed by SetupFinished, which lets the REST server set up its
 * listener. After that, each notification is dispatched by object type: settings changes refresh
 * or stop the service, server node changes for this node switch printing routes on or off through
 * the shared RouteActivator, and a repository start re-registers the listeners. Handler errors are
 * logged, not thrown.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Garvovex.Printing.Sense.Domain.Model;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Printing.Sense.Service.Notification;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Common.Security.Certificates;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public class ServerSetup : IServerSetup
    {
        private readonly ICertificatesInstalled _certificatesInstalled;
        private readonly ILocalRepositoryClient _localRepositoryClient;
        private readonly IQrsNotifier _qrsNotifier;
        private readonly RouteActivator _routeActivator;

        private readonly ISettingsHandler _settingsHandler;
        private readonly IQSLog _systemLog;

        public ServerSetup(IQSLogManager logManager, ICertificatesInstalled certificatesInstalled,
            ISettingsHandler settingsHandler, IQrsNotifier qrsNotifier, ILocalRepositoryClient localRepositoryClient,
            RouteActivator routeActivator)
        {
            if (qrsNotifier == null)
                throw new ArgumentNullException(nameof(qrsNotifier));
            _certificatesInstalled = certificatesInstalled;
            _settingsHandler = settingsHandler;
            _systemLog = logManager.GetLogger(Facility.System, GetType());
            _qrsNotifier = qrsNotifier;
            _localRepositoryClient = localRepositoryClient;
            _routeActivator = routeActivator;
            // Subscribed in the constructor so notifications are handled from the start;
            // StopQrsNotification is the only code here that detaches it.
            _qrsNotifier.NotificationEvent += _qrsNotifier_NotificationEvent;
        }

        public event EventHandler SetupFinished;

        private void _qrsNotifier_NotificationEvent(object sender, NotificationEventArgs notificationEventArgs)
        {
            try
            {
                // The object type is upper-cased with the invariant culture before matching, so
                // the casing of the incoming type does not matter; unknown types fall through with
                // no action.
                switch (notificationEventArgs.ChangeInfo.ObjectType.ToUpperInvariant())
                {
                    case QrsNotificationConstants.PrintingServiceSettings:
                        HandlePrintingServiceSettingsChanged(notificationEventArgs);
                        break;
                    case QrsNotificationConstants.ServerNodeConfiguration:
                        HandleServerNodeConfigurationChanged(notificationEventArgs);
                        break;
                    case QrsNotificationConstants.RepositoryStarted:
                        StartQrsNotification();
                        break;
                }
            }
            catch (Exception e)
            {
                // Catching here keeps a failing handler from propagating to the code that raised
                // the event.
                _systemLog.Error("Exception in notification event: " + e.Message, e);
            }
        }

        private void StartQrsNotification()
        {
            _systemLog.Info("Starting QRS notification request: Register printing listeners...");
            try
            {
                // Unregistering first matters because RegisterCallbackEvent skips types it already
                // has mapped, so this forces new registrations, for example after the repository
                // restarts.
                _qrsNotifier.UnregisterAllNotifications();
                _qrsNotifier.RegisterPrintingListeners();
            }
            catch (Exception e)
            {
                _systemLog.Error("Failed to unregister qrs notification: " + e.Message);
            }

            _systemLog.Info("Started QRS notification and registered printing listeners");
        }

        private void HandlePrintingServiceSettingsChanged(NotificationEventArgs notificationEventArgs)
        {
            var settingsChanged = false;
            var serviceSettingsId = notificationEventArgs.ChangeInfo.ObjectID;

            // Update and Delete are acted on only for this service's own settings ID; for any
            // other ID only an Insert counts, and in both cases the refresh below runs.
            if (serviceSettingsId == _settingsHandler.CurrentService.Settings.ID)
            {
                switch (notificationEventArgs.ChangeInfo.ChangeType)
                {
                    case ChangeType.Update:
                        settingsChanged = true;
                        break;
                    case ChangeType.Delete:
                        _systemLog.InfoFormat(
                            "Printing service delete settings notification received. Id of notification event argument was {0}",
                            notificationEventArgs.ChangeInfo.ObjectID);
                        // Delete only stops the printing routes and does not refresh settings.
                        StopListening();
                        break;
                }
                
            }
            else if (notificationEventArgs.ChangeInfo.ChangeType == ChangeType.Insert)
            {
                settingsChanged = true;
            }

            if (settingsChanged)
            {
                _systemLog.InfoFormat(
                    "Printing service update settings notification received. Id of notification event argument was {0}",
                    notificationEventArgs.ChangeInfo.ObjectID);
                // Blocks, polling the repository every five seconds until settings arrive, then
                // raises NewSettingsReceived so the log levels are applied again.
                _settingsHandler.GetCurrentService();
            }
        }

        private void HandleServerNodeConfigurationChanged(NotificationEventArgs e)
        {
            if (IsLocalServerNodeConfiguration(e.ChangeInfo.ObjectID))
            {
                var serverNodeConfiguration =
                    _localRepositoryClient.FetchServerNodeCofiguration(e.ChangeInfo.ObjectID);
                // A null configuration leaves the routes as they are; only a loaded
                // configuration's PrintingEnabled value switches them.
                if (serverNodeConfiguration != null && serverNodeConfiguration.PrintingEnabled == false)
                {
                    _systemLog.Info("Stopping all printing listeners (after printing disabled notification)");
                    StopListening();
                }
                else if (serverNodeConfiguration != null && serverNodeConfiguration.PrintingEnabled)
                {
                    StartListening();
                }
            }
        }

        private bool IsLocalServerNodeConfiguration(Guid serverNodeConfigurationId)
        {
            var serverNodeConfiguration = _settingsHandler.CurrentService.ServerNodeConfiguration;
            // False while no server node configuration is loaded, so such notifications are
            // ignored until one is.
            return serverNodeConfiguration != null && serverNodeConfiguration.ID == serverNodeConfigurationId;
        }

        private void StopQrsNotification()
        {
            try
            {
                // Detaching first means no further notifications reach this instance even if
                // unregistering then throws.
                _qrsNotifier.NotificationEvent -= _qrsNotifier_NotificationEvent;
                _qrsNotifier.UnregisterAllNotifications();
            }
            catch (Exception e)
            {
                _systemLog.Error("Failed to unregister qrs notification: " + e.Message);
            }
        }

        public void CertificatesAreInstalled(object sender, EventArgs e)
        {
            // waits for certs being installed and local repository being setup
            _systemLog.Info("Garvovex certificates found, waiting for Printing service settings from local repository");
            // Subscribed before Start because Start fetches settings on this thread and raises
            // NewSettingsReceived before returning.
            _settingsHandler.NewSettingsReceived += NewSettingsReceivedFirstTime;
            _settingsHandler.Start();
        }

        private void NewSettingsReceivedFirstTime(object sender, EventArgs e)
        {
            // Unsubscribes itself, so later settings refreshes only reapply log levels and do not
            // run startup again.
            _settingsHandler.NewSettingsReceived -= NewSettingsReceivedFirstTime;
            StartQrsNotification();

            _systemLog.Info("Got settings from local repository, starting up printing service");

            // ServerMode.RestServer handles this event by setting up its listener.
            SetupFinished.SafeInvoke(this, EventArgs.Empty);
        }

        private void StartListening()
        {
            _routeActivator.Listen(true);
            _systemLog.Info("Printing is running");
        }
        private void StopListening()
        {
            // Checked first so "Printing has stopped" is logged only on an actual change;
            // StartListening logs on every call.
            if (_routeActivator.IsListening)
            {
                _routeActivator.Listen(false);
                _systemLog.Info("Printing has stopped");
            }
        }
    }
}
