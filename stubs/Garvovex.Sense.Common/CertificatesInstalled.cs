// Stand-in for the maker's Garvovex.Sense.Common certificate watch: polls the certificates folder until every certificate is there.
using System;
using System.Threading;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Garvovex.Sense.Common.Security
{
    public interface ISecuritySetup
    {
    }
}

namespace Garvovex.Sense.Common.Security.Certificates
{
    public interface ICertificatesInstalled
    {
        event EventHandler CertificatesInstalledEventHandler;
        void Start();
        void Stop();
    }

    public class CertificatesInstalled : ICertificatesInstalled
    {
        private const int PollIntervalMsec = 2000;
        private readonly CertSetup _certSetup;
        private Timer _timer;
        private int _raised;

        public CertificatesInstalled(CertSetup certSetup)
        {
            _certSetup = certSetup;
        }

        public event EventHandler CertificatesInstalledEventHandler;

        public void Start() => _timer = new Timer(Poll, null, 0, PollIntervalMsec);

        public void Stop() => _timer?.Dispose();

        private void Poll(object state)
        {
            if (!_certSetup.CertificatesPresent || Interlocked.Exchange(ref _raised, 1) == 1)
            {
                return;
            }
            Stop();
            CertificatesInstalledEventHandler.SafeInvoke(this, EventArgs.Empty);
        }
    }
}
