/*
 * Holds the current printing service fetched from the local repository and raises
 * NewSettingsReceived after each fetch; its own ApplySettings handler turns the settings into log
 * levels.
 */
using System;
using System.Threading;
using Garvovex.Printing.Sense.Domain.Model;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public class SettingsHandler : ISettingsHandler
    {
        private readonly ILocalRepositoryClient _localRepositoryClient;
        private readonly IQSLogManager _logManager;
        private readonly ILogVerbositySettingConverter _logVerbositySettingConverter;
        /// <summary>
        /// Volatile, so a service stored on one thread is seen by readers on another; it stays null
        /// until the first fetch.
        /// </summary>
        private volatile PrintingService _currentService;

        public SettingsHandler(IQSLogManager logManager, ILocalRepositoryClient localRepositoryClient, ILogVerbositySettingConverter logVerbositySettingConverter)
        {
            _logManager = logManager;
            _localRepositoryClient = localRepositoryClient;
            _logVerbositySettingConverter = logVerbositySettingConverter;
            NewSettingsReceived += ApplySettings;
        }

        /// <summary>
        /// Throws NullReferenceException if read before the first successful fetch.
        /// </summary>
        public PrintingServiceSettings CurrentSettings => _currentService.Settings;
        public PrintingService CurrentService => _currentService;

        public event EventHandler NewSettingsReceived;

        private void ApplySettings(object sender, EventArgs eventArgs)
        {
            _logManager.SetLogLevel(_logVerbositySettingConverter.Convert(CurrentSettings));
        }

        public void Start()
        {
            GetCurrentService();
        }

        public void StartListeningForSettingsChanges()
        {
            // Removing before adding keeps ApplySettings subscribed once instead of attaching a
            // duplicate.
            NewSettingsReceived -= ApplySettings;
            NewSettingsReceived += ApplySettings;
        }

        public void GetCurrentService()
        {
            // Blocks the calling thread, retrying every five seconds until the repository returns
            // settings, with no timeout.
            while ((_currentService = _localRepositoryClient.FetchPrintingSettings())==null)
            {
                Thread.Sleep(5000);
            }
            OnNewSettingsReceived();
        }

        private void OnNewSettingsReceived()
        {
            NewSettingsReceived.SafeInvoke(this, EventArgs.Empty);
        }

    }
}
