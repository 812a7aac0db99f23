/*
 * Position, size and stacking order of an object; Newtonsoft maps ZIndex to the JSON key
 * "z-index", which is not a valid C# identifier.
 */
using Newtonsoft.Json;

namespace Garvovex.Printing.Sense.Service.Model
{
    public class Area
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        [JsonProperty("z-index")]
        public int ZIndex { get; set; }
    }
}
