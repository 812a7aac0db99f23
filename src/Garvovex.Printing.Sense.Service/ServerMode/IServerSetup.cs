/*
 * Raises SetupFinished; CertificatesAreInstalled has the EventHandler shape, so it can be
 * subscribed to another event.
 */
using System;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public interface IServerSetup
    {
        event EventHandler SetupFinished;
        void CertificatesAreInstalled(object sender, EventArgs e);
    }
}
