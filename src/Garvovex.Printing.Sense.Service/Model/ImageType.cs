/*
 * Png is 0 and the default; Jpeg maps to the Jpg export use case.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public enum ImageType
    {
        Png = 0,
        Jpeg = 1,
    }
}
