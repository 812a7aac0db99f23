/*
 * PDF export request that adds page size, resolution, fit rule, margins and source size to the
 * common export fields.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public class ExportPdfRequest : ExportRequest
    {
        public float Width { get; set; }
        public float Height { get; set; }

        public int Dpi { get; set; }

        public FitCriteria FitCriteria { get; set; }

        public MarginSettings Margin { get; set; }

        public ImageSize SourceSize { get; set; }
    }
}
