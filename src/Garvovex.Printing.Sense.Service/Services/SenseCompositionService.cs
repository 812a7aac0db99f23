/*
 * Finishes each composed export. The base class is given the composer map, and this subclass
 * supplies an in-memory output stream. After composing, it stores the result and records the
 * outcome on the request queue. An empty stream marks the request Failed with "Empty result". A
 * storage exception marks it Failed with "Cannot store the result" and is not rethrown. Success
 * marks it Completed with the storage location. Log entries are written only in server mode. The
 * call context is looked up from the queue by request id, so the request must have been enqueued
 * with its context.
 */
using System.IO;
using Autofac.Features.Indexed;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Core.Producer;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Sense.Logging;
using System;
using Garvovex.Sense.Common.Logging;

namespace Garvovex.Printing.Sense.Service.Services
{
    internal class SenseCompositionService : BaseCompositionService
    {
        private readonly IQSLogManager _logManager;
        private readonly IExportStorage _exportStorage;
        private readonly IReportRequestQueue _requestQueue;
        private readonly ILogMaster _logMaster;
        private readonly Options _options;

        public SenseCompositionService(IQSLogManager logManager, IIndex<Type, IComposer> producerMap, IExportStorage exportStorage, IReportRequestQueue requestQueue, ILogMaster logMaster, Options options) : base(producerMap)
        {
            _logManager = logManager;
            _exportStorage = exportStorage;
            _requestQueue = requestQueue;
            _logMaster = logMaster;
            _options = options;
        }

        protected override Stream CreateOutputStream(ReportRequest reportRequest)
        {
            // Starts with a 64 KiB buffer, which the stream grows as the composer writes.
            return new MemoryStream(64 * 1024);
        }

        protected override void AfterCompose(Stream stream, ReportRequest reportRequest, CompositionMeta compositionMeta)
        {
            var guid = reportRequest.RequestId;
            // File name is the request id as 32 hex digits without hyphens plus the extension
            // reported by the composition, for example "3f2a…9c.pdf".
            var fileName = string.Format("{0}.{1}", guid.ToString("N"), compositionMeta.FileExtension);

            var callContext = _requestQueue.GetCallContext(guid);

            // A zero-length result is never handed to storage. The request is failed right away
            // and the method returns.
            if (stream.Length == 0)
            {
                if (_options.IsServerMode)
                {
                    var message = string.Format(@"Export request with id '{0}' and owner '{1}\{2}' failed: Empty result",
                        guid.ToString("D"), callContext.UserDirectory, callContext.UserId);
                    _logMaster.AddServiceLogging(_logManager, GetType(), QSLogLevel.Error, callContext.UserDirectory, callContext.UserId, null, callContext.ProxySession, callContext.Proxy.Id.ToString("D"),
                        guid.ToString("D"), null, null, null, null, UseCase.RestRequest, 1, "Empty result", message, null);
                }
                _requestQueue.SetResultInfo(guid, null, ReportRequestStatus.Failed, "Empty result");
                return;
            }

            // Any exception from storing or from success logging lands in the catch, so the
            // request is still given a final Failed status.
            try
            {
                var location = _exportStorage.Store(new ExportResultMetadata { FileName = fileName, MediaType = compositionMeta.MediaType, RequestId = guid }, callContext, stream);
                if (_options.IsServerMode)
                {
                    var message = string.Format(@"Export request with id '{0}' relative to user '{1}\{2}' has completed successfully",
                                                guid.ToString("D"), callContext.UserDirectory, callContext.UserId);
                    _logMaster.AddAuditActivityLogging(_logManager, GetType(), callContext.UserDirectory, callContext.UserId, null, callContext.ProxySession, callContext.Proxy.Id.ToString("D"),
                                                 guid.ToString("D"), null, null, null, null, UseCase.RestRequest, 0, "Success", message, null);
                }
                // The queue's result info is set after logging, and the stored location is the
                // value recorded on Completed.
                _requestQueue.SetResultInfo(guid, location, ReportRequestStatus.Completed, null);
            }
            catch (Exception exception)
            {
                if (_options.IsServerMode)
                {
                    var message = string.Format(@"Export request with id '{0}' and owner '{1}\{2}' failed: Cannot store the result",
                        guid.ToString("D"), callContext.UserDirectory, callContext.UserId);
                    _logMaster.AddServiceLogging(_logManager, GetType(), QSLogLevel.Error, callContext.UserDirectory, callContext.UserId, null, callContext.ProxySession, callContext.Proxy.Id.ToString("D"),
                        guid.ToString("D"), null, null, null, null, UseCase.RestRequest, 2, "Cannot store the result", message, exception);
                }
                _requestQueue.SetResultInfo(guid, null, ReportRequestStatus.Failed, "Cannot store the result");
            }
        }
    }
}
