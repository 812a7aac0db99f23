/*
 * Admin routes sit under "printing" and export routes under "printing/export", as const strings.
 */
namespace Garvovex.Printing.Sense.Service.Controllers
{
    public static class RoutePrefix
    {
        public const string PRINTING_ROUTE_PREFIX = "printing/export";
        public const string ADMIN_ROUTE_PREFIX = "printing";
    }
}
