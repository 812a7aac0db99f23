/*
 * Holds the start and stop logic shared by the REST servers. Start applies licenses for the PDF,
 * slide and imaging libraries, lets subclasses adjust the configuration in OnConfig, creates the
 * self-host server, and then calls OnServerCreated. Subclasses use SetupListener to open the
 * server within the configured timeout. Stop closes and disposes the server. Any failure during
 * Start is logged and rethrown.
 */
using System;
using System.IO;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;
using System.Web.Http.SelfHost;
using System.Reflection;


namespace Garvovex.Printing.Sense.Service
{
    public abstract class RestServerBase : IRestServer
    {
        private readonly IQSLogManager _logManager;
        private readonly ILogMaster _logMaster;
        protected static readonly Type DeclaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private HttpSelfHostServer _server;
        private HttpSetup _httpSetup;
        /// <summary>
        /// Runs once the self-host server object exists, so SetupListener can be called from it.
        /// </summary>
        protected abstract void OnServerCreated();

        protected RestServerBase(
            Options options,
            IQSLogManager logManager,
            ILogMaster logMaster)
        {
            _logManager = logManager;
            _logMaster = logMaster;
            Options = options;
        }

        protected Options Options { get; set; }

        public void Start(HttpSetup httpSetup)
        {
            _httpSetup = httpSetup;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                                         $"{typeof(RestServerBase).Namespace}.Aspose.Total.lic"))
                {
                    // PDF library
                    Aspose.Pdf.License pdfLicense = new Aspose.Pdf.License();
                    pdfLicense.SetLicense(stream);
                    // The stream is rewound so the slide license reads it from the start.
                    stream.Seek(0, SeekOrigin.Begin);
                    // PowerPoint library
                    Aspose.Slides.License pptLicense = new Aspose.Slides.License();
                    pptLicense.SetLicense(stream);
                    // Imaging library
                    Aspose.Imaging.License imagingLicense = new Aspose.Imaging.License();
                    imagingLicense.SetLicense("Aspose.Total.lic");
                    // Http Configuration, etc
                    OnConfig();
                    // The configuration is read here, after OnConfig, so changes a subclass makes
                    // there take effect.
                    _server = new HttpSelfHostServer(httpSetup.Config);
                    OnServerCreated();
                }
            }
            catch
            {
                _logMaster.AddServiceLogging(_logManager, GetType(), QSLogLevel.Error, UseCase.Other, 1,
                    "Failed to start server", "Unexpected exception while trying to start rest server");
                throw;
            }
        }

        protected virtual void OnConfig() {}

        protected void SetupListener()
        {
            // The open is waited on for at most TimeoutMsec, which defaults to 30000 ms. If the
            // wait expires, a TimeoutException is thrown and nothing is logged as listening.
            if (!_server.OpenAsync().Wait(Options.TimeoutMsec))
            {
                throw new TimeoutException("The printing service server timed out.");
            }
            string msg = $"Printing server listening on {_httpSetup.AbsoluteUri}";
            _logMaster.AddServiceLogging(_logManager, GetType(), QSLogLevel.Info, UseCase.Other, 0, "Success", msg);
        }

        public void Stop()
        {
            // There is nothing to close when Start never created a server.
            if (_server == null)
            {
                return;
            }
            if (!_server.CloseAsync().Wait(Options.TimeoutMsec))
            {
                throw new TimeoutException(
                    $"The service stop request timed out after {Options.TimeoutMsec / 1000} second(s).");
            }
            _server.Dispose();
        }
    }
}
