// Stand-in for the maker's Garvovex.Printing.Sense.Mashup module: registers the logging, storage, repository, certificates and export pipeline services.
using Autofac;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Core.Producer;
using Garvovex.Printing.Sense.Core.Trees.Content;
using Garvovex.Printing.Sense.Core.Trees.Content.Pdf;
using Garvovex.Printing.Sense.Core.Trees.Content.Powerpoint;
using Garvovex.Printing.Sense.Logging;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Printing.Sense.Trees.Powerpoint;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Common.Security.Certificates;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Mashup
{
    public class Module : Autofac.Module
    {
        private readonly bool _isDesktopMode;
        private readonly string _proxyUrl;
        private readonly string _storagePath;

        public Module(bool isDesktopMode, string proxyUrl, string storagePath, string host, int port, int exportRequestExpiration, string wsPath)
        {
            _isDesktopMode = isDesktopMode;
            _proxyUrl = proxyUrl;
            _storagePath = storagePath;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<QSLogManager>().AsSelf().As<IQSLogManager>().SingleInstance();
            builder.RegisterType<LogMaster>().As<ILogMaster>().SingleInstance();
            builder.RegisterType<LogEntityManager>().As<ILogEntityManager>();
            builder.Register(c => new FileExportStorage(_storagePath)).As<IExportStorage>().SingleInstance();
            builder.Register(c => new LocalNode(_proxyUrl)).As<ILocalNode>().SingleInstance();
            builder.RegisterType<RenderingManager>().SingleInstance();
            builder.RegisterType<ContentNodeResolverFactory>().As<IContentNodeResolverFactory>().SingleInstance();
            builder.RegisterType<ImageComposer>().Keyed<IComposer>(typeof(ImageDocumentNode));
            builder.RegisterType<PdfComposer>().Keyed<IComposer>(typeof(PdfDocumentNode));
            builder.RegisterType<PowerpointComposer>().Keyed<IComposer>(typeof(PowerpointDocumentNode));
            if (!_isDesktopMode)
            {
                builder.RegisterType<LocalRepositoryClient>().AsSelf().As<ILocalRepositoryClient>().SingleInstance();
                builder.RegisterType<CertSetup>().AsSelf().As<ICertSetup>().SingleInstance();
                builder.RegisterType<CertificatesInstalled>().As<ICertificatesInstalled>().SingleInstance();
            }
        }
    }
}
