// Stand-in for the maker's Garvovex.Printing.Sense.Trees library: the template nodes that the renderer turns into pictures.
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Garvovex.Printing.Sense.Trees
{
    public enum GarvovexVizualizationType
    {
        Image,
        Shape
    }

    public class ChartNode : TemplateNode
    {
        public ICallContext CallContext { get; set; }
        public string SnapshotData { get; set; }
        public ImageSettings CaptureImageSettings { get; set; }
        public bool SkipResize { get; set; }
        public string LanguageCode { get; set; }
        public string ThemeName { get; set; }
    }

    public class OfflineChartAsImageTemplateNode : ChartNode
    {
        public ImageSettings OutputImageSettings { get; set; }
    }

    public class StaticImageTemplateNode : TemplateNode
    {
        public ICallContext CallContext { get; set; }
        public string Url { get; set; }
        public string QUrl { get; set; }
        public string Origin { get; set; }
        public string DataPath { get; set; }
        public ImageSettings OutputImageSettings { get; set; }
        public GarvovexVizualizationType GarvovexVizualizationType { get; set; }
        public string ThemeName { get; set; }
    }

    public class OnlineChartAsImageTemplateNode : TemplateNode
    {
        public string AppId { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }
        public string JsOpts { get; set; }
        public string EngineUrl { get; set; }
        public ImageSettings CaptureImageSettings { get; set; }
        public ImageSettings OutputImageSettings { get; set; }
        public ICallContext CallContext { get; set; }
    }
}
