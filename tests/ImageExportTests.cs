/*
 * Exercises the export service in two ways. Some tests run it end to end through TestHost's
 * in-memory server: they post JSON to an export route with a fresh requestId, poll the status
 * route until a location appears, and open the written file to check its format and pixel size.
 * Other tests drive TcTransformation, ReportRequestQueue and TreeTransformationService directly on
 * small node trees. A stub resolver answers from another thread so the tests can check the order
 * in which the service resolves templates and composes the result.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Printing.Sense.Core.Trees.Content;
using Garvovex.Printing.Sense.Core.Trees.Template;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Printing.Sense.Service.Services;
using Garvovex.Printing.Sense.Trees;
using Garvovex.Sense.Common.Communication.REST.Server;
using Xunit;

namespace Garvovex.Printing.Sense.Service.Tests
{
    public class ImageExportTests
    {
        /// <summary>
        /// Request body for the object/image route; the literal TYPE is replaced by an image type
        /// before posting. captureSize (400x300) differs from exportSize (800x600), so the written
        /// file shows which of the two sizes was used.
        /// </summary>
        private const string ChartImage =
            "{\"objTree\":{\"id\":\"c1\",\"type\":\"barchart\",\"snapshotData\":\"{}\"},\"captureSize\":{\"width\":400,\"height\":300,\"dpi\":96},"
            + "\"exportSize\":{\"width\":800,\"height\":600,\"dpi\":96},\"imageType\":\"TYPE\"}";

        /// <summary>
        /// Image.FromFile keeps the file open until the image is disposed, so the using block
        /// releases it right after the format and size checks.
        /// </summary>
        private static void AssertImage(string file, ImageFormat format, int width, int height)
        {
            using (var image = Image.FromFile(file))
            {
                Assert.Equal(format, image.RawFormat);
                Assert.Equal(new Size(width, height), image.Size);
            }
        }

        /// <summary>
        /// Runs once per image type. The expected 800x600 is the exportSize, not the 400x300
        /// captureSize, and any type other than "Png" is checked against Jpeg.
        /// </summary>
        [Theory]
        [InlineData("Png")]
        [InlineData("Jpeg")]
        public async Task ChartImageIsWrittenAtTheExportSize(string type)
        {
            using (var host = new TestHost(desktop: true))
            {
                var file = await host.ExportFile("object/image", ChartImage.Replace("TYPE", type));
                AssertImage(file, type == "Png" ? ImageFormat.Png : ImageFormat.Jpeg, 800, 600);
            }
        }

        [Fact]
        public async Task OnlineChartImageIsWrittenAtTheVisualizationSize()
        {
            using (var host = new TestHost(desktop: true))
            {
                // This route takes its size from the visualization's widthPx and heightPx; with
                // outZoom 1 the file is expected at exactly 300x200.
                var file = await host.ExportFile("onlineobject/image",
                    "{\"appId\":\"a\",\"visualization\":{\"id\":\"v\",\"type\":\"linechart\",\"widthPx\":300,\"heightPx\":200},\"imageOutput\":{\"outDpi\":96,\"outZoom\":1,\"outFormat\":\"Png\"}}");
                AssertImage(file, ImageFormat.Png, 300, 200);
            }
        }

        /// <summary>
        /// Covers three failures on a normal desktop host, then one on a host whose proxy URL is
        /// unset.
        /// </summary>
        [Fact]
        public async Task BadRequestsTakeTheErrorPaths()
        {
            using (var host = new TestHost(desktop: true))
            {
                // A POST with no body is expected to end in status 500 rather than in a validation
                // message.
                var noBody = await host.Post("printing/export/object/image?requestId=" + Guid.NewGuid(), null);
                Assert.Equal(HttpStatusCode.InternalServerError, noBody.StatusCode);
                // This body is valid JSON but has no objTree, so the request reaches the handler
                // and the response text is expected to name the null ObjectTree.
                var noTree = await host.Post("printing/export/object/image?requestId=" + Guid.NewGuid(), "{\"imageType\":\"Png\"}");
                Assert.Contains("ObjectTree is null", await noTree.Content.ReadAsStringAsync());
                // A requestId that was never enqueued gets 404 from the status route, together
                // with an explanatory text.
                var unknown = await host.Client.GetAsync("printing/export/request/status?requestId=" + Guid.NewGuid());
                Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
                Assert.Contains("does not exist or is expired", await unknown.Content.ReadAsStringAsync());
            }
            // proxyUrl: null overrides TestHost's default proxy, so an otherwise valid chart
            // request is expected to fail with the undefined-proxy message.
            using (var host = new TestHost(desktop: true, proxyUrl: null))
            {
                var noProxy = await host.Post("printing/export/object/image?requestId=" + Guid.NewGuid(), ChartImage.Replace("TYPE", "Png"));
                Assert.Contains("Proxy url is undefined", await noProxy.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task FinishedRequestExpiresAndItsFileIsDeleted()
        {
            // expiration: 1 sets ExportRequestExpiration to 1 on the host's Options so that the
            // finished request expires within the test's waits.
            using (var host = new TestHost(desktop: true, expiration: 1))
            {
                var requestId = await host.Export("object/image", ChartImage.Replace("TYPE", "Png"));
                // Polls for up to 30 s until the status carries a location; the null-conditional
                // covers polls where Status returns null because the request is not readable.
                var file = (string)(await TestHost.Until(() => host.Status(requestId), s => s?["location"] != null, 30))["location"];
                Assert.True(File.Exists(file));

                // After expiry the status route no longer answers with success, so Status returns
                // null.
                await TestHost.Until(() => host.Status(requestId), s => s == null, 10);
                // File deletion is checked on its own for up to 60 s, because the test allows it
                // to happen later than the request disappears from the status route.
                await TestHost.Until(() => Task.FromResult(File.Exists(file)), exists => !exists, 60);
            }
        }

        [Fact]
        public void TransformationReplacesTemplateNodesUntilNoneIsLeft()
        {
            // Builds an image document containing one slide that holds two chart templates and a
            // text node, so the text node must pass through untouched.
            var slide = new SlideNode();
            ChartNode first = new ChartNode(), second = new ChartNode();
            slide.AddChildren(new TreeNode[] { first, second, new Core.Trees.Content.Powerpoint.TextNode() });
            var tree = new Tree(new ImageDocumentNode());
            tree.Root.AddChild(slide);
            // The proxyUrl entry in VariableMap is expected to become each request's
            // ConnectionString.
            var config = new TcTransformationConfig { VariableMap = new System.Collections.Generic.Dictionary<string, string> { { "proxyUrl", "http://proxy/" } } };

            // Begin yields one request per chart template in child order; the text node yields
            // none.
            var requests = new TcTransformation(tree, config).Begin().Cast<ContentNodeRequest>().ToList();
            Assert.Equal(new[] { first, second }, requests.Select(r => r.Template));
            Assert.All(requests, r => Assert.Equal("http://proxy/", r.ConnectionString));

            var picture = new ImageNode();
            // A new TcTransformation over the same tree applies the response, so the replacement
            // state lives in the tree itself: the picture takes the first chart's place at index
            // 0.
            new TcTransformation(tree, config).ApplyResponse(new ContentNodeResponse { Template = first, Content = picture });
            Assert.Same(picture, slide.Children[0]);
            // The second chart is still a template, so the tree is not resolved yet.
            Assert.False(new TcTransformation(tree, config).IsResolved);

            // A second response for a template that was already replaced leaves the slide
            // unchanged, so duplicate responses are ignored.
            new TcTransformation(tree, config).ApplyResponse(new ContentNodeResponse { Template = first, Content = new ImageNode() });
            Assert.Same(picture, slide.Children[0]);

            var last = new TcTransformation(tree, config);
            // A null Content removes the template outright: the slide goes from three children to
            // two (picture and text). With no template left, IsResolved becomes true.
            last.ApplyResponse(new ContentNodeResponse { Template = second, Content = null });
            Assert.Equal(2, slide.Children.Count);
            Assert.True(last.IsResolved);
        }

        [Fact]
        public void QueueKeepsOnlyFinalStatusesAsResults()
        {
            // Expiration of 60 and file storage in a fresh temporary folder, so this queue shares
            // nothing with other tests.
            var queue = new ReportRequestQueue(new Options { ExportRequestExpiration = 60 }, new FileExportStorage(TestHost.NewFolder()));
            var request = new ReportRequest(Guid.NewGuid(), new Template(new Tree()), new System.Collections.Generic.Dictionary<string, string>(), new OutputSettings());
            var callContext = new CallContext();

            Assert.True(queue.Enqueue(request, callContext));
            // Enqueuing the same request a second time is refused.
            Assert.False(queue.Enqueue(request, callContext));
            Assert.Equal(ReportRequestStatus.Queued, queue.GetRequestLifetimeInfo(request.RequestId).Status);
            // Queued may move to Processing, but UpdateStatus refuses Completed; final statuses go
            // only through SetResultInfo.
            Assert.True(queue.UpdateStatus(request.RequestId, ReportRequestStatus.Processing));
            Assert.False(queue.UpdateStatus(request.RequestId, ReportRequestStatus.Completed));
            // The call context given at Enqueue stays retrievable until a result is set.
            Assert.Same(callContext, queue.GetCallContext(request.RequestId));

            // Completed passed to SetResultInfo is stored as Succeeded, with the path kept as
            // ExternalPath and the call context dropped.
            Assert.True(queue.SetResultInfo(request.RequestId, "out.png", ReportRequestStatus.Completed, null));
            var info = queue.GetRequestLifetimeInfo(request.RequestId);
            Assert.Equal(ReportRequestStatus.Succeeded, info.Status);
            Assert.Equal("out.png", info.ExternalPath);
            Assert.Null(queue.GetCallContext(request.RequestId));
            // A finished request refuses a second result.
            Assert.False(queue.SetResultInfo(request.RequestId, null, ReportRequestStatus.Failed, "again"));

            var other = new ReportRequest(Guid.NewGuid(), request.Template, request.Params as System.Collections.Generic.Dictionary<string, string>, new OutputSettings());
            queue.Enqueue(other, null);
            // SetResultInfo with a non-final status is refused and leaves the request Queued.
            Assert.False(queue.SetResultInfo(other.RequestId, null, ReportRequestStatus.Processing, null));
            Assert.Equal(ReportRequestStatus.Queued, queue.GetRequestLifetimeInfo(other.RequestId).Status);
        }

        [Fact]
        public void ResponseWaitsUntilTheFirstPassHasSentItsRequests()
        {
            var resolver = new ThreadedResolver();
            // One stub serves as resolver factory, resolver and composition service, so it can
            // observe both the sending of requests and the final compose.
            var service = new TreeTransformationService(resolver, resolver,
                new ReportRequestQueue(new Options { ExportRequestExpiration = 60 }, new FileExportStorage(TestHost.NewFolder())), new Options());
            // Set after construction because the stub and the service each need a reference to the
            // other.
            resolver.Service = service;
            var tree = new Tree(new ImageDocumentNode());
            tree.Root.AddChild(new ChartNode());

            // A tree with one chart makes the first pass send exactly one request to the stub.
            service.Process(new ReportRequest(Guid.NewGuid(), new Template(tree), new System.Collections.Generic.Dictionary<string, string>(), new OutputSettings()));

            // False means composition did not happen while the stub was still inside Process, even
            // though the response arrived from another thread during that time.
            Assert.False(resolver.ComposedWhileSending);
            // Composition must still happen, within 5 s, once the first pass has returned.
            Assert.True(resolver.Composed.Wait(5000));
        }

        private class ThreadedResolver : IContentNodeResolverFactory, IContentNodeResolver, ICompositionService
        {
            /// <summary>
            /// Assigned by the test before Process runs; the worker task uses it to send the
            /// response back.
            /// </summary>
            public TreeTransformationService Service;
            public readonly System.Threading.ManualResetEventSlim Composed = new System.Threading.ManualResetEventSlim();
            /// <summary>
            /// Set by Process to show whether Compose ran during its 1 s wait.
            /// </summary>
            public bool ComposedWhileSending;

            public IContentNodeResolver Get(string connectionString) => this;

            public void Process(System.Collections.Generic.IEnumerable<IContentNodeRequest> requests)
            {
                // Single throws unless exactly one request was sent, which fails the test.
                var request = (ContentNodeRequest)requests.Single();
                // The response carries the request's TransformationId and Template so the service
                // can match it to the pending node. It is sent from a worker thread while this
                // method has not yet returned.
                Task.Run(() => Service.Process(new ContentNodeResponse { TransformationId = request.TransformationId, Template = request.Template, Content = new ImageNode() }));
                // Stays inside Process for up to 1 s. If the service composed from the worker
                // thread during that time, the flag becomes true and the test fails.
                ComposedWhileSending = Composed.Wait(1000);
            }

            public void Compose(ReportRequest reportRequest) => Composed.Set();
        }
    }
}
