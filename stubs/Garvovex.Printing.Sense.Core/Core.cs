// Stand-in for the maker's Garvovex.Printing.Sense.Core library: report requests and the contracts of the export pipeline.
using System;
using System.Collections.Generic;
using Garvovex.Printing.Sense.Core.Trees.Template;

namespace Garvovex.Printing.Sense.Core
{
    public enum ReportRequestStatus
    {
        Unknown,
        Queued,
        Processing,
        Transforming,
        Resolving,
        Completed,
        Error,
        Aborted,
        Expired,
        Succeeded = Completed,
        Failed = Error
    }

    public enum ImageType
    {
        Png,
        Jpeg,
        Emf
    }

    public class OutputSettings
    {
        public int DPI { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class ReportRequest
    {
        public ReportRequest(Guid requestId, Template template, Dictionary<string, string> otherSettings, OutputSettings outputSettings)
        {
            RequestId = requestId;
            Template = template;
            Params = otherSettings;
            OutputSettings = outputSettings;
        }

        public Guid RequestId { get; }
        public Template Template { get; }
        public IDictionary<string, string> Params { get; }
        public OutputSettings OutputSettings { get; }
        public ReportRequestStatus Status { get; set; }
        public string ExternalPath { get; set; }
        public string Error { get; set; }
    }

    public interface ICompositionService
    {
        void Compose(ReportRequest reportRequest);
    }

    public interface ITreeTransformationService
    {
        void Process(ReportRequest reportRequest);
        void Process(IContentNodeResponse contentNodeResponse);
    }

    public interface IContentNodeRequest
    {
        Guid TransformationId { get; set; }
        string ConnectionString { get; }
    }

    public interface IContentNodeResponse
    {
        Guid TransformationId { get; }
    }

    public interface IContentNodeResolver
    {
        void Process(IEnumerable<IContentNodeRequest> requests);
    }

    public interface IContentNodeResolverFactory
    {
        IContentNodeResolver Get(string connectionString);
    }

    public interface ILocalNode
    {
        Uri LocalProxy { get; }
    }
}
