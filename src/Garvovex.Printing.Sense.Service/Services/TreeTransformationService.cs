/*
 * Runs report template transformations that need content from external sources. A new report
 * request is stored by request ID and starts a transformation, which may emit content node
 * requests; these are tagged with the request ID, grouped by connection string and handed to
 * resolvers. Each response returns through Process(IContentNodeResponse), is matched to its report
 * by that ID and applied, and may emit more requests. When a step emits nothing and the
 * transformation reports resolved, the report leaves the map and goes to composition.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Core.Trees;

namespace Garvovex.Printing.Sense.Service.Services
{
    public class TreeTransformationService: ITreeTransformationService
    {
        private readonly IContentNodeResolverFactory _contentNodeResolverFactory;
        private readonly ICompositionService _compositionService;
        private readonly Options _options;
        private readonly IReportRequestQueue _reportRequestQueue;
        /// <summary>
        /// Holds in-flight reports by request ID; an entry exists from the first Process call until
        /// composition starts.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ReportRequestWrapper> _reportMap = new ConcurrentDictionary<Guid, ReportRequestWrapper>();

        public TreeTransformationService(IContentNodeResolverFactory contentNodeResolverFactory, ICompositionService compositionService, IReportRequestQueue reportRequestQueue, Options options)
        {
            _reportRequestQueue = reportRequestQueue;
            _contentNodeResolverFactory = contentNodeResolverFactory;
            _compositionService = compositionService;
            _options = options;
        }

        public void Process(ReportRequest reportRequest)
        {
            var reportRequestId = reportRequest.RequestId;
            var reportRequestWrapper = new ReportRequestWrapper { Request = reportRequest};
            // A request ID already in the map is ignored, so submitting the same request twice
            // starts only one transformation.
            if (_reportMap.TryAdd(reportRequestId, reportRequestWrapper))
            {
                // Locking the wrapper serializes the first step with response steps for the same
                // report, while different reports run in parallel.
                lock (reportRequestWrapper)
                {
                    Process(reportRequestWrapper);
                }
            }
        }

        public void Process(IContentNodeResponse contentNodeResponse)
        {
            var reportRequestId = contentNodeResponse.TransformationId;
            ReportRequestWrapper reportRequestWrapper;
            // Responses for IDs not in the map, for example after composition has begun, are
            // dropped.
            if (_reportMap.TryGetValue(reportRequestId, out reportRequestWrapper))
            {
                lock (reportRequestWrapper)
                {
                    Process(reportRequestWrapper, contentNodeResponse);
                }
            }
        }

        private void Process(ReportRequestWrapper reportRequestWrapper, IContentNodeResponse contentNodeResponse = null)
        {
            var reportRequest = reportRequestWrapper.Request;
            var tcTransformationConfig = new TcTransformationConfig
            {
                VariableMap = reportRequest.Params
            };
            // Every transformation sees an isDesktopMode variable of "true" or "false" alongside
            // the request parameters.
            tcTransformationConfig.VariableMap["isDesktopMode"] = _options.IsDesktopMode ? "true" : "false";
            var tcTransformation = new TcTransformation(reportRequest.Template.Tree, tcTransformationConfig);
            List<IContentNodeRequest> contentRequests;
            if (contentNodeResponse == null)
            {
                _reportRequestQueue.UpdateStatus(reportRequest.RequestId, ReportRequestStatus.Transforming);
                contentRequests = tcTransformation.Begin().ToList();
                // Tallies how many content requests were sent and how many responses have come
                // back for this report.
                reportRequestWrapper.RequestCount += contentRequests.Count;
            }
            else
            {
                _reportRequestQueue.UpdateStatus(reportRequest.RequestId, ReportRequestStatus.Resolving);
                contentRequests = tcTransformation.ApplyResponse(contentNodeResponse).ToList();
                reportRequestWrapper.ResponseCount++;
            }

            // request for more
            if (contentRequests.Any())
            {
                // Stamps the request ID on each content request so its response finds this report
                // through TransformationId.
                contentRequests.ForEach(r => r.TransformationId = reportRequest.RequestId);
                // For example, three requests where two share connection A and one uses B give two
                // resolver calls, one per connection.
                foreach (var rGroup in contentRequests.GroupBy(r => r.ConnectionString))
                {
                    var connectionString = rGroup.Key;
                    var resolver = _contentNodeResolverFactory.Get(connectionString);
                    resolver.Process(rGroup);
                }
            }
            else if (tcTransformation.IsResolved)
            {
                ReportRequestWrapper tmpRequest;
                // Removed before composing so a late response no longer matches this report.
                _reportMap.TryRemove(reportRequest.RequestId, out tmpRequest);
                _compositionService.Compose(reportRequest);
            }
            // we wait until next callback
        }

        /// <summary>
        /// Pairs a report request with its counters and serves as the lock object for that report.
        /// </summary>
        private class ReportRequestWrapper
        {
            public ReportRequest Request;
            public int RequestCount;
            public int ResponseCount;
        }
    }

    
}
