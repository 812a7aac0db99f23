/*
 * Holds upper-case notification identifiers as const strings, whose values are compiled into each
 * caller, so callers need a rebuild after a change.
 */
namespace Garvovex.Printing.Sense.Service.Notification
{
    public static class QrsNotificationConstants
    {
        public const string PrintingServiceSettings = "PRINTINGSERVICE";
        public const string ServerNodeConfiguration = "SERVERNODECONFIGURATION";
        public const string RepositoryStarted = "REPOSITORY_STARTED";
        
    }

}
