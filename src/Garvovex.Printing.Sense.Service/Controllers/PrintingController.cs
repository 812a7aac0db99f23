/*
 * Accepts export requests for objects, sheets and stories as images, PDF or PowerPoint, and
 * reports their progress. Each export action validates its request, picks a UseCase and passes the
 * matching IPrintingService method to RunExport. RunExport builds a call context from the request
 * headers in server mode, starts the export and returns the Guid it yields. Clients then poll
 * CheckStatus with that Guid until the status is Succeeded and a location comes back. Audit
 * entries are written only in server mode, the only case where a call context exists.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Cors;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Printing.Sense.Service.Extensions;
using Garvovex.Printing.Sense.Service.Model;
using Garvovex.Printing.Sense.Service.Services;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;
using ImageType = Garvovex.Printing.Sense.Service.Model.ImageType;

namespace Garvovex.Printing.Sense.Service.Controllers
{
    [RoutePrefix(RoutePrefix.PRINTING_ROUTE_PREFIX)]
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class PrintingController : ApiController
    {
        private readonly IExportStorage _exportStorage;
        private readonly Options _options;
        private readonly IQSLogManager _logManager;
        private readonly ILogMaster _logMaster;
        private readonly IPrintingService _psvc;

        private readonly IQSLog _serviceLog;
        private readonly IQSLog _auditActivityLog;

        public PrintingController(IPrintingService printingSvc, IExportStorage exportStorage, Options options, IQSLogManager logManager, ILogMaster logMaster)
        {
            _psvc = printingSvc;
            _exportStorage = exportStorage;
            _options = options;
            _logManager = logManager;
            _logMaster = logMaster;
            // GetType gives the runtime type, so a subclass would log under its own type.
            Type type = this.GetType();
            _serviceLog = logManager.GetLogger(Facility.PrintingService, type);
            _auditActivityLog = logManager.GetLogger(Facility.AuditActivity, type);
        }

        [Route("onlineobject/image")]
        [HttpPost]
        public ExportObjectResponse ExportChartImageOnline(OnlineExportImageRequest exportConfig, Guid requestId)
        {
            // ImageOutput must be present because its OutFormat picks the use case below.
            if (exportConfig == null)
            {
                throw new ArgumentNullException("exportConfig");
            }

            if (exportConfig.Visualization == null)
            {
                throw new ArgumentException("Visualization is null", "exportConfig");
            }

            if (exportConfig.ImageOutput == null)
            {
                throw new ArgumentException("ImageOutput is null", "exportConfig");
            }

            // The engine URL is checked only in server mode and only when it is given; a relative
            // value such as "engine/app" fails the absolute-URI test and is rejected.
            if (_options.IsServerMode && string.IsNullOrEmpty(exportConfig.EngineUrl) == false)
            {
                if (!Uri.IsWellFormedUriString(exportConfig.EngineUrl, UriKind.Absolute))
                {
                    throw new ArgumentException("EngineUrl is not a valid absolute URL", "exportConfig");
                }
            }


            // OnlineImageType defines only Png, so ExportJpg is reached here only by an undefined
            // numeric value.
            UseCase exportRequestType = exportConfig.ImageOutput.OutFormat == OnlineImageType.Png ? UseCase.ExportPng : UseCase.ExportJpg;
            return RunExport(_psvc.OnlineExportChartToImage, exportConfig, requestId, exportRequestType);
        }

        [Route("object/image")]
        [HttpPost]
        public ExportObjectResponse ExportChartImage(ExportImageRequest exportConfig, Guid requestId)
        {
            if (exportConfig == null)
            {
                throw new ArgumentNullException("exportConfig");
            }

            if (exportConfig.ObjTree == null)
            {
                throw new ArgumentException("ObjectTree is null", "exportConfig");
            }
            // ImageType.Jpeg maps to ExportJpg; the use case only selects the audit message, not
            // the output format.
            UseCase exportRequestType = exportConfig.ImageType == ImageType.Png ? UseCase.ExportPng : UseCase.ExportJpg;
            return RunExport(_psvc.ExportChartToImage, exportConfig, requestId, exportRequestType);
        }

        [Route("object/pdf")]
        [HttpPost]
        public ExportObjectResponse ExportChartPdf(ExportPdfRequest exportConfig, Guid requestId)
        {
            if ( exportConfig == null )
            {
                throw new ArgumentNullException("exportConfig");
            }

            if ( exportConfig.ObjTree == null )
            {
                throw new ArgumentException("ObjectTree is null", "exportConfig");
            }
            // The comparison is ordinal and case-sensitive, so a tree typed "Sheet" is audited as
            // an object PDF.
            var exportRequestType = exportConfig.ObjTree.Type == "sheet" ? UseCase.ExportSheetPdf : UseCase.ExportObjectPdf;
            return RunExport(_psvc.ExportChartToPdf, exportConfig, requestId, exportRequestType);
        }

        [Route("story/ppt")]
        [HttpPost]
        public ExportObjectResponse ExportStoryPpt(ExportStoryToPptRequest exportConfig, Guid requestId)
        {
            if (exportConfig == null)
            {
                throw new ArgumentNullException("exportConfig");
            }

            if (exportConfig.ObjTree == null)
            {
                throw new ArgumentException("ObjectTree is null", "exportConfig");
            }

            return RunExport(_psvc.ExportStoryToPpt, exportConfig, requestId, UseCase.ExportStoryPpt);
        }

        [Route("story/pdf")]
        [HttpPost]
        public ExportObjectResponse ExportStoryPdf(ExportPdfRequest exportConfig, Guid requestId)
        {
            if (exportConfig == null)
            {
                throw new ArgumentNullException("exportConfig");
            }

            if (exportConfig.ObjTree == null)
            {
                throw new ArgumentException("ObjectTree is null", "exportConfig");
            }
            return RunExport(_psvc.ExportStoryToPdf, exportConfig, requestId, UseCase.ExportStoryPdf);
        }

        /// <summary>
        /// Generic over the request type, so one path serves all five export actions; the UseCase
        /// affects only the audit message, while the returned Guid comes from the export function.
        /// </summary>
        private ExportObjectResponse RunExport<T>(Func<T, Guid, ICallContext, Guid> exportFunc, T config, Guid reqId, UseCase exportRequestType) where T : IExportRequest
        {
            // Stays null outside server mode and is passed to the export function as null.
            ICallContext callContext = null;
            if (_options.IsServerMode)
            {
                // The headers are turned into a name/value collection, from which the initializer
                // fills the context that the audit log later reads.
                var callContextHeaders = Request.Headers.ToNameValueCollection();
                callContext = new CallContext();
                new CallContextInitializer(callContext).Initialize(callContextHeaders);
            }

            // The export runs first, so an export that throws leaves no audit entry; the audit
            // records the client's reqId, not the Guid returned here.
            Guid result = exportFunc(config, reqId, callContext);
            AddExportAuditActivityLogMessage(config, reqId, callContext, exportRequestType);

            return new ExportObjectResponse { RequestId = result };
        }

        /// <summary>
        /// Returns three shapes: a 404 with text for an unknown or expired id, a plain object with
        /// Status, Error and Location once Succeeded, and otherwise a 200 carrying Status and Error
        /// with headers against caching; any exception becomes a 500 with its message.
        /// </summary>
        [Route("request/status")]
        [HttpGet]
        public object CheckStatus(Guid requestId)
        {
            try
            {
                var info = _psvc.GetRequestLifetimeInfo(requestId);
                if (info == null)
                {
                    return Request.CreateResponse(HttpStatusCode.NotFound, $"Request {requestId} does not exist or is expired");
                }
                if (info.Status == ReportRequestStatus.Succeeded)
                {
                    return new { Status = info.Status, Error = info.Error, Location = info.ExternalPath };
                }
                var response = Request.CreateResponse(HttpStatusCode.OK, new { Status = info.Status, Error = info.Error });
                // Polling clients must see each new status, so the response forbids caching with
                // no-cache, must-revalidate and a max age of zero.
                response.Headers.CacheControl = new CacheControlHeaderValue { Public = true, MaxAge = TimeSpan.Zero, MustRevalidate = true, NoCache = true };
                // An Expires date a year before the current local time marks the content stale
                // even for caches that go by Expires alone.
                response.Content.Headers.Expires = new DateTimeOffset(DateTime.Now.AddYears(-1));
                return response;
            }
            catch (Exception e)
            {
                // Only the message is returned; the exception is not logged here.
                return Request.CreateResponse(HttpStatusCode.InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Builds one message per use case and writes it to the audit log as a success with code 0;
        /// for ExportSheetPdf with directory D, user U and asset A the message reads "User 'D\U'
        /// requested the export to Pdf of the sheet with id 'A'".
        /// </summary>
        private void AddExportAuditActivityLogMessage<T>(T config, Guid requestId, ICallContext callContext, UseCase exportRequestType)
           where T : IExportRequest
        {
            // Outside server mode the call context is null and every branch below reads its user
            // fields, so the method stops here.
            if (!_options.IsServerMode)
                return;

            var assetId = config.GetObjectId();
            var assetName = config.GetObjectName();
            var assetType = config.GetObjectType();
            string message;
            switch (exportRequestType)
            {
                // Image and object PDF messages include the asset type; sheet and story messages
                // leave it out.
                case UseCase.ExportPng:
                    message = string.Format("User '{0}\\{1}' requested the export to {2} of the {3} of type '{4}' with id '{5}'", callContext.UserDirectory, callContext.UserId, "Png", "object", assetType, assetId);
                    break;
                case UseCase.ExportJpg:
                    message = string.Format("User '{0}\\{1}' requested the export to {2} of the {3} of type '{4}' with id '{5}'", callContext.UserDirectory, callContext.UserId, "Jpg", "object", assetType, assetId);
                    break;
                case UseCase.ExportObjectPdf:
                    message = string.Format("User '{0}\\{1}' requested the export to {2} of the {3} of type '{4}' with id '{5}'", callContext.UserDirectory, callContext.UserId, "Pdf", "object", assetType, assetId);
                    break;
                case UseCase.ExportSheetPdf:
                    message = string.Format("User '{0}\\{1}' requested the export to {2} of the {3} with id '{4}'", callContext.UserDirectory, callContext.UserId, "Pdf", "sheet", assetId);
                    break;
                case UseCase.ExportStoryPpt:
                    message = string.Format("User '{0}\\{1}' requested the export to {2} of the {3} with id '{4}'", callContext.UserDirectory, callContext.UserId, "Pptx", "story", assetId);
                    break;
                case UseCase.ExportStoryPdf:
                    message = string.Format("User '{0}\\{1}' requested the export to {2} of the {3} with id '{4}'", callContext.UserDirectory, callContext.UserId, "Pdf", "story", assetId);
                    break;
                default:
                    {
                    // An unknown use case still gets an audit entry, but first a warning with code
                    // 1 and "Failure" goes to the service log.
                    message = string.Format("User '{0}\\{1}' requested an export with id '{2}'", callContext.UserDirectory, callContext.UserId, assetId);
                    _logMaster.AddServiceLogging(_logManager, GetType(), QSLogLevel.Warn, callContext.UserDirectory, 
                        callContext.UserId, null, callContext.ProxySession, callContext.Proxy.Id.ToString("D"), requestId.ToString("D"), assetId, assetName, null,
                        null, exportRequestType,
                        1, "Failure", "Missing export use case. The export request will be nevertheless processed.");
                }
                    break;
            }
            // Proxy.Id and requestId use the "D" format, the hyphenated 32-digit form; the asset
            // id and name come from the request itself.
            _logMaster.AddAuditActivityLogging(_logManager, GetType(), callContext.UserDirectory, callContext.UserId, 
                null, callContext.ProxySession, callContext.Proxy.Id.ToString("D"), requestId.ToString("D"), assetId, assetName, null, 
                null, exportRequestType, 0, "Success", message);
        }

        public const int DownloadTimeoutMsec = 60000;

        /// <summary>
        /// StreamContent disposes the stream when the response is disposed, so the response takes
        /// ownership of it. The file name, media type and length all come from the metadata, so
        /// Size must match the bytes in the stream.
        /// </summary>
        private HttpResponseMessage CreateDownloadResponse(Stream stream, ExportResultMetadata exportResultMetadata)
        {
            var result = new HttpResponseMessage
            {
                Content = new StreamContent(stream)
            };
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = exportResultMetadata.FileName };
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(exportResultMetadata.MediaType);
            result.Content.Headers.ContentLength = exportResultMetadata.Size;
            return result;
        }
    }
}
