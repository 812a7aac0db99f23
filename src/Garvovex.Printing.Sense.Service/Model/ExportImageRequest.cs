/*
 * Image export request that adds background colour, capture and output sizes and image type to the
 * common export fields.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public class ExportImageRequest : ExportRequest
    {
        public string BackgroundColor { get; set; }
        public ImageSize CaptureSize { get; set; }
        public ImageSize ExportSize { get; set; }

        public ImageType ImageType { get; set; }

    }
}
