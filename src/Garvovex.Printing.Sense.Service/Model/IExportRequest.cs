/*
 * Gives the asset id, type and name that PrintingController writes into audit log entries.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public interface IExportRequest
    {
        string GetObjectId();
        string GetObjectType();
        string GetObjectName();
    }
}
