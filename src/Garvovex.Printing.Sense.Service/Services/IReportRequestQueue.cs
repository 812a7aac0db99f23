/*
 * Tracks report requests by Guid: a request is enqueued with its call context, later gets a status
 * or a result path with an error, and its lifetime info or call context is read back by the same
 * id.
 */
using System;
using Garvovex.Printing.Sense.Core;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Garvovex.Printing.Sense.Service.Services
{
    public interface IReportRequestQueue
    {
        bool Enqueue(ReportRequest reportRequest, ICallContext callContext);
        bool SetResultInfo(Guid requestId, string externalPath, ReportRequestStatus status, string error);
        bool UpdateStatus(Guid requestId, ReportRequestStatus status);
        RequestLifetimeInfo GetRequestLifetimeInfo(Guid requestId);

        ICallContext GetCallContext(Guid id);
    }
}
