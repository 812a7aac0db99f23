/*
 * Desktop-mode REST server that sets up its listener as soon as the base class reports the server
 * created, with none of the certificate or settings wait of the server-mode variant.
 */
using Garvovex.Printing.Sense.Service.ServerMode;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Service.DesktopMode
{
    public class RestServer : RestServerBase
    {
        public RestServer(
            Options options,
            IQSLogManager logManager,
            ILogMaster logMaster) : base(options, logManager, logMaster)
        {

        }

        protected override void OnServerCreated()
        {
            SetupListener();
        }
    }
}
