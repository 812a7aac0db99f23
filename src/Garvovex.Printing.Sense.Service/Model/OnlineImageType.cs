/*
 * Only Png is defined, with value 0, the default.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public enum OnlineImageType
    {
        Png = 0,
    }
}
