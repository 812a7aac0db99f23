/*
 * Server-mode REST server that installs SSL for its port during configuration and waits to set up
 * its listener until ServerSetup reports that certificates and settings are ready.
 */
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public class RestServer : RestServerBase
    {
        private readonly ICertSetup _certSetup;
        private readonly IServerSetup _serverSetup;
        private readonly Garvovex.Sense.Common.Security.ISecuritySetup _setup;

        public RestServer(
            Options options,
            IQSLogManager logManager,
            ILogMaster logMaster,
            ICertSetup certSetup,
            IServerSetup serverSetup) : base(options, logManager, logMaster)
        {
            _certSetup = certSetup;
            _serverSetup = serverSetup;
        }

        protected override void OnServerCreated()
        {
            // Subscribed before CertificatesAreInstalled, which fetches settings on this thread
            // and raises SetupFinished from there, so the event is not missed.
            _serverSetup.SetupFinished += (sender, e) => SetupListener();
            _serverSetup.CertificatesAreInstalled(this, new System.EventArgs());
        }

        protected override void OnConfig()
        {
            _certSetup.InstallSSLIfNotPresent(4899);
        }
    }
}
