/*
 * Holds the common export request data and builds the identity strings IExportRequest needs, each
 * as an object part, a pipe, then an app part.
 */
namespace Garvovex.Printing.Sense.Service.Model
{
    public class ExportRequest : IExportRequest
    {
        public string AppId { get; set; }
        public string AppName { get; set; }
        public ObjectTree ObjTree { get; set; }
        public QLocaleInfo LocaleInfo { get; set; }
        public string ThemeName { get; set; }

        public string GetObjectId()
        {
            // With ObjTree.Id "abc" and AppId "app1" this gives "abc|app1", and a null ObjTree
            // gives "|app1".
            return (ObjTree != null ? ObjTree.Id : "") + "|" + AppId;
        }

        public string GetObjectName()
        {
            // Unlike GetObjectId, this needs ObjTree to be set; an empty title yields "Not
            // available|" followed by AppName.
            return (string.IsNullOrEmpty(ObjTree.Title) ? "Not available" : ObjTree.Title) + "|" + AppName;
        }

        public string GetObjectType()
        {
            return ObjTree.Type;
        }
    }
}
