// Stand-in for the maker's Garvovex.Sense.Communication certificates: the root, server and client certificates in <ApplicationData>/Garvovex/Certificates.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Garvovex.Sense.Communication.Security
{
    public interface ICertSetup
    {
        void InstallSSLIfNotPresent(int port);
        CertContainer RootContainer { get; }
    }

    public class CertContainer
    {
        public GarvovexCertificate Certificate { get; set; }
    }

    public class GarvovexCertificate
    {
        public X509Certificate2 MicrosoftCertificate { get; set; }
    }

    public class CertSetup : ICertSetup
    {
        private static readonly string ApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static readonly string Folder = Path.Combine(ApplicationData, "Garvovex", "Certificates");
        private static readonly string[] Files = { "root.cer", "server.cer", "server.pvk", "client.cer" };

        public bool CertificatesPresent => Files.All(f => File.Exists(Path.Combine(Folder, f)));

        public CertContainer RootContainer => new CertContainer
        {
            Certificate = new GarvovexCertificate { MicrosoftCertificate = new X509Certificate2(Path.Combine(Folder, "root.cer")) }
        };

        public void InstallSSLIfNotPresent(int port)
        {
            var listenerFolder = Path.Combine(ApplicationData, ".mono", "httplistener");
            var certificate = Path.Combine(listenerFolder, port + ".cer");
            if (!File.Exists(certificate))
            {
                Directory.CreateDirectory(listenerFolder);
                File.Copy(Path.Combine(Folder, "server.pvk"), Path.Combine(listenerFolder, port + ".pvk"), true);
                File.Copy(Path.Combine(Folder, "server.cer"), certificate, true);
            }
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                var root = RootContainer.Certificate.MicrosoftCertificate;
                if (store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false).Count == 0)
                {
                    store.Add(root);
                }
            }
        }
    }
}

namespace Garvovex.Sense.Communication.Security.Certificates
{
    public enum CertType
    {
        None,
        Root,
        Server,
        Client
    }

    public class DotNetCert
    {
        public const string GarvovexExtensionOid = "1.3.6.1.4.1.50000.1.1";
        private readonly X509Certificate2 _certificate;

        public DotNetCert(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public CertType GetGarvovexExtensionValue()
        {
            var extension = _certificate.Extensions[GarvovexExtensionOid];
            if (extension == null)
            {
                return CertType.None;
            }
            var raw = extension.RawData;
            return Enum.TryParse(Encoding.UTF8.GetString(raw, 2, raw.Length - 2), true, out CertType type) ? type : CertType.None;
        }
    }
}
