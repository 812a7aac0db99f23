/*
 * Registers the service's components in Autofac and chooses the REST server and notifier
 * implementations by desktop or server mode. Most services are registered as single instances
 * shared across the container. The REST server keeps Autofac's default of a new instance per
 * resolve. The mashup module is configured from the same options object.
 */
using System.Reflection;
using Autofac;
using Autofac.Integration.WebApi;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Service.Controllers;
using Garvovex.Printing.Sense.Service.Notification;
using Garvovex.Printing.Sense.Service.DesktopMode;
using Garvovex.Printing.Sense.Service.Services;
using Garvovex.Printing.Sense.Service.ServerMode;
using Garvovex.Sense.Common.Security.Certificates;

namespace Garvovex.Printing.Sense.Service.Ioc
{
    public class PrintingModule : Autofac.Module
    {
        private readonly Options _options;
        public PrintingModule(Options options)
        {
            _options = options;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // The options are marked externally owned, so disposing the container does not dispose
            // them.
            builder.RegisterInstance(_options).ExternallyOwned();
            //Autofac WebApi will fail if a webapi constructor parameter cannot be resolved to some class instance registered in Autofac
            builder.RegisterApiControllers(Assembly.GetAssembly(typeof(PrintingController)));
            builder.RegisterType<PrintingService>().SingleInstance().As<IPrintingService>();
            builder.RegisterType<ReportRequestQueue>().SingleInstance().As<IReportRequestQueue>();
            builder.RegisterType<TreeTransformationService>().SingleInstance().As<ITreeTransformationService>();
            builder.RegisterType<SenseCompositionService>().SingleInstance().As<ICompositionService>();
            builder.RegisterType<RouteActivator>().SingleInstance();

            // Only server mode registers the settings handler and server setup, under all their
            // interfaces. Starter resolves ICertSetup and ICertificatesInstalled only in server
            // mode.
            if (_options.IsDesktopMode)
            {
                builder.RegisterType<DesktopMode.RestServer>().As<IRestServer>();
                builder.RegisterType<DesktopQrsNotifier>().SingleInstance().As<IQrsNotifier>();
            }
            else
            {
                builder.RegisterType<ServerMode.RestServer>().As<IRestServer>();
                builder.RegisterType<SettingsHandler>().SingleInstance().AsImplementedInterfaces();
                builder.RegisterType<ServerSetup>().SingleInstance().AsImplementedInterfaces();
                builder.RegisterType<QrsNotifier>().SingleInstance().As<IQrsNotifier>();
            }
            builder.RegisterType<LogVerbositySettingConverter>().SingleInstance().AsImplementedInterfaces();
            // The options are passed positionally, so their order must match the parameters of
            // that module's constructor.
            builder.RegisterModule(new Sense.Mashup.Module(
                _options.IsDesktopMode, _options.ProxyUrl, _options.StoragePath, _options.Host, _options.Port, 
                _options.ExportRequestExpiration, _options.WsPath));
        }
    }
}
