/*
 * Runs Starter directly with command-line arguments and reads log files from the chosen log folder
 * to check startup. The cases are a refused desktop start, a server start waiting for
 * certificates, archiving of the previous run's logs and fallback to defaults on bad arguments.
 * The last two tests use TestHost to check the toggle route and the CORS headers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Garvovex.Sense.Logging;
using Xunit;

namespace Garvovex.Printing.Sense.Service.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void DesktopStartIsRefusedByTheLicence()
        {
            var folder = TestHost.NewFolder();
            var starter = new Starter();

            var started = starter.Start(new[] { "--desktop", "--port", "4899", "--log-path", folder, "--proxy-url", "http://localhost:4848/" });

            Assert.False(started);
            // The options are parsed even though the start fails.
            Assert.True(starter.Options.IsDesktopMode);
            Assert.Contains("Failed to start server", TestHost.ReadLog(folder, Facility.Service));
            // A desktop start with port 70000, above the 65535 TCP limit, is also expected to
            // return false.
            Assert.False(new Starter().Start(new[] { "--desktop", "--port", "70000", "--log-path", folder }));
        }

        [Fact]
        public void ServerStartWaitsForCertificatesAndStops()
        {
            var folder = TestHost.NewFolder();
            var starter = new Starter();

            // Without certificates the server start still returns true and logs that it is
            // waiting.
            Assert.True(starter.Start(new[] { "--port", "4899", "--log-path", folder }));
            Assert.Contains("The service is waiting for certificates", TestHost.ReadLog(folder, Facility.System));

            Assert.True(starter.Stop());
            Assert.Contains("The service has stopped", TestHost.ReadLog(folder, Facility.Service));
        }

        [Fact]
        public void ServerStartArchivesTheLogsOfTheLastRun()
        {
            var folder = TestHost.NewFolder();
            var args = new[] { "--port", "4899", "--log-path", folder };
            var first = new Starter();
            // The first run leaves a Service.log that the second run's start should archive.
            first.Start(args);
            first.Stop();

            var second = new Starter();
            second.Start(args);
            second.Stop();

            // Single asserts that exactly one archived Service.log exists somewhere under Archive,
            // and it holds the first run's stop line.
            var archived = Directory.GetFiles(Path.Combine(folder, "Archive"), "Service.log", SearchOption.AllDirectories).Single();
            Assert.Contains("The service has stopped", File.ReadAllText(archived));
            // The current Service.log must contain only the second run's start line.
            Assert.Single(TestHost.ReadLog(folder, Facility.Service).Split('\n'), line => line.Contains("The service is starting"));

            var blocked = TestHost.NewFolder();
            // Seeds a Service.log so there is something to archive.
            File.WriteAllText(Path.Combine(blocked, "Service.log"), "2020-01-01T00:00:00Z\tInfo\n");
            // A plain file named Archive takes the path the archive folder needs, so scanning
            // fails. Start must still succeed and log the scan error to the System log.
            File.WriteAllText(Path.Combine(blocked, "Archive"), "");
            var third = new Starter();
            Assert.True(third.Start(new[] { "--port", "4899", "--log-path", blocked }));
            third.Stop();
            Assert.Contains("Error trying to scan for existing logs", TestHost.ReadLog(blocked, Facility.System));
        }

        [Fact]
        public void BadArgumentsStartWithTheDefaults()
        {
            // With no --log-path, the parse message lands in this default folder under
            // ApplicationData.
            var defaultLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvovex", "Log");
            var starter = new Starter();

            // "abc" cannot be parsed as a port. The assertions below show that every argument is
            // then dropped, including --desktop.
            Assert.True(starter.Start(new[] { "--port", "abc", "--desktop" }));
            starter.Stop();

            Assert.Equal(4899, starter.Options.Port);
            Assert.True(starter.Options.IsServerMode);
            // The default storage path is QSExport under the temp folder.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "QSExport"), starter.Options.StoragePath);
            Assert.Contains("Some arguments could not be parsed.", TestHost.ReadLog(defaultLogs, Facility.System));
        }

        [Fact]
        public async Task ToggleDisablesOnlyTheExportRoutes()
        {
            using (var host = new TestHost(desktop: true))
            {
                Assert.Equal("true", await host.Client.GetStringAsync("printing/alive"));

                // The first toggle disables the service and returns "true".
                Assert.Equal("true", await host.Client.GetStringAsync("printing/toggle"));
                var disabled = await host.Post("printing/export/object/image?requestId=" + Guid.NewGuid(), "{}");
                Assert.Equal(HttpStatusCode.ServiceUnavailable, disabled.StatusCode);
                Assert.Equal("service disabled", await disabled.Content.ReadAsStringAsync());
                // The alive route stays reachable but reports "false" while the export routes
                // answer 503.
                Assert.Equal("false", await host.Client.GetStringAsync("printing/alive"));

                await host.Client.GetStringAsync("printing/toggle");
                // After a second toggle, the same empty-body request must get any answer except
                // 503.
                var enabled = await host.Post("printing/export/object/image?requestId=" + Guid.NewGuid(), "{}");
                Assert.NotEqual(HttpStatusCode.ServiceUnavailable, enabled.StatusCode);
            }
        }

        [Fact]
        public async Task CrossOriginRequestsGetTheCorsHeaders()
        {
            using (var host = new TestHost(desktop: true))
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "printing/alive");
                request.Headers.Add("Origin", "http://localhost:4848");
                var response = await host.Client.SendAsync(request);
                // A simple cross-origin GET gets the wildcard origin.
                Assert.Equal("*", string.Join(",", response.Headers.GetValues("Access-Control-Allow-Origin")));

                var preflight = new HttpRequestMessage(HttpMethod.Options, "printing/export/story/pdf");
                preflight.Headers.Add("Origin", "http://localhost:4848");
                preflight.Headers.Add("Access-Control-Request-Method", "POST");
                var answer = await host.Client.SendAsync(preflight);
                // An OPTIONS preflight for a POST route is answered with 200 and allows POST only.
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Equal("POST", string.Join(",", answer.Headers.GetValues("Access-Control-Allow-Methods")));
            }
        }
    }
}
