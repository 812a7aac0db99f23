// Stand-in for the maker's Garvovex.Printing.Sense.Domain.Model library: the repository records the service reads.
using System;

namespace Garvovex.Printing.Sense.Domain.Model
{
    public enum ChangeType
    {
        Insert,
        Update,
        Delete
    }

    public class ExternalChangeInfo
    {
        public string ObjectType { get; set; }
        public Guid ObjectID { get; set; }
        public ChangeType ChangeType { get; set; }
    }

    public enum LogVerbosityAuditActivityEnum
    {
        Critical,
        Error,
        Warning,
        Info,
        Verbose,
        Debug
    }

    public class LogVerbosity
    {
        public LogVerbosityAuditActivityEnum LogVerbosityAuditActivity { get; set; } = LogVerbosityAuditActivityEnum.Info;
        public LogVerbosityAuditActivityEnum LogVerbosityService { get; set; } = LogVerbosityAuditActivityEnum.Info;
    }

    public class PrintingServiceSettings
    {
        public Guid ID { get; set; }
        public LogVerbosity LogVerbosity { get; set; } = new LogVerbosity();
    }

    public class ServerNodeConfiguration
    {
        public Guid ID { get; set; }
        public string HostName { get; set; }
        public bool PrintingEnabled { get; set; }
    }

    public class PrintingService
    {
        public PrintingServiceSettings Settings { get; set; }
        public ServerNodeConfiguration ServerNodeConfiguration { get; set; }
    }
}
