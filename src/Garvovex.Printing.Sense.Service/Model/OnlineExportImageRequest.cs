/*
 * Export request for a single visualization, read from the given engine URL, with output zoom,
 * dpi, format and timeout; the IExportRequest identity comes from Visualization.
 */
namespace Garvovex.Printing.Sense.Service.Model
{

    public class OnlineExportImageRequest : IExportRequest
    {
        public string AppId { get; set; }
        public OnlineExportVisualization Visualization { get; set; }
        public OnlineImageOutput ImageOutput { get; set; }
        public string EngineUrl { get; set; }
        
        public string GetObjectId()
        {
            // GetObjectId and GetObjectType both need Visualization to be set, while GetObjectName
            // always returns an empty string.
            return Visualization.Id;
        }

        public string GetObjectName()
        {
            return "";
        }

        public string GetObjectType()
        {
            return Visualization.Type;
        }
    }

    public class OnlineImageOutput
    {
        public float OutZoom { get; set; }
        public int OutDpi { get; set; }
        public OnlineImageType OutFormat { get; set; }
        public int TimeoutSecs { get; set; }

    }

    public class OnlineExportVisualization
    {
        public string Id { get; set; }

        public string Type { get; set; }

        public int WidthPx { get; set; }

        public int HeightPx { get; set; }

        public string JsOpts { get; set; }


    }
}
