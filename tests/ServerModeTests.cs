/*
 * Checks server mode, where the service needs certificates and repository settings before it
 * serves. Helpers write a local repository file with given settings and node configuration, copy
 * test certificates into the certificate folder, and trigger setup by calling the
 * certificates-installed handler. They also post change notifications to the notified route. The
 * tests then poll logs, the export route and the repository client's registrations to see
 * notifications switch exports off and on, change log levels and renew registrations. These tests
 * reuse fixed repository and certificate paths, which the assembly-wide DisableTestParallelization
 * setting keeps from being touched concurrently.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Printing.Sense.Service.ServerMode;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.Logging;
using Xunit;

namespace Garvovex.Printing.Sense.Service.Tests
{
    public class ServerModeTests
    {
        /// <summary>
        /// The repository file and the notifications both use these fixed ids, so a notification
        /// refers to the objects just written.
        /// </summary>
        private const string NodeId = "22222222-2222-2222-2222-222222222222";
        private const string SettingsId = "11111111-1111-1111-1111-111111111111";

        private static void WriteRepository(bool printingEnabled, string serviceVerbosity = "Info")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LocalRepositoryClient.RepositoryFile));
            // Doubled braces are literal braces inside the interpolated string. The bool is
            // lowercased because bool.ToString gives "True", which is not a JSON boolean.
            File.WriteAllText(LocalRepositoryClient.RepositoryFile, $"{{\"settings\":{{\"id\":\"{SettingsId}\",\"logVerbosity\":{{\"logVerbosityAuditActivity\":\"Info\","
                + $"\"logVerbosityService\":\"{serviceVerbosity}\"}}}},\"serverNodeConfiguration\":{{\"id\":\"{NodeId}\",\"hostName\":\"localhost\",\"printingEnabled\":{printingEnabled.ToString().ToLowerInvariant()}}}}}");
        }

        private static void PlaceCertificates()
        {
            Directory.CreateDirectory(CertSetup.Folder);
            // Copies the root, server certificate, server private key and client certificate;
            // overwrite is on so repeated runs replace earlier copies.
            foreach (var file in new[] { "root.cer", "server.cer", "server.pvk", "client.cer" })
            {
                File.Copy(TestHost.Data(file), Path.Combine(CertSetup.Folder, file), true);
            }
        }

        private static ManualResetEventSlim FinishSetup(TestHost host)
        {
            var finished = new ManualResetEventSlim();
            var serverSetup = host.Container.Resolve<IServerSetup>();
            // Subscribes before triggering setup, so a SetupFinished raised quickly is not missed.
            serverSetup.SetupFinished += (sender, e) => finished.Set();
            // Runs the handler on a worker thread so the caller can wait on the event with its own
            // timeout.
            Task.Run(() => serverSetup.CertificatesAreInstalled(null, EventArgs.Empty));
            return finished;
        }

        /// <summary>
        /// Posts a one-element notification array and returns only the status code.
        /// </summary>
        private static Task<HttpStatusCode> Notify(TestHost host, string objectType, string objectId, string changeType) =>
            host.Post("printing/notified", $"[{{\"objectType\":\"{objectType}\",\"objectID\":\"{objectId}\",\"changeType\":\"{changeType}\"}}]")
                .ContinueWith(t => t.Result.StatusCode);

        private static Task<bool> ExportsDisabled(TestHost host) =>
            host.Post("printing/export/object/image?requestId=" + Guid.NewGuid(), "{}").ContinueWith(t => t.Result.StatusCode == HttpStatusCode.ServiceUnavailable);

        [Fact]
        public async Task ServerStartGoesOnWhenTheCertificatesArrive()
        {
            var folder = TestHost.NewFolder();
            var starter = new Starter();
            try
            {
                // Start returns true even though no certificates exist yet.
                Assert.True(starter.Start(new[] { "--port", "4899", "--log-path", folder }));
                PlaceCertificates();
                // After the certificates are placed, start goes on and logs its outcome within 15
                // s; here the outcome is the failure line in the Service log.
                await TestHost.Until(() => Task.FromResult(TestHost.ReadLog(folder, Facility.Service)), log => log.Contains("Failed to start server"), 15);
                Assert.Contains("Garvovex certificates found", TestHost.ReadLog(folder, Facility.System));
            }
            finally
            {
                starter.Stop();
                // Removes the certificate folder so later tests start without certificates.
                Directory.Delete(CertSetup.Folder, true);
            }
        }

        [Fact]
        public void SetupFinishesOnceTheRepositoryHasTheSettings()
        {
            // No repository file means no settings, so setup cannot finish yet.
            File.Delete(LocalRepositoryClient.RepositoryFile);
            using (var host = new TestHost(desktop: false))
            {
                var finished = FinishSetup(host);
                // Setup must not finish within 1 s while the settings are missing.
                Assert.False(finished.Wait(1000));

                WriteRepository(printingEnabled: true);
                Assert.True(finished.Wait(15000));
                // Registrations are sorted before comparing, so only the set matters: one per
                // object type, both pointing at the notified route on localhost:4899.
                Assert.Equal(new[] { "PRINTINGSERVICE https://localhost:4899/printing/notified", "SERVERNODECONFIGURATION https://localhost:4899/printing/notified" },
                    host.Container.Resolve<LocalRepositoryClient>().Registrations.Values.OrderBy(v => v));
            }
        }

        [Fact]
        public async Task NotificationsDriveListeningLogLevelsAndRegistrations()
        {
            WriteRepository(printingEnabled: true);
            using (var host = new TestHost(desktop: false))
            {
                Assert.True(FinishSetup(host).Wait(15000));
                // A live reference to the client's dictionary, so later rekeying can be observed
                // from here.
                var registrations = host.Container.Resolve<LocalRepositoryClient>().Registrations;

                WriteRepository(printingEnabled: false);
                // The node update is accepted with 204; the change to exports takes effect later,
                // so the next line polls for it.
                Assert.Equal(HttpStatusCode.NoContent, await Notify(host, "ServerNodeConfiguration", NodeId, "Update"));
                await TestHost.Until(() => ExportsDisabled(host), disabled => disabled, 10);
                // Also lowers the service log verbosity to Error, which only the settings
                // notification below applies.
                WriteRepository(printingEnabled: true, serviceVerbosity: "Error");
                await Notify(host, "ServerNodeConfiguration", NodeId, "Update");
                await TestHost.Until(() => ExportsDisabled(host), disabled => !disabled, 10);

                await Notify(host, "PrintingService", SettingsId, "Update");
                var logManager = host.Container.Resolve<IQSLogManager>();
                // Each poll logs a unique probe through service logging. The wait ends once a
                // fresh probe no longer appears in Service.log, that is, once the new verbosity
                // filters it out.
                await TestHost.Until(() =>
                {
                    var probe = Guid.NewGuid().ToString();
                    host.Container.Resolve<ILogMaster>().AddServiceLogging(logManager, GetType(), UseCase.Other, probe);
                    return Task.FromResult(host.Log(Facility.Service).Contains(probe));
                }, written => !written, 10);

                var before = registrations.Keys.ToList();
                await Notify(host, "REPOSITORY_STARTED", Guid.Empty.ToString(), "Update");
                // After a repository restart notification, both registrations must be replaced by
                // two keys that were not there before.
                await TestHost.Until(() => Task.FromResult(registrations.Keys.ToList()), keys => keys.Count == 2 && !keys.Intersect(before).Any(), 10);

                // Deleting the settings object is expected to switch exports off again.
                await Notify(host, "PrintingService", SettingsId, "Delete");
                await TestHost.Until(() => ExportsDisabled(host), disabled => disabled, 10);
            }
        }

        [Fact]
        public async Task ExportLogsTheCallerInTheAuditLog()
        {
            using (var host = new TestHost(desktop: false))
            {
                var requestId = await host.Export("object/image",
                    "{\"objTree\":{\"id\":\"c1\",\"type\":\"barchart\",\"snapshotData\":\"{}\"},\"captureSize\":{\"width\":40,\"height\":30,\"dpi\":96},\"imageType\":\"Png\"}",
                    request =>
                    {
                        // The directory and user id headers make up the caller that the audit log
                        // should name.
                        request.Headers.Add(CallContextInitializer.UserDirectoryHeader, "CORP");
                        request.Headers.Add(CallContextInitializer.UserIdHeader, "alice");
                    });

                var audit = await TestHost.Until(() => Task.FromResult(host.Log(Facility.AuditActivity)), log => log.Contains("has completed successfully"), 30);
                Assert.Contains($"User 'CORP\\alice' requested the export to Png", audit);
                // Exactly two audit lines carry this requestId with the directory and user id as
                // tab-separated columns.
                Assert.Equal(2, audit.Split('\n').Count(line => line.Contains(requestId.ToString()) && line.Contains("\tCORP\talice\t")));
            }
        }

        [Fact]
        public void ValidatorAcceptsOnlyClientCertificatesOfTheRoot()
        {
            PlaceCertificates();
            try
            {
                var certSetup = new CertSetup();
                // Loads the placed certificates on port 4899 before the validator that reads them
                // is built.
                certSetup.InstallSSLIfNotPresent(4899);
                var validator = new GarvovexX509CertificateValidator(certSetup);

                // The client certificate passes; this call throws if it is rejected.
                validator.Validate(new X509Certificate2(TestHost.Data("client.cer")));
                // The server certificate and a client certificate from another root must both be
                // rejected.
                Assert.ThrowsAny<Exception>(() => validator.Validate(new X509Certificate2(TestHost.Data("server.cer"))));
                Assert.ThrowsAny<Exception>(() => validator.Validate(new X509Certificate2(TestHost.Data("other-client.cer"))));
            }
            finally
            {
                Directory.Delete(CertSetup.Folder, true);
            }
        }
    }
}
