/*
 * Pairs the capture size with the output size of an image export.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public class ImageOutputParams
    {
        public ImageSize CaptureSize { get; set; }
        public ImageSize ExportSize { get; set; }
    }
}
