/*
 * Turns the printing service's log verbosity settings into log levels for two facilities, audit
 * activity and service, using one shared mapping from setting value to QSLogLevel.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.Logging;
using Garvovex.Printing.Sense.Domain.Model;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public class LogVerbositySettingConverter : ILogVerbositySettingConverter
    {
        public IDictionary<Facility, QSLogLevel> Convert(PrintingServiceSettings printingServiceSettings)
        {
            var logSettings = new Dictionary<Facility, QSLogLevel>();
            // Each facility is added once, so Add never meets a duplicate key; the settings and
            // their LogVerbosity must be non-null.
            logSettings.Add(Facility.AuditActivity, Convert(printingServiceSettings.LogVerbosity.LogVerbosityAuditActivity));
            logSettings.Add(Facility.Service, Convert(printingServiceSettings.LogVerbosity.LogVerbosityService));
            return logSettings;
        }

        private QSLogLevel Convert(LogVerbosityAuditActivityEnum printingServiceLogLevel)
        {
            switch (printingServiceLogLevel)
            {
                case LogVerbosityAuditActivityEnum.Critical:
                    return QSLogLevel.Critical;
                case LogVerbosityAuditActivityEnum.Error:
                    return QSLogLevel.Error;
                case LogVerbosityAuditActivityEnum.Warning:
                    return QSLogLevel.Warning;
                case LogVerbosityAuditActivityEnum.Info:
                    // Info maps to QSLogLevel.Information, and every other name maps to the level
                    // of the same name.
                    return QSLogLevel.Information;
                case LogVerbosityAuditActivityEnum.Verbose:
                    return QSLogLevel.Verbose;
                case LogVerbosityAuditActivityEnum.Debug:
                    return QSLogLevel.Debug;
                default:
                    // Any value outside the six named members, such as an integer cast to the
                    // enum, throws instead of falling back to a default level.
                    throw new ArgumentOutOfRangeException(nameof(printingServiceLogLevel));
            }
        }
    }
}
