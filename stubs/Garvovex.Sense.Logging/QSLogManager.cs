// Stand-in for the maker's Garvovex.Sense.Logging library: one log file per facility under the log path, levels settable per facility.
using System;
using System.Collections.Generic;
using System.IO;

namespace Garvovex.Sense.Logging
{
    public enum Facility
    {
        System,
        AuditActivity,
        Service,
        PrintingService
    }

    public enum QSLogLevel
    {
        Critical,
        Error,
        Warning,
        Information,
        Verbose,
        Debug,
        Warn = Warning,
        Info = Information
    }

    public interface IQSLog
    {
        void DebugFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void Info(string message);
        void InfoFormat(string format, params object[] args);
    }

    public interface IQSLogManager
    {
        IQSLog GetLogger(Facility facility, Type type);
        void SetLogLevel(IDictionary<Facility, QSLogLevel> logLevels);
        void SetLogFilePath(string logFilePath);
    }

    public class QSLogManager : IQSLogManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Facility, QSLogLevel> _logLevels = new Dictionary<Facility, QSLogLevel>();

        public string LogFilePath { get; private set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvovex", "Log");

        public IQSLog GetLogger(Facility facility, Type type) => new QSLog(this, facility, type);

        public void SetLogLevel(IDictionary<Facility, QSLogLevel> logLevels)
        {
            lock (_lock)
            {
                foreach (var logLevel in logLevels)
                {
                    _logLevels[logLevel.Key] = logLevel.Value;
                }
            }
        }

        public void SetLogFilePath(string logFilePath) => LogFilePath = logFilePath;

        public void Write(Facility facility, QSLogLevel level, Type type, string message, Exception exception = null)
        {
            lock (_lock)
            {
                if (level > (_logLevels.TryGetValue(facility, out var threshold) ? threshold : QSLogLevel.Information))
                {
                    return;
                }
                Directory.CreateDirectory(LogFilePath);
                File.AppendAllText(Path.Combine(LogFilePath, facility + ".log"),
                    $"{DateTime.UtcNow:o}\t{Enum.GetName(typeof(QSLogLevel), level)}\t{type?.FullName}\t{message}"
                    + (exception == null ? "" : "\t" + exception.ToString().Replace(Environment.NewLine, " | ")) + Environment.NewLine);
            }
        }
    }

    internal class QSLog : IQSLog
    {
        private readonly QSLogManager _manager;
        private readonly Facility _facility;
        private readonly Type _type;

        public QSLog(QSLogManager manager, Facility facility, Type type)
        {
            _manager = manager;
            _facility = facility;
            _type = type;
        }

        public void DebugFormat(string format, params object[] args) => _manager.Write(_facility, QSLogLevel.Debug, _type, string.Format(format, args));
        public void Error(string message) => _manager.Write(_facility, QSLogLevel.Error, _type, message);
        public void Error(string message, Exception exception) => _manager.Write(_facility, QSLogLevel.Error, _type, message, exception);
        public void Info(string message) => _manager.Write(_facility, QSLogLevel.Information, _type, message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
    }
}
