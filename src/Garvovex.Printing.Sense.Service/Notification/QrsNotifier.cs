/*
 * Registers callback endpoints with the local repository for printing settings and server node
 * changes, and re-raises each received change as NotificationEvent. Registrations are kept in a
 * concurrent map from notification type name to the handle the repository returned, and a type
 * already in the map is not registered again until UnregisterAllNotifications clears it. Dispose
 * unregisters everything while a flag lets the disposal checks pass during that cleanup.
 * Registration failures are logged rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Garvovex.Printing.Sense.Service.ServerMode;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Printing.Sense.Domain.Model;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Service.Notification
{
    public sealed class QrsNotifier : IDisposable, IQrsNotifier
    {
        private const string DisposeMessage = "QrsNotifier is disposed.";
        /// <summary>
        /// Resolved through reflection once, giving the logger the QrsNotifier type.
        /// </summary>
        private static readonly Type DeclaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly DisposeLock _disposeLock = new DisposeLock();
        private readonly IQSLog _log;
        /// <summary>
        /// Maps a notification type name to the repository handle needed later to unregister it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Guid> _registeredNotifications;
        /// <summary>
        /// True only while Dispose runs, so CheckDisposed lets the unregistration inside Dispose
        /// through.
        /// </summary>
        private bool _disposing;
        private readonly ILocalRepositoryClient _localRepositoryClient;
        private readonly ISettingsHandler _settingsHandler;

        public QrsNotifier(IQSLogManager qsLogManager, ILocalRepositoryClient localRepositoryClient,
            ISettingsHandler settingsHandler)
        {
            if (qsLogManager == null)
            {
                throw new ArgumentNullException(nameof(qsLogManager));
            }

            if (localRepositoryClient == null)
            {
                throw new ArgumentNullException(nameof(localRepositoryClient));
            }

            if (settingsHandler == null)
            {
                throw new ArgumentNullException(nameof(settingsHandler));
            }
            _localRepositoryClient = localRepositoryClient;
            _settingsHandler = settingsHandler;
            _log = qsLogManager.GetLogger(Facility.System, DeclaringType);
            _registeredNotifications = new ConcurrentDictionary<string, Guid>();
           
        }

        public event EventHandler<NotificationEventArgs> NotificationEvent;

        public void HandleNotifications(List<ExternalChangeInfo> changeInfos)
        {
            foreach (var singleChangeInfo in changeInfos)
            {
                // Raises one event per change, in list order; an empty list raises nothing.
                NotificationEvent.SafeInvoke(this, new NotificationEventArgs{ChangeInfo = singleChangeInfo});
            }
        }

        public void RegisterPrintingListeners()
        {
            RegisterCallbackEvent(QrsNotificationConstants.PrintingServiceSettings);
            RegisterCallbackEvent(QrsNotificationConstants.ServerNodeConfiguration);
        }

        public void UnregisterAllNotifications()
        {
            CheckDisposed();
            // Iterates a snapshot array so entries can be removed from the live dictionary inside
            // the loop. The remote handle is unregistered before the local entry is removed, and
            // an exception there ends the loop with the remaining entries still mapped.
            foreach (var keyValuePair in _registeredNotifications.ToArray())
            {
                UnregisterCallback(keyValuePair.Value);
                Guid value;
                if (!_registeredNotifications.TryRemove(keyValuePair.Key, out value))
                {
                    _log.DebugFormat("Failed to unregister notification {0}", keyValuePair.Value);
                }
            }
        }

        private string GetCallbackUri()
        {
            var hostName = _settingsHandler.CurrentService.ServerNodeConfiguration.HostName;
            return string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/printing/notified", hostName,
                4899);
        }

        private void RegisterCallbackEvent(string typeName)
        {
            // Called outside the try, so a disposal error propagates instead of being logged.
            CheckDisposed();
            try
            {
                Guid value;
                // A type already mapped is skipped, which is why StartQrsNotification in
                // ServerSetup unregisters everything before registering again.
                if (!_registeredNotifications.TryGetValue(typeName, out value))
                {
                    var registration = _localRepositoryClient.RegisterNotificationEndpoint(typeName, GetCallbackUri());
                    // A null registration leaves the type unmapped, so a later call tries again.
                    if (registration != null)
                    {
                        var handle = registration.value;

                        // TryAdd fails only if another caller stored the same type between the
                        // lookup above and this point.
                        if (!_registeredNotifications.TryAdd(typeName, handle))
                        {
                            _log.DebugFormat(
                                "Failed to register notification callback type {0} since it was already registered",
                                typeName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any repository or settings failure is logged and swallowed, so the other
                // listener type can still be registered.
                _log.Error("Failed to register notification callback type " + typeName, e);
            }
        }

        private void UnregisterCallback(Guid handle)
        {
            CheckDisposed();
            _localRepositoryClient.UnregisterNotificationHandle(handle.ToString());
        }

        public void Dispose()
        {
            if (_disposeLock.Disposed)
                return;
            try
            {
                _disposing = true;
                // UnregisterAllNotifications and UnregisterCallback call CheckDisposed, which
                // throws when PeekDisposed is true and _disposing is false; setting the flag first
                // lets them run.
                UnregisterAllNotifications();
            }
            catch (Exception e)
            {
                _log.Error("While unregistering all notifications from Qrs", e);
            }
            finally
            {
                _disposing = false;
            }
        }

        private void CheckDisposed()
        {
            if (_disposeLock.PeekDisposed && !_disposing)
                throw new ObjectDisposedException(DisposeMessage);
        }
    }
}
