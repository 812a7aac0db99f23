/*
 * Turns printing service settings into a log level for each logging facility, returned as a
 * dictionary keyed by Facility.
 */
using System.Collections.Generic;
using Garvovex.Printing.Sense.Domain.Model;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public interface ILogVerbositySettingConverter
    {
        IDictionary<Facility, QSLogLevel> Convert(PrintingServiceSettings printingServiceSettings);
    }
}
