/*
 * Story-to-PPT export request that adds page size, resolution and source size to the common export
 * fields.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public class ExportStoryToPptRequest : ExportRequest
    {
        public float Width { get; set; }
        public float Height { get; set; }
        public int Dpi { get; set; }
        public ImageSize SourceSize { get; set; }
    }
}
