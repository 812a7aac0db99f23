/*
 * Tests the printing service's export routes and tree building end to end. PDF and PPTX files are
 * produced through a TestHost, then checked by sampling rendered pixels, extracting text or
 * reading slide parts. PDF pages are rasterised by the external pdftoppm tool at 10 dpi and their
 * text read with pdftotext, so both tools must be found on the path. Story exports run with a
 * local HTTP server, passed to the host as its proxy URL, which answers every request with one PNG
 * and counts requests for the logo. Two tests skip the host: one drives PrintingService with a
 * transformation that only captures the built tree, the other calls the tree node factories
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Printing.Sense.Core.Trees.Content.Powerpoint;
using Garvovex.Printing.Sense.Mashup;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Printing.Sense.Service.Model;
using Garvovex.Printing.Sense.Service.Services;
using Garvovex.Printing.Sense.Trees;
using Newtonsoft.Json;
using PdfSharp.Pdf.IO;
using Xunit;
using Drawing = DocumentFormat.OpenXml.Drawing;
using ImageType = Garvovex.Printing.Sense.Core.ImageType;
using Presentation = DocumentFormat.OpenXml.Presentation;

namespace Garvovex.Printing.Sense.Service.Tests
{
    public class DocumentExportTests
    {
        /// <summary>
        /// Shared request fragment: output at 150 dpi, 10 mm margins on every side, and a source
        /// view of 800×600 pixels at 96 dpi, which is 211.67×158.75 mm.
        /// </summary>
        private const string Page = "\"dpi\":150,\"margin\":{\"left\":10,\"right\":10,\"top\":10,\"bottom\":10},\"sourceSize\":{\"width\":800,\"height\":600,\"dpi\":96}";
        /// <summary>
        /// Area covering the whole page, given as fractions from 0 to 1.
        /// </summary>
        private const string Whole = "\"area\":{\"left\":0,\"top\":0,\"width\":1,\"height\":1}";

        /// <summary>
        /// Story with two slides. The first holds a snapshot chart, an HTML text, an image whose
        /// qUrl points at /content/logo.png, and a shape. The second holds an HTML text with an
        /// entity and a sheet split into two half-width snapshots. The page is 1024×768 with
        /// fitCriteria 0.
        /// </summary>
        private const string Story = "{\"objTree\":{\"id\":\"st1\",\"type\":\"story\",\"children\":[{\"type\":\"slide\",\"children\":["
            + "{\"type\":\"slideitem\",\"visualization\":\"snapshot\",\"snapshotData\":\"{}\",\"area\":{\"left\":0.05,\"top\":0.05,\"width\":0.4,\"height\":0.4}},"
            + "{\"type\":\"slideitem\",\"visualization\":\"text\",\"properties\":{\"text\":\"<p>Quarterly <b>sales</b> report</p>\"},\"area\":{\"left\":0.5,\"top\":0.05,\"width\":0.45,\"height\":0.2}},"
            + "{\"type\":\"slideitem\",\"visualization\":\"image\",\"properties\":{\"qUrl\":\"/content/logo.png\",\"origin\":\"http://localhost\",\"resourceUrl\":\"content/logo.png\"},\"area\":{\"left\":0.05,\"top\":0.55,\"width\":0.3,\"height\":0.3}},"
            + "{\"type\":\"slideitem\",\"visualization\":\"shape\",\"properties\":{\"dataPath\":\"shapes/arrow\",\"resourceUrl\":\"content/arrow.svg\"},\"area\":{\"left\":0.6,\"top\":0.6,\"width\":0.2,\"height\":0.2}}]},"
            + "{\"type\":\"slide\",\"children\":[{\"type\":\"slideitem\",\"visualization\":\"text\",\"properties\":{\"html\":\"Second slide &amp; summary\"},\"area\":{\"left\":0.1,\"top\":0.1,\"width\":0.8,\"height\":0.1}},"
            + "{\"type\":\"slideitem\",\"visualization\":\"sheet\",\"area\":{\"left\":0.1,\"top\":0.3,\"width\":0.8,\"height\":0.6},\"children\":["
            + "{\"snapshotData\":\"{}\",\"area\":{\"left\":0,\"top\":0,\"width\":0.5,\"height\":1}},{\"snapshotData\":\"{}\",\"area\":{\"left\":0.5,\"top\":0,\"width\":0.5,\"height\":1}}]}]}]},"
            + "\"width\":1024,\"height\":768,\"fitCriteria\":0," + Page + "}";

        /// <summary>
        /// Rasterises every page of the PDF to PNG at 10 dpi, so one pixel is 2.54 mm; sorting the
        /// files by name gives page order. Every file in the folder is read as a page, so the
        /// folder must hold nothing but pdftoppm's output.
        /// </summary>
        private static Bitmap[] RenderPages(string pdf)
        {
            var prefix = Path.Combine(TestHost.NewFolder(), "page");
            Process.Start(new ProcessStartInfo("pdftoppm", $"-png -r 10 \"{pdf}\" \"{prefix}\"") { UseShellExecute = false }).WaitForExit();
            return Directory.GetFiles(Path.GetDirectoryName(prefix)).OrderBy(f => f).Select(f => new Bitmap(f)).ToArray();
        }

        /// <summary>
        /// Maps millimetres to a pixel of the 10 dpi raster: 105 mm / 25.4 × 10 = 41.3, truncated
        /// to column 41. A pixel counts as picture content only when its blue exceeds its red by
        /// more than 20, so white paper and black text both read as empty.
        /// </summary>
        private static bool IsPicture(Bitmap page, double xMm, double yMm)
        {
            var pixel = page.GetPixel((int)(xMm / 25.4 * 10), (int)(yMm / 25.4 * 10));
            return pixel.B > pixel.R + 20;
        }

        /// <summary>
        /// Starts a local HTTP server on a free port and returns a desktop TestHost with that
        /// server as proxy URL; imageRequests reads how many requests asked for /content/logo.png.
        /// </summary>
        private static TestHost StoryHost(out Func<int> imageRequests)
        {
            // Binding port 0 lets the OS choose a free port; the probe is stopped at once so
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            var served = 0;
            // Answers every request, whatever its path, with the same 40×40 PNG, and counts only
            // logo requests. GetContext blocks until a request arrives, so the loop runs while the
            // listener is listening.
            Task.Run(() =>
            {
                using (var bitmap = new Bitmap(40, 40))
                using (var png = new MemoryStream())
                {
                    bitmap.Save(png, ImageFormat.Png);
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        served += context.Request.Url.AbsolutePath == "/content/logo.png" ? 1 : 0;
                        context.Response.OutputStream.Write(png.ToArray(), 0, (int)png.Length);
                        context.Response.Close();
                    }
                }
            });
            imageRequests = () => served;
            return new TestHost(desktop: true, proxyUrl: $"http://localhost:{port}/");
        }

        /// <summary>
        /// An A4 portrait chart (210×297 mm) must export to one page 595 points wide (210 / 25.4 ×
        /// 72 = 595.3). The picture must be at the centre near the top, absent inside the 10 mm
        /// left margin, and absent at 220 mm down, so it must not stretch to the page height.
        /// </summary>
        [Fact]
        public async Task ChartPdfIsOnePageWithThePictureWithinTheMargins()
        {
            using (var host = new TestHost(desktop: true))
            {
                var file = await host.ExportFile("object/pdf",
                    "{\"objTree\":{\"id\":\"c1\",\"type\":\"barchart\",\"snapshotData\":\"{}\"," + Whole + "},\"width\":210,\"height\":297,\"fitCriteria\":0," + Page + "}");

                // Single fails the test if the PDF has more than one page.
                var page = RenderPages(file).Single();
                Assert.Equal(595, (int)PdfReader.Open(file, PdfDocumentOpenMode.Import).Pages[0].Width.Point);
                Assert.True(IsPicture(page, 105, 80));
                Assert.False(IsPicture(page, 5, 80));
                Assert.False(IsPicture(page, 105, 220));
            }
        }

        /// <summary>
        /// Runs the service without a host. The capturing transformation keeps the tree built for
        /// each request, so the chart's size can be read as fractions of the page for fitCriteria
        /// 0, 1 and 2.
        /// </summary>
        [Fact]
        public void FitCriteriaSizeTheChartAsTheCodeComputes()
        {
            var options = new Options { ExportRequestExpiration = 60 };
            var capture = new CapturingTransformation();
            var service = new PrintingService(options, new ReportRequestQueue(options, new FileExportStorage(TestHost.NewFolder())), capture,
                new LocalNode("http://localhost:4848/"));
            var sizes = new List<Tuple<double, double>>();
            foreach (var criteria in new[] { 0, 1, 2 })
            {
                service.ExportChartToPdf(JsonConvert.DeserializeObject<ExportPdfRequest>("{\"objTree\":{\"type\":\"barchart\",\"snapshotData\":\"{}\"," + Whole
                    + "},\"width\":297,\"height\":420,\"dpi\":72,\"fitCriteria\":" + criteria + ",\"margin\":{\"left\":10,\"right\":10,\"top\":10,\"bottom\":10},"
                    + "\"sourceSize\":{\"width\":800,\"height\":600,\"dpi\":96}}"), Guid.NewGuid(), null);
                // Root holds one page, and the page holds one placed chart. Each export overwrites
                // the captured request, so it is read before the next export.
                var chart = (PlacedNode)capture.Request.Template.Tree.Root.Children.Single().Children.Single();
                sizes.Add(Tuple.Create(Math.Round(chart.Width, 2), Math.Round(chart.Height, 2)));
            }
            // The expected fractions follow from the 211.67×158.75 mm source over the 277×400 mm
            // inside the margins. Criterion 0 gives 0.76×0.40. Criterion 1 fills the width at the
            // 4:3 ratio, 207.75 / 400 = 0.52. Criterion 2 fills both.
            Assert.Equal(new[] { Tuple.Create(0.76, 0.4), Tuple.Create(1.0, 0.52), Tuple.Create(1.0, 1.0) }, sizes);

            // The story page is 768 high with 20 of margin: 748 / 25.4 = 29.45 in. The 600 px
            // source at 96 dpi is 6.25 in, so the expected text scale is 4.712, checked to 4
            // decimals.
            service.ExportStoryToPdf(JsonConvert.DeserializeObject<ExportPdfRequest>(Story), Guid.NewGuid(), null);
            var text = capture.Request.Template.Tree.Root.Children[0].Children.OfType<TextNode>().Single();
            Assert.Equal((768 - 20) / 25.4 / (600 / 96.0), text.FontScale, 4);
        }

        /// <summary>
        /// A landscape sheet of three objects (two top halves and a full-width bottom half) must
        /// show picture content at a point in each: 60, 160 and 110 mm across. The assertions also
        /// expect nothing at 260 mm, beyond the sheet's right edge at fitCriteria 0.
        /// </summary>
        [Fact]
        public async Task SheetPdfPlacesEachObjectByItsArea()
        {
            using (var host = new TestHost(desktop: true))
            {
                var file = await host.ExportFile("object/pdf", "{\"objTree\":{\"id\":\"s1\",\"type\":\"sheet\"," + Whole + ",\"children\":["
                    + "{\"snapshotData\":\"{}\",\"area\":{\"left\":0,\"top\":0,\"width\":0.5,\"height\":0.5}},"
                    + "{\"snapshotData\":\"{}\",\"area\":{\"left\":0.5,\"top\":0,\"width\":0.5,\"height\":0.5}},"
                    + "{\"snapshotData\":\"{}\",\"area\":{\"left\":0,\"top\":0.5,\"width\":1,\"height\":0.5}}]},"
                    + "\"width\":297,\"height\":210,\"fitCriteria\":0," + Page + "}");

                var page = RenderPages(file).Single();
                Assert.True(IsPicture(page, 60, 50));
                Assert.True(IsPicture(page, 160, 50));
                Assert.True(IsPicture(page, 110, 140));
                Assert.False(IsPicture(page, 260, 100));
            }
        }

        /// <summary>
        /// Exporting the story to PDF must give one page per slide, with tags stripped and
        /// &amp;amp; decoded in the extracted text. The logo must be requested exactly once;
        /// requests for other paths are served but not counted.
        /// </summary>
        [Fact]
        public async Task StoryPdfHasAPagePerSlideWithItsText()
        {
            using (var host = StoryHost(out var imageRequests))
            {
                var file = await host.ExportFile("story/pdf", Story);

                Assert.Equal(2, RenderPages(file).Length);
                // Given "-" as output, pdftotext writes the text to standard output, which is read
                // to the end here.
                var text = Process.Start(new ProcessStartInfo("pdftotext", $"\"{file}\" -") { UseShellExecute = false, RedirectStandardOutput = true })
                    .StandardOutput.ReadToEnd();
                Assert.Contains("Quarterly sales report", text);
                Assert.Contains("Second slide & summary", text);
                Assert.Equal(1, imageRequests());
            }
        }

        [Fact]
        public async Task StoryPptxHasASlidePerSlideWithPicturesAndText()
        {
            using (var host = StoryHost(out var imageRequests))
            {
                var file = await host.ExportFile("story/ppt", Story);

                using (var pptx = PresentationDocument.Open(file, false))
                {
                    var presentation = pptx.PresentationPart;
                    // Slides are taken in the order of the presentation's slide id list, each id
                    // resolved through its relationship to the slide part.
                    var slides = presentation.Presentation.SlideIdList.Elements<Presentation.SlideId>()
                        .Select(id => ((SlidePart)presentation.GetPartById(id.RelationshipId)).Slide).ToList();
                    // Expected picture counts: on the first slide the snapshot, image and shape
                    // each give one picture, while the text is a text box; on the second slide the
                    // sheet gives one picture per child, two.
                    Assert.Equal(new[] { 3, 2 }, slides.Select(s => s.Descendants<Presentation.Picture>().Count()));
                    // All a:t runs of a slide are joined, so each slide's text must come out
                    // without tags and with the entity decoded.
                    Assert.Equal(new[] { "Quarterly sales report", "Second slide & summary" },
                        slides.Select(s => string.Concat(s.Descendants<Drawing.Text>().Select(t => t.Text))));
                    // Slide size is in EMU, 12700 per point, so 768 points is 9,753,600.
                    Assert.Equal(768 * 12700, presentation.Presentation.SlideSize.Cx.Value);
                }
            }
        }

        /// <summary>
        /// Both story routes must refuse a body without objTree and say so in the response text;
        /// each post uses a new requestId.
        /// </summary>
        [Fact]
        public async Task StoryWithoutObjectTreeIsRefused()
        {
            using (var host = new TestHost(desktop: true))
            {
                foreach (var route in new[] { "story/pdf", "story/ppt" })
                {
                    var response = await host.Post($"printing/export/{route}?requestId={Guid.NewGuid()}", "{\"width\":297,\"height\":210}");
                    Assert.Contains("ObjectTree is null", await response.Content.ReadAsStringAsync());
                }
            }
        }

        /// <summary>
        /// Calls the PDF and PPT tree node factories directly with one area, and checks which node
        /// each visualization becomes and how the area is mapped.
        /// </summary>
        [Fact]
        public void FactoriesTurnEachVisualizationIntoItsNode()
        {
            var area = new Area { Left = 0.1f, Top = 0.2f, Width = 0.5f, Height = 0.4f };
            ObjectTree Item(string visualization, Dictionary<string, string> properties = null, ObjectTree[] children = null) =>
                new ObjectTree { Visualization = visualization, SnapshotData = "{}", Area = area, Properties = properties, Children = children };
            var shapeProperties = new Dictionary<string, string> { { "dataPath", "shapes/arrow" }, { "resourceUrl", "arrow.svg" } };

            var pdf = new PdfTreeNodeFactory(null, 96, 150, 1000, 800, 500, 400, 1.5f, null, "theme", false);
            Assert.IsType<OfflineChartAsImageTemplateNode>(pdf.CreateNodes(Item(null)).Single());
            var snapshot = (ChartNode)pdf.CreateNodes(Item("snapshot")).Single();
            // The expected position is the area halved: left 0.1 becomes 0.05 and top 0.2 becomes
            // 0.1.
            Assert.Equal(new[] { 0.05f, 0.1f, 250f }, new[] { snapshot.Left, snapshot.Top, snapshot.CaptureImageSettings.Width });
            // With this factory an image item gives no node at all.
            Assert.Empty(pdf.CreateNodes(Item("image")));
            var shape = (StaticImageTemplateNode)pdf.CreateNodes(Item("shape", shapeProperties)).Single();
            Assert.Equal(GarvovexVizualizationType.Shape, shape.GarvovexVizualizationType);
            Assert.Equal("shapes/arrow", shape.OutputImageSettings.Properties["dataPath"]);
            // When both html and text are given, html becomes the node's text; the factory's font
            // scale argument reaches the node unchanged.
            var text = (TextNode)pdf.CreateNodes(Item("text", new Dictionary<string, string> { { "html", "<b>h</b>" }, { "text", "t" } })).Single();
            Assert.Equal("<b>h</b>", text.Text);
            Assert.Equal(1.5f, text.FontScale);
            var inner = (OfflineChartAsImageTemplateNode)pdf.CreateNodes(Item("sheet", children: new[] { Item(null) })).Single();
            // A sheet child is placed inside its parent first (0.1 + 0.1 × 0.5 = 0.15), then
            // halved as above to 0.075.
            Assert.Equal((0.1f + 0.1f * 0.5f) * 0.5f, inner.Left, 4);

            var ppt = new PptTreeNodeFactory(null, 96, 192, 1000, 800, null, null, true);
            // The PPT factory asks for EMF output for shapes and keeps a snapshot's capture width
            // at 1000.
            Assert.Equal(ImageType.Emf, ((StaticImageTemplateNode)ppt.CreateNodes(Item("shape", shapeProperties)).Single()).OutputImageSettings.Type);
            Assert.Equal(1000, ((ChartNode)ppt.CreateNodes(Item("snapshot")).Single()).CaptureImageSettings.Width);
        }

        /// <summary>
        /// Replaces the tree renderer: it keeps the last request so a test can inspect the built
        /// tree, and it drops content node responses.
        /// </summary>
        private class CapturingTransformation : ITreeTransformationService
        {
            public ReportRequest Request { get; private set; }

            public void Process(ReportRequest reportRequest) => Request = reportRequest;

            public void Process(IContentNodeResponse contentNodeResponse)
            {
            }
        }
    }
}
