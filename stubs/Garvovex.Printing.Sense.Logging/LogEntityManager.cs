// Stand-in for the maker's Garvovex.Printing.Sense.Logging library: archiving of old log files and the system log.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Logging
{
    public enum GarvovexSenseService
    {
        Service
    }

    public interface ILogEntityManager
    {
        void ScanForLogs();
        void StartLogListener();
    }

    public class LogEntityManager : ILogEntityManager, IDisposable
    {
        private const long MaxLogFileSize = 10 * 1024 * 1024;
        private readonly GarvovexSenseService _service;
        private readonly QSLogManager _logManager;
        private readonly DateTime _startTimeUtc = DateTime.UtcNow;
        private Timer _listener;

        public LogEntityManager(GarvovexSenseService service, QSLogManager logManager)
        {
            _service = service;
            _logManager = logManager;
        }

        public void ScanForLogs() => Archive(file => FirstEntryTimeUtc(file) < _startTimeUtc);

        public void StartLogListener() =>
            _listener = new Timer(_ => Archive(file => new FileInfo(file).Length > MaxLogFileSize), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

        public void Dispose() => _listener?.Dispose();

        private static DateTime FirstEntryTimeUtc(string file) =>
            DateTime.TryParse(File.ReadLines(file).FirstOrDefault()?.Split('\t')[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var time)
                ? time
                : File.GetLastWriteTimeUtc(file);

        private void Archive(Func<string, bool> isOld)
        {
            if (!Directory.Exists(_logManager.LogFilePath))
            {
                return;
            }
            var archive = Path.Combine(_logManager.LogFilePath, "Archive", $"{_service}_{DateTime.UtcNow:yyyyMMddTHHmmss}");
            foreach (var file in Directory.GetFiles(_logManager.LogFilePath, "*.log"))
            {
                if (isOld(file))
                {
                    Directory.CreateDirectory(archive);
                    File.Move(file, Path.Combine(archive, Path.GetFileName(file)));
                }
            }
        }
    }

    public static class ContainerExtensions
    {
        public static IQSLog GetSystemLog(this IContainer container, Type type) =>
            container.Resolve<IQSLogManager>().GetLogger(Facility.System, type);
    }
}
