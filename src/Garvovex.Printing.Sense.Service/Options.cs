/*
 * Holds the service's command-line options, which CommandLineParser fills from the Option
 * attributes, using each attribute's default when an option is absent. IsServerMode is derived as
 * the negation of the desktop flag.
 */
using System.IO;
using CommandLine;
using CommandLine.Text;

namespace Garvovex.Printing.Sense.Service
{
    public class Options
    {
        public Options()
        {
            // This assignment goes through the setter, so a new instance starts with the default
            // temporary-folder path rather than null.
            StoragePath = null;
        }

        [Option("host", HelpText = "Hostname", Default = "localhost")]
        public string Host { get; set; }

        [Option("port", HelpText = "TCP port to use", Default = 4899)]
        public int Port { get; set; }

        /// <summary>
        /// The same timeout bounds both opening and closing the self-host server in RestServerBase.
        /// </summary>
        [Option("timeout", HelpText = "Service startup timeout in ms", Default = 30000)]
        public int TimeoutMsec { get; set; }

        [Option("desktop", HelpText = "If true the service start in desktop mode", Default = false)]
        public bool IsDesktopMode { get; set; }

        /// <summary>
        /// 104857600 bytes is 100 MiB. HttpSetup uses this value as the self-host's maximum
        /// received message size.
        /// </summary>
        [Option("max-request-size", HelpText = "Maximum request size in bytes", Default = 104857600)]
        public int MaxRequestSize { get; set; }

        public bool IsServerMode => !IsDesktopMode;

        [Option("request-expiration", HelpText = "Request cache expiration (in sec)", Default = 3600)]
        public int ExportRequestExpiration { get; set; }

        private string _storagePath;

        [Option("storage-path", HelpText = "Folder for temporary report. It is used only in desktop mode. If null a default path is used.", Default = null)]
        public string StoragePath
        {
            get { return _storagePath; }
            // A null value is replaced with a "QSExport" folder under the temp path, so the getter
            // never returns null.
            set { _storagePath = value ?? Path.Combine(Path.GetTempPath(), "QSExport"); }
        }
        
        [Option("log-path", HelpText = "Logs folder", Default = null)]
        public string LogPath { get; set; }

        [Option("proxy-url", HelpText = "The proxy to use for fetching static resource (js, css,...)", Default = null)]
        public string ProxyUrl { get; set; }

        [Option("wspath", HelpText = "Folder where the web server client code is. If null a default path is used.", Default = null)]
        public string WsPath { get; set; }
    }
}
