/*
 * Each export method takes the request, the client's request id and a call context, which
 * PrintingController passes as null outside server mode. It returns a Guid that the client later
 * uses to poll GetRequestLifetimeInfo, where a null result is reported as unknown or expired.
 */
using System;
using Garvovex.Printing.Sense.Service.Model;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Garvovex.Printing.Sense.Service.Services
{
    public interface IPrintingService
    {
        RequestLifetimeInfo GetRequestLifetimeInfo(Guid id);
        Guid ExportChartToImage(ExportImageRequest config, Guid requestId, ICallContext callContext);
        Guid ExportChartToPdf(ExportPdfRequest config, Guid requestId, ICallContext callContext);
        Guid ExportStoryToPdf(ExportPdfRequest config, Guid requestId, ICallContext callContext);
        Guid ExportStoryToPpt(ExportStoryToPptRequest config, Guid requestId, ICallContext callContext);
        Guid OnlineExportChartToImage(OnlineExportImageRequest config, Guid requestId, ICallContext callContext);
    }
}
