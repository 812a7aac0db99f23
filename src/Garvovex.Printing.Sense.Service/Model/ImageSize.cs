/*
 * Width and height of an image together with its dpi.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public class ImageSize
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Dpi { get; set; }
    }
}
