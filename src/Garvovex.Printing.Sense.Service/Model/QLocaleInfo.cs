/*
 * Locale data for an export, holding only the collation string.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public class QLocaleInfo
    {
        public string qCollation { get; set; }
    }
}
