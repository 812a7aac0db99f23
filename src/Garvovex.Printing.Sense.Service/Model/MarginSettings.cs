/*
 * Four page margins as floating-point values, one per side.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public class MarginSettings
    {
        public float Right { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }
    }
}
