/*
 * Runs the printing service as a Windows service through Topshelf and manages its start and stop.
 * Main maps Topshelf command-line definitions onto long-form options. Starter.Start merges those
 * options with app settings and builds the HTTP setup and the Autofac container. It then starts
 * logging and starts the REST server at once in desktop mode, or in server mode only after
 * certificates are reported installed. Stop tears down the server, the certificate watch,
 * rendering networking and the container. Child processes are killed after a failed start, on stop
 * and on process exit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using Autofac;
using Autofac.Integration.WebApi;
using CommandLine;
using Garvovex.Printing.Sense.Logging;
using Garvovex.Printing.Sense.Service.ServerMode;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.Communication.Security.Certificates;
using Garvovex.Sense.Logging;
using Topshelf;
using Garvovex.Printing.Sense.Mashup;
using Garvovex.Printing.Sense.Service.Ioc;
using Garvovex.Sense.Common.Security.Certificates;


namespace Garvovex.Printing.Sense.Service
{
    public class Starter
    {
        /// <summary>
        /// This factory is resolved from the container and called once, with the service kind, to
        /// create the log entity manager.
        /// </summary>
        private Func<GarvovexSenseService, ILogEntityManager> _logEntityManagerProvider;
        private ILogEntityManager _logEntityManager;
        private IRestServer _server;
        private IQSLog _systemLog;
        private ICertificatesInstalled _certificatesInstalled;
        private HttpSetup _httpSetup;
        private ILogMaster _logMaster;
        private IQSLogManager _logManager;
        /// <summary>
        /// Guards StartLogEntityManager so that log scanning and the log listener start at most
        /// once.
        /// </summary>
        private bool _hasStartedLogEntityManager;

        private static readonly Type DeclaringType = MethodBase.GetCurrentMethod().DeclaringType;
        /// <summary>
        /// App settings act as option values whenever the command line does not supply the same
        /// key; see ExtractOptions.
        /// </summary>
        public static readonly NameValueCollection ConfigValues = ConfigurationManager.AppSettings;

        public Options Options { get; private set; }
        private IContainer Container { get; set; }
        
        public bool Start(string[] args)
        {
            try
            {
                // Adds TLS 1.2 and 1.1 to the protocols already enabled for outgoing connections
                // instead of replacing them.
                ServicePointManager.SecurityProtocol = 
                    ServicePointManager.SecurityProtocol |
                    SecurityProtocolType.Tls12 |
                    SecurityProtocolType.Tls11;

                // A parse failure still yields an Options object holding the defaults. The result
                // is only reported further down, once the system log exists.
                var result = ExtractOptions(args, out Options options);
                Options = options;
                
                _httpSetup = new HttpSetup(Options);
                // HttpSetup must exist first, because the Web API filter provider is registered
                // against its configuration.
                Container = CreateContainer(_httpSetup);

                if (Options.IsServerMode)
                {
                    // Only server mode requires client certificates, so the validator is attached
                    // only in that mode, with the root certificate taken from ICertSetup.
                    _httpSetup.Config.X509CertificateValidator = new GarvovexX509CertificateValidator(Container.Resolve<ICertSetup>());
                }

                _httpSetup.Config.DependencyResolver = new AutofacWebApiDependencyResolver(Container);
                // Every request passes through this handler, which uses the container's single
                // RouteActivator.
                _httpSetup.Config.MessageHandlers.Add(new RouteActivationHandler(Container.Resolve<RouteActivator>()));
                
                _logMaster = Container.Resolve<ILogMaster>();
                _logManager = Container.Resolve<IQSLogManager>();
                if (!string.IsNullOrEmpty(Options.LogPath))
                {
                    // The custom log path is applied to the log manager before Initiate receives
                    // it.
                    _logManager.SetLogFilePath(Options.LogPath);
                }
                _logMaster.Initiate(GarvovexService.PrintingService, _logManager);
                
                _logEntityManagerProvider = Container.Resolve<Func<GarvovexSenseService, ILogEntityManager>>();
                _logEntityManager = _logEntityManagerProvider(GarvovexSenseService.Service);
                StartLogEntityManager(Options.IsDesktopMode);
                _logMaster.AddServiceLogging(_logManager, DeclaringType, UseCase.Other, "The service is starting");
                
                // The parse-result messages are logged here because the system log only becomes
                // available after the container and logging are set up.
                _systemLog = Container.GetSystemLog(DeclaringType);
                if (!result)
                {
                    _systemLog.Info("Some arguments could not be parsed.");
                    _systemLog.Info("Use --help for help with the command line arguments.");
                }

                if (Options.IsDesktopMode)
                {
                    StartServer();
                }
                else
                {
                    // In server mode the server is not started here. Start still returns true, and
                    // the server starts later from OnCertificatesInstalled.
                    _systemLog.Info("The service is waiting for certificates");
                    _certificatesInstalled = Container.Resolve<ICertificatesInstalled>();
                    _certificatesInstalled.CertificatesInstalledEventHandler += OnCertificatesInstalled;
                    _certificatesInstalled.Start();
                }
                
                return true;
            }
            catch (Exception ex)
            {
                // If the failure happened before the log master was resolved, the error can only
                // be written to the console.
                if (_logMaster == null)
                {
                    Console.WriteLine("Failed to start the service; {0}", ex);
                }
                else
                {
                    _logMaster.AddServiceLogging(_logManager, GetType(), QSLogLevel.Error, UseCase.Other, 1,
                        "Failed to start the service", "Unexpected exception while trying to start the service", ex);
                }
                // Child processes are killed before false tells the host that the start failed.
                KillChildren(true);
                return false;
            }
        }

        private void StartServer()
        {
            _logMaster.AddServiceLogging(_logManager, DeclaringType, UseCase.Other, "Starting server");
            _server = Container.Resolve<IRestServer>();
            _server.Start(_httpSetup);
            _logMaster.AddServiceLogging(_logManager, DeclaringType, UseCase.Other, "The service has started successfully");
        }

        private void OnCertificatesInstalled(object sender, EventArgs e)
        {
            // Unsubscribes before starting, so a later event does not start the server a second
            // time.
            _certificatesInstalled.CertificatesInstalledEventHandler -= OnCertificatesInstalled;
            _systemLog.Info("Garvovex certificates found");
            StartServer();
        }

        private void StartLogEntityManager(bool isDesktopMode)
        {
            if (_hasStartedLogEntityManager)
                return;
            _hasStartedLogEntityManager = true;
            // Desktop mode skips log archiving and the log listener entirely.
            if (!isDesktopMode)
            {
                _logMaster.AddServiceLogging(_logManager, DeclaringType, UseCase.Other, "Archiving old logs");
                try
                {
                    _logEntityManager.ScanForLogs();
                }
                catch (Exception ex)
                {
                    // A failed scan is logged and does not prevent the listener from starting.
                    Container.GetSystemLog(DeclaringType).Error("Error trying to scan for existing logs and roll them over", ex);
                }
                _logEntityManager.StartLogListener();
            }
        }

        private IContainer CreateContainer(HttpSetup httpSetup)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new PrintingModule(Options));
            builder.RegisterWebApiFilterProvider(httpSetup.Config);
            return builder.Build();
        }

        private static bool ExtractOptions(string[] args, out Options options)
        {
            var actualArgs = args.ToList();
            // Each app setting whose "--key" form was not passed on the command line is appended
            // as "--key value". For example, arguments "--port 5000" with settings port=6000 and
            // host=srv give "--port 5000 --host srv", so command-line values win.
            foreach (string arg in ConfigValues)
            {
                if (!args.Any(s => s == "--" + arg))
                {
                    actualArgs.Add("--" + arg);
                    actualArgs.Add($"{ConfigValues.Get(arg)}");
                }
            }
            // When parsing fails, the cast to Parsed gives null.
            var parsed = Parser.Default.ParseArguments<Options>(actualArgs.ToArray()) as Parsed<Options>;
            // If parsing failed, an empty argument list is parsed instead, which yields an Options
            // object holding only the attribute defaults.
            options = (parsed ?? (Parsed<Options>)Parser.Default.ParseArguments<Options>(new string[0])).Value;
            return parsed != null;
        }

        public bool Stop()
        {
            try
            {
                _logMaster.AddServiceLogging(_logManager, DeclaringType, UseCase.ServiceStop, "The service is stopping");
                // The null-conditional calls cover two cases: desktop mode, where no certificate
                // watcher exists, and server mode stopped before certificates arrived, where no
                // server exists yet.
                _server?.Stop();
                _certificatesInstalled?.Stop();
                // Resolving the rendering manager needs a live container, so its networking is
                // stopped before the container is disposed.
                var renderingManager = Container.Resolve<RenderingManager>();
                renderingManager.StopNetworking();
                Container.Dispose();
            }
            catch (Exception ex)
            {
                // On failure, false is returned without the "stopped" log entry. Child processes
                // are still killed by the finally block.
                _systemLog.Error("Error stopping the service", ex);
                return false;
            }
            finally
            {
                KillChildren(true);
            }
            _logMaster.AddServiceLogging(_logManager, DeclaringType, UseCase.ServiceStop, "The service has stopped");
            return true;
        }

        public static void OnProcessExit(object sender, EventArgs e)
        {
            KillChildren(true);
        }


        /// <summary>
        /// Kills every descendant of the current process but not the process itself. When the flag
        /// is set, it waits only for the current process's direct children to exit.
        /// </summary>
        private static void KillChildren(bool waitForDirectChildrenTermination)
        {
            int currentProcessId = Process.GetCurrentProcess().Id;
            KillProcessAndChildren(currentProcessId, currentProcessId, 
                waitForDirectChildrenTermination ? currentProcessId : (int?)null, null);
        }

        private static void KillProcessAndChildren(int pid, int excludedPid, int? waitForTerminationOfPidChildren, int? parentPid)
        {
            // Queries WMI for the processes whose parent is pid. Each child is handled recursively
            // before pid itself, so the deepest descendants are killed first.
            var searcher = new ManagementObjectSearcher(
                "Select * From Win32_Process Where ParentProcessID=" + pid);
            var moc = searcher.Get();
            foreach (var o in moc)
            {
                var mo = (ManagementObject) o;
                KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]), excludedPid, waitForTerminationOfPidChildren, pid);
            }
            try
            {
                // excludedPid is the service's own process, which stays alive while its tree is
                // killed.
                if (pid != excludedPid)
                {
                    var proc = Process.GetProcessById(pid);
                    proc.Kill();
                    // Waits only when pid's parent is the process named by
                    // waitForTerminationOfPidChildren, that is, only for direct children of that
                    // process.
                    if (waitForTerminationOfPidChildren.HasValue && parentPid.HasValue 
                        && waitForTerminationOfPidChildren.Value == parentPid.Value)
                    {
                        proc.WaitForExit();
                    }
                }
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }
        }


        /// <summary>
        /// Rewrites single-dash "-name:value" arguments as -name "value", with backslashes and
        /// quotes escaped, and joins all arguments with spaces. For example, -logpath:C:\logs
        /// becomes -logpath "C:\\logs". Arguments that start with "--", have no leading dash, or
        /// have no colon at index 2 or later pass through unchanged. The empty seed gives the
        /// result a leading space.
        /// </summary>
        private static string GetNormalizedCommandLine(string[] args)
        {
            return args.Select(p =>
            {
                if (p.StartsWith("--"))
                    return p;
                if (!p.StartsWith("-")) return p;
                int i = p.IndexOf(':');
                if (i < 2)
                    return p;
                return p.Substring(0, i) + " \"" +
                       p.Substring(i + 1)
                           .Replace("\\", "\\\\")
                           .Replace("\"", "\\\"") + "\"";
            }).Aggregate("", (a, b) => a + " " + b);
        }

        public static void Main(string[] args)
        {
            try
            {
                // Registers the exit handler so child processes are killed even when the process
                // ends without Stop being called.
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
                // The definition callbacks below fill this list when the command line is applied.
                // Start later reads it as its arguments.
                var innerArgs = new List<string>();
                var isDesktop = false;
                HostFactory.Run(
                    x =>
                    {
                        x.AddCommandLineDefinition("host", host =>
                        {
                            innerArgs.Add("--host");
                            innerArgs.Add(host);
                        });
                        x.AddCommandLineDefinition("port", port =>
                        {
                            innerArgs.Add("--port");
                            innerArgs.Add(port);
                        });
                        x.AddCommandLineDefinition("timeout", timeout =>
                        {
                            innerArgs.Add("--timeout");
                            innerArgs.Add(timeout);
                        });
                        x.AddCommandLineDefinition("requestexpiration", expiration =>
                        {
                            innerArgs.Add("--request-expiration");
                            innerArgs.Add(expiration);
                        });
                        x.AddCommandLineDefinition("storagepath", path =>
                        {
                            innerArgs.Add("--storage-path");
                            innerArgs.Add(path);
                        });
                        x.AddCommandLineDefinition("proxyurl", url =>
                        {
                            innerArgs.Add("--proxy-url");
                            innerArgs.Add(url);
                        });
                        x.AddCommandLineDefinition("logpath", path =>
                        {
                            innerArgs.Add("--log-path");
                            innerArgs.Add(path);
                        });
                        // The desktop switch also selects the service name, so desktop and server
                        // installs register under different names.
                        x.AddCommandLineSwitch("desktop", value =>
                        {
                            if (value)
                            {
                                isDesktop = true;
                                innerArgs.Add("--desktop");
                            }
                        });
                        x.AddCommandLineDefinition("wspath", value =>
                        {
                            innerArgs.Add("--wspath");
                            innerArgs.Add(value);
                        });

                        var commandLine = GetNormalizedCommandLine(args);
                        // The command line is applied inside the configurator, so isDesktop is
                        // already set when the service name is chosen below.
                        x.ApplyCommandLine(commandLine);

                        x.Service<Starter>(s =>
                        {
                            s.ConstructUsing(name => new Starter());
                            // Start receives the long-form arguments collected above, not the raw
                            // process arguments.
                            s.WhenStarted((en, hosting) =>
                            {
                                hosting.RequestAdditionalTime(TimeSpan.FromSeconds(20));
                                return en.Start(innerArgs.ToArray());
                            });
                            s.WhenStopped((en, hosting) =>
                            {
                                hosting.RequestAdditionalTime(TimeSpan.FromSeconds(20));
                                return en.Stop();
                            });
                        });
                        x.RunAsLocalSystem();
                        x.StartAutomatically();
                        x.SetDescription("GarvovexSense Printing Service");
                        x.SetDisplayName("GarvovexSense Printing Service");
                        // This relies on ApplyCommandLine having already run the desktop switch
                        // callback.
                        var name = isDesktop ? "GarvovexSensePrintingServiceDesktop" : "GarvovexSensePrintingService";
                        x.SetServiceName(name);
                    });
                // Once HostFactory.Run returns, the process kills itself, which ends any threads
                // still running.
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error configuring the service; {0}", ex);
            }
        }
    }
}
