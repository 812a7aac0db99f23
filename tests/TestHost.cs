/*
 * Each TestHost gets its own temporary folder for storage and logs and builds Options from its
 * constructor arguments. PrintingModule is registered in an Autofac container, which is then
 * attached to the Web API configuration as dependency resolver and filter provider. HttpClient is
 * built on the HttpServer itself, so requests are handled in memory without opening a socket.
 * Helpers post JSON, start exports and poll their status, read log files by facility, and wait on
 * conditions with a time limit. The assembly attribute turns off parallel test runs for all tests
 * in this assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;
using Autofac;
using Autofac.Integration.WebApi;
using Garvovex.Printing.Sense.Service.Ioc;
using Garvovex.Printing.Sense.Service.ServerMode;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garvovex.Printing.Sense.Service.Tests
{
    // The service as Starter joins it, behind the licence: container, HttpSetup and message handlers, served in memory.
    internal sealed class TestHost : IDisposable
    {
        private readonly HttpServer _server;

        /// <summary>
        /// Defaults give a reachable proxy URL and an expiration of 3600; tests override these to
        /// reach the no-proxy and expiry paths.
        /// </summary>
        public TestHost(bool desktop, string proxyUrl = "http://localhost:4848/", int expiration = 3600)
        {
            Folder = NewFolder();
            Options = new Options
            {
                IsDesktopMode = desktop, Host = "localhost", Port = 4899, TimeoutMsec = 30000, MaxRequestSize = 104857600,
                ExportRequestExpiration = expiration, StoragePath = Path.Combine(Folder, "storage"), LogPath = Path.Combine(Folder, "log"), ProxyUrl = proxyUrl
            };
            var httpSetup = new HttpSetup(Options);
            var builder = new ContainerBuilder();
            builder.RegisterModule(new PrintingModule(Options));
            // The filter provider must be registered before Build, because a built container
            // accepts no more registrations here.
            builder.RegisterWebApiFilterProvider(httpSetup.Config);
            Container = builder.Build();
            httpSetup.Config.DependencyResolver = new AutofacWebApiDependencyResolver(Container);
            // RouteActivator is resolved from the same container, so its state is shared with the
            // services that the routes use.
            httpSetup.Config.MessageHandlers.Add(new RouteActivationHandler(Container.Resolve<RouteActivator>()));
            var logManager = Container.Resolve<IQSLogManager>();
            // The log path is set before Initiate so that every log file is written inside this
            // host's folder.
            logManager.SetLogFilePath(Options.LogPath);
            Container.Resolve<ILogMaster>().Initiate(GarvovexService.PrintingService, logManager);
            _server = new HttpServer(httpSetup.Config);
            Client = new HttpClient(_server) { BaseAddress = new Uri("http://localhost:4899/") };
        }

        public string Folder { get; }
        public Options Options { get; }
        public IContainer Container { get; }
        public HttpClient Client { get; }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each folder name is unique;
        /// Dispose does not delete these folders.
        /// </summary>
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "printing-tests", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Test data is read from a data folder next to the test assembly.
        /// </summary>
        public static string Data(string name) => Path.Combine(Path.GetDirectoryName(typeof(TestHost).Assembly.Location), "data", name);

        public Task<HttpResponseMessage> Post(string route, string json, Action<HttpRequestMessage> prepare = null)
        {
            // A null json sends a request with no content, which the no-body test relies on.
            var request = new HttpRequestMessage(HttpMethod.Post, route) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
            // Marks the request as coming from the local machine through Web API's IsLocal
            // property.
            request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => true);
            // Runs after the defaults are set, so callers can add headers such as the caller's
            // identity.
            prepare?.Invoke(request);
            return Client.SendAsync(request);
        }

        public async Task<Guid> Export(string route, string json, Action<HttpRequestMessage> prepare = null)
        {
            var requestId = Guid.NewGuid();
            var response = await Post($"printing/export/{route}?requestId={requestId}", json, prepare);
            // The route must echo back the requestId that was passed in the query string.
            Assert.Equal(requestId, Guid.Parse((string)JObject.Parse(await response.Content.ReadAsStringAsync())["requestId"]));
            return requestId;
        }

        public async Task<JObject> Status(Guid requestId)
        {
            var response = await Client.GetAsync($"printing/export/request/status?requestId={requestId}");
            // Any non-success answer, such as 404 for an expired request, becomes null.
            return response.IsSuccessStatusCode ? JObject.Parse(await response.Content.ReadAsStringAsync()) : null;
        }

        public async Task<string> ExportFile(string route, string json, Action<HttpRequestMessage> prepare = null)
        {
            var requestId = await Export(route, json, prepare);
            // Stops waiting on a location or on status Error; the next assertion then fails the
            // test for Error.
            var status = await Until(() => Status(requestId), s => s["location"] != null || (string)s["status"] == "Error", 30);
            Assert.Contains((string)status["status"], new[] { "Completed", "Succeeded" });
            return (string)status["location"];
        }

        public string Log(Facility facility) => ReadLog(Options.LogPath, facility);

        public static string ReadLog(string folder, Facility facility)
        {
            // The file name is the facility name plus ".log", so Facility.Service reads
            // Service.log.
            var file = Path.Combine(folder, facility + ".log");
            // A missing file reads as empty, so Contains checks fail instead of throwing.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Probes once, then again every 200 ms until done holds or the time limit has passed. The
        /// last value is checked once more, failing the test with a message, and then returned. For
        /// example, a 10 s limit allows about 50 retries, fewer if the probes are slow.
        /// </summary>
        public static async Task<T> Until<T>(Func<Task<T>> probe, Func<T, bool> done, int seconds)
        {
            var watch = Stopwatch.StartNew();
            var value = await probe();
            while (!done(value) && watch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(200);
                value = await probe();
            }
            Assert.True(done(value), $"Not reached within {seconds} s");
            return value;
        }

        public void Dispose()
        {
            // Disposes in reverse order of construction: the client first, then the server, then
            // the container.
            Client.Dispose();
            _server.Dispose();
            Container.Dispose();
        }
    }
}
