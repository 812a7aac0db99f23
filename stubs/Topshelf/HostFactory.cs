// Stand-in for Topshelf: a console host that runs one service until Ctrl+C (SIGINT) or SIGTERM.
using System;
using System.Collections.Generic;
using System.Text;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    public interface HostControl
    {
        void RequestAdditionalTime(TimeSpan timeRemaining);
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<string, T> Factory;
        internal Func<T, HostControl, bool> Start;
        internal Func<T, HostControl, bool> Stop;

        public void ConstructUsing(Func<string, T> factory) => Factory = factory;
        public void WhenStarted(Func<T, HostControl, bool> start) => Start = start;
        public void WhenStopped(Func<T, HostControl, bool> stop) => Stop = stop;
    }

    public class HostConfigurator : HostControl
    {
        private readonly Dictionary<string, Action<string>> _definitions = new Dictionary<string, Action<string>>();
        private readonly Dictionary<string, Action<bool>> _switches = new Dictionary<string, Action<bool>>();
        internal Func<bool> StartService;
        internal Func<bool> StopService;

        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }

        public void AddCommandLineDefinition(string name, Action<string> action) => _definitions[name] = action;
        public void AddCommandLineSwitch(string name, Action<bool> action) => _switches[name] = action;

        /// <summary>
        /// A definition takes its value from the next token (-name value), not from -name:value as
        /// in Topshelf.
        /// </summary>
        public void ApplyCommandLine(string commandLine)
        {
            var tokens = Tokenize(commandLine);
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (token.StartsWith("--") && _switches.TryGetValue(token.Substring(2), out var onSwitch))
                {
                    onSwitch(true);
                }
                else if (token.StartsWith("-") && !token.StartsWith("--") && i + 1 < tokens.Count
                         && _definitions.TryGetValue(token.Substring(1), out var onDefinition))
                {
                    onDefinition(tokens[++i]);
                }
            }
        }

        private static List<string> Tokenize(string commandLine)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, inToken = false;
            for (var i = 0; i < commandLine.Length; i++)
            {
                var c = commandLine[i];
                if (quoted && c == '\\' && i + 1 < commandLine.Length)
                {
                    current.Append(commandLine[++i]);
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    inToken = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inToken) tokens.Add(current.ToString());
                    current.Clear();
                    inToken = false;
                }
                else
                {
                    current.Append(c);
                    inToken = true;
                }
            }
            if (inToken) tokens.Add(current.ToString());
            return tokens;
        }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var configurator = new ServiceConfigurator<T>();
            configure(configurator);
            T service = null;
            StartService = () => configurator.Start(service = configurator.Factory(ServiceName), this);
            StopService = () => configurator.Stop(service, this);
        }

        /// <summary>
        /// Both are ignored here.
        /// </summary>
        public void RunAsLocalSystem() { }
        public void StartAutomatically() { }
        public void SetDescription(string description) => Description = description;
        public void SetDisplayName(string displayName) => DisplayName = displayName;
        public void SetServiceName(string serviceName) => ServiceName = serviceName;

        /// <summary>
        /// Does nothing here, while Topshelf forwards the request to the service control manager
        /// under a Windows service.
        /// </summary>
        public void RequestAdditionalTime(TimeSpan timeRemaining) { }
    }

    public static class HostFactory
    {
        public static int Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            // Unlike Topshelf, Run does not apply the process command line; callers must call
            // ApplyCommandLine themselves.
            configure(host);
            Console.WriteLine("{0}: starting, Ctrl+C to stop", host.DisplayName ?? host.ServiceName);
            var stopSignals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            if (!host.StartService())
            {
                Console.WriteLine("{0}: the service failed to start", host.ServiceName);
                // Exits the process here instead of returning an exit code as Topshelf does.
                Environment.Exit(1);
            }
            UnixSignal.WaitAny(stopSignals);
            return host.StopService() ? 0 : 1;
        }
    }
}
