/*
 * Turns export requests into queued report jobs for chart images, chart or story PDFs, and story
 * PowerPoint files. Each export method first checks that the request and the proxy address exist.
 * It then raises too-small sizes and resolutions in place on the incoming config and builds a
 * content tree with an image, PDF or PowerPoint document root and slide or chart child nodes. It
 * wraps that tree in a Template and a ReportRequest that carries the proxy URL. Finally it
 * enqueues the request with its call context and calls Process. The returned request id is the key
 * later passed to GetRequestLifetimeInfo.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Core.Producer;
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Printing.Sense.Core.Trees.Content;
using Garvovex.Printing.Sense.Core.Trees.Content.Pdf;
using Garvovex.Printing.Sense.Core.Trees.Content.Powerpoint;
using Garvovex.Printing.Sense.Core.Trees.Template;
using Garvovex.Printing.Sense.Repository;
using Garvovex.Printing.Sense.Service.Model;
using Garvovex.Printing.Sense.Trees;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.ExtendedFramework.Extensions;
using ImageType = Garvovex.Printing.Sense.Core.ImageType;

namespace Garvovex.Printing.Sense.Service.Services
{
    public class PrintingService : IPrintingService
    {
        /// <summary>
        /// Millimetres per inch, used to turn PDF page and margin sizes given in millimetres into
        /// inches.
        /// </summary>
        private const float InchInMillimeter = 25.4f;
        private readonly Options _options;
        private readonly IReportRequestQueue _queue;
        private readonly ITreeTransformationService _treeTransformationService;

        /// <summary>
        /// ProxyUri is set only when a local node is supplied, so with a null localNode every
        /// export method throws before building anything.
        /// </summary>
        public PrintingService(Options options, IReportRequestQueue queue, ITreeTransformationService treeTransformationService, ILocalNode localNode)
        {
            _options = options;
            _queue = queue;
            _treeTransformationService = treeTransformationService;
            if (localNode != null)
                ProxyUri = localNode.LocalProxy;
        }


        /// <summary>
        /// Its AbsoluteUri is copied into each request's settings under the "proxyUrl" key.
        /// </summary>
        private Uri ProxyUri { get; set; }


        /// <summary>
        /// Status lookup goes straight to the queue that the export methods enqueue into, keyed by
        /// the id they return.
        /// </summary>
        public RequestLifetimeInfo GetRequestLifetimeInfo(Guid id)
        {
            return _queue.GetRequestLifetimeInfo(id);
        }


        /// <summary>
        /// Builds a single-chart PNG job rendered from a live app and object rather than from
        /// snapshot data. The clamps below overwrite the caller's config, so a width of 5 becomes 8
        /// both here and for anyone reading the config afterwards. Any output format other than PNG
        /// throws NotSupportedException before anything is queued.
        /// </summary>
        public Guid OnlineExportChartToImage(OnlineExportImageRequest config, Guid requestId, ICallContext callContext)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (ProxyUri == null) throw new Exception("Proxy url is undefined. Use --proxy-url args or pass it as Origin header in the proxy call");

            if (config.Visualization.WidthPx < 8) { config.Visualization.WidthPx = 8; }
            if (config.Visualization.HeightPx < 8) { config.Visualization.HeightPx = 8; }
            if (config.ImageOutput.OutDpi < 72) { config.ImageOutput.OutDpi = 72; }
            if (config.ImageOutput.OutZoom < 1) { config.ImageOutput.OutZoom = 1; }

            ImageType imageType;
            switch (config.ImageOutput.OutFormat)
            {
                case OnlineImageType.Png:
                    imageType = ImageType.Png;
                    break;

                default:
                    throw new NotSupportedException("Not supported image type");
            }

            // The root image takes the visualization's pixel size and DPI but no zoom. The chart
            // node's capture and output settings are identical and both carry the zoom.
            var treeWithImageNodes = new Tree
            {
                Root = new ImageDocumentNode
                {
                    ImageSettings = new ImageSettings
                    {
                        Width = config.Visualization.WidthPx,
                        Height = config.Visualization.HeightPx,
                        Dpi = config.ImageOutput.OutDpi,
                        Type = imageType,
                        CompressionLevel = 100
                    }
                }
            };
            var chartAsImageNode = new OnlineChartAsImageTemplateNode()
            {
                AppId = config.AppId,
                Id = config.Visualization.Id,
                Type = config.Visualization.Type,
                JsOpts = config.Visualization.JsOpts,
                CaptureImageSettings = new ImageSettings
                {
                    Width = config.Visualization.WidthPx,
                    Height = config.Visualization.HeightPx,
                    Dpi = config.ImageOutput.OutDpi,
                    Zoom = config.ImageOutput.OutZoom,
                    Type = imageType,
                    CompressionLevel = 100
                },
                OutputImageSettings = new ImageSettings
                {
                    Width = config.Visualization.WidthPx,
                    Height = config.Visualization.HeightPx,
                    Dpi = config.ImageOutput.OutDpi,
                    Zoom = config.ImageOutput.OutZoom,
                    Type = imageType,
                    CompressionLevel = 100
                },
                EngineUrl = config.EngineUrl,
                CallContext = callContext
            };
            treeWithImageNodes.Root.AddChild(chartAsImageNode);

            var reportTemplate = new Template(treeWithImageNodes);
            var otherSettings = new Dictionary<string, string> { { "proxyUrl", ProxyUri.AbsoluteUri } };
            var outputSettings = new OutputSettings
            {
                DPI = config.ImageOutput.OutDpi,
                Width = config.Visualization.WidthPx,
                Height = config.Visualization.HeightPx,
            };
            var reportRequest = new ReportRequest(requestId, reportTemplate, otherSettings, outputSettings);

            // The request is enqueued with its call context before Process runs. The id returned
            // is the one passed in, carried through the ReportRequest.
            _queue.Enqueue(reportRequest, callContext);
            _treeTransformationService.Process(reportRequest);
            return reportRequest.RequestId;
        }


        /// <summary>
        /// Builds a PNG or JPEG job from chart snapshot data, capturing at CaptureSize and emitting
        /// at ExportSize. Sizes below 8 px and DPI below 72 are raised in place on the caller's
        /// config.
        /// </summary>
        public Guid ExportChartToImage(ExportImageRequest config, Guid requestId, ICallContext callContext)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (ProxyUri == null) throw new Exception("Proxy url is undefined. Use --proxy-url args or pass it as Origin header in the proxy call");

            if (config.CaptureSize.Width < 8) { config.CaptureSize.Width = 8; }
            if (config.CaptureSize.Height < 8) { config.CaptureSize.Height = 8; }
            // With no export size, ExportSize becomes the same object as CaptureSize. The DPI
            // clamp on the next lines then applies to that one shared object, and capture and
            // output settings come out equal.
            if (config.ExportSize == null) { config.ExportSize = config.CaptureSize; }
            else
            {
                if (config.ExportSize.Width < 8) { config.ExportSize.Width = 8; }
                if (config.ExportSize.Height < 8) { config.ExportSize.Height = 8; }
            }
            if (config.CaptureSize.Dpi < 72) { config.CaptureSize.Dpi = 72; }
            if (config.ExportSize.Dpi < 72) { config.ExportSize.Dpi = 72; }

            ImageType imageType;
            switch (config.ImageType)
            {
                case Service.Model.ImageType.Png:
                    imageType = ImageType.Png;
                    break;

                case Service.Model.ImageType.Jpeg:
                    imageType = ImageType.Jpeg;
                    break;

                default:
                    throw new NotSupportedException("Not supported image type");
            }

            var treeWithImageNodes = new Tree
            {
                Root = new ImageDocumentNode
                {
                    ImageSettings = new ImageSettings
                    {
                        Width = config.ExportSize.Width,
                        Height = config.ExportSize.Height,
                        Dpi = config.ExportSize.Dpi,
                        Type = imageType,
                        CompressionLevel = 100
                    }
                }
            };
            // LanguageCode is taken from the locale's collation when locale info is present, and
            // is null otherwise.
            var chartAsImageNode = new OfflineChartAsImageTemplateNode()
            {
                SnapshotData = config.ObjTree.SnapshotData,
                CaptureImageSettings = new ImageSettings
                {
                    Width = config.CaptureSize.Width,
                    Height = config.CaptureSize.Height,
                    Dpi = config.CaptureSize.Dpi,
                    Type = imageType,
                    CompressionLevel = 100
                },
                OutputImageSettings = new ImageSettings
                {
                    Width = config.ExportSize.Width,
                    Height = config.ExportSize.Height,
                    Dpi = config.ExportSize.Dpi,
                    Type = imageType,
                    CompressionLevel = 100
                },
                LanguageCode = config.LocaleInfo != null ? config.LocaleInfo.qCollation : null,
                ThemeName = config.ThemeName,
                CallContext = callContext
            };
            treeWithImageNodes.Root.AddChild(chartAsImageNode);
            var reportTemplate = new Template(treeWithImageNodes);
            var otherSettings = new Dictionary<string, string> { { "proxyUrl", ProxyUri.AbsoluteUri } };
            var outputSettings = new OutputSettings
            {
                DPI = config.ExportSize.Dpi,
                Width = config.ExportSize.Width,
                Height = config.ExportSize.Height,
            };
            var reportRequest = new ReportRequest(requestId, reportTemplate, otherSettings, outputSettings);

            _queue.Enqueue(reportRequest, callContext);
            _treeTransformationService.Process(reportRequest);
            return reportRequest.RequestId;
        }


        /// <summary>
        /// Same path as the story export but with isStory false, which caps the CurrentSize scale
        /// by the DPI ratio.
        /// </summary>
        public Guid ExportChartToPdf(ExportPdfRequest config, Guid requestId, ICallContext callContext)
        {
            return ExportToPdf(config, requestId, callContext, false);
        }

        public Guid ExportStoryToPdf(ExportPdfRequest config, Guid requestId, ICallContext callContext)
        {
            return ExportToPdf(config, requestId, callContext, true);
        }

        /// <summary>
        /// Builds a PDF job. Defaults and clamps are applied to the config in place. The printable
        /// area is worked out in pixels at the target DPI, a scale ratio and font scale are chosen
        /// by FitCriteria, and a node factory is configured with them. Then one slide is built for
        /// a sheet or a single object, or one slide per story page. Page size and margins are in
        /// millimetres, while the source size is in pixels at SourceSize.Dpi. The source size and
        /// DPI are used as given, with no clamping.
        /// </summary>
        public Guid ExportToPdf(ExportPdfRequest config, Guid requestId, ICallContext callContext, bool isStory)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            if (ProxyUri == null)
                throw new Exception("Proxy url is undefined. Use --proxy-url args or pass it as Origin header in the proxy call");

            // A missing margin becomes 20 mm on every side.
            if (config.Margin == null)
                config.Margin = new MarginSettings { Top = 20, Bottom = 20, Left = 20, Right = 20 };

            config.Dpi = Math.Max(config.Dpi, 72);
            // Page width and height are in millimetres and are raised to at least 74. DPI is
            // raised to at least 72.
            config.Width = Math.Max(74, config.Width);
            config.Height = Math.Max(74, config.Height);   

            var srcDpi = config.SourceSize.Dpi;
            //Source width and height are pixels
            var srcWidth = config.SourceSize.Width;
            var srcHeight = config.SourceSize.Height;

            // source width and height inch
            float srcWidthInInches = (float)srcWidth / config.SourceSize.Dpi;
            // Physical source size, for example 1000 x 500 px at 96 DPI is about 10.42 x 5.21 in.
            float srcHeightInInches = (float)config.SourceSize.Height / config.SourceSize.Dpi;

            var targetDpi = config.Dpi;
            //target with and height are in mm, then are converted in inches
            var targetWidth = config.Width;
            var targetHeight = config.Height;

            //Then are converted in inches
            var targetWidthInches = (config.Width - config.Margin.Left - config.Margin.Right) / InchInMillimeter;
            var targetWidthInPixel = targetWidthInches * targetDpi;
            var targetHeightInches = (config.Height - config.Margin.Top - config.Margin.Bottom) / InchInMillimeter;
            var targetHeightInPixel = targetHeightInches * targetDpi;

            //Calculate the aspect ratio for source report and target page
            var sourceAspectRatio = (float)srcWidth / srcHeight;
            var targetAspectRatio = targetWidthInPixel / targetHeightInPixel;

            float targetWidthRatio, targetHeightRatio, targetRatio;
            float fontScale = 1f;
            // Scale that keeps the source's physical size on the page, for example 72 / 96 = 0.75.
            var dpiRatio = (float)targetDpi / srcDpi;
            switch (config.FitCriteria)
            {
                //fit all the available report space, taking the min from each available ratio.
                case FitCriteria.BestFitNoPreserveAspectRatio:
                    // Width and height ratios stay separate, so the content is stretched to fill
                    // the printable area exactly. The smallest of the two ratios and the DPI ratio
                    // only feeds the factory's scaled DPI.
                    targetWidthRatio = targetWidthInPixel / srcWidth;
                    targetHeightRatio = targetHeightInPixel / srcHeight;
                    targetRatio = new[] { targetWidthRatio, targetHeightRatio, dpiRatio }.Min();
                    // Font scale is the printable length divided by the source length in inches
                    // along the limiting side. In the example that is 6.693 / 10.42, about 0.64.
                    fontScale = sourceAspectRatio <= targetAspectRatio ? targetHeightInches / srcHeightInInches : targetWidthInches / srcWidthInInches;
                    break;

                //fit the available report space, respecting aspects ratio
                case FitCriteria.BestFitPreserveAspectRatio:
                    // A single ratio along the limiting side keeps the aspect ratio. In the
                    // example this is 481.9 / 1000, about 0.482.
                    targetRatio = sourceAspectRatio <= targetAspectRatio ? targetHeightInPixel / srcHeight : targetWidthInPixel / srcWidth;
                    fontScale = sourceAspectRatio <= targetAspectRatio ? targetHeightInches / srcHeightInInches : targetWidthInches / srcWidthInInches;
                    targetWidthRatio = targetHeightRatio = targetRatio;
                    break;

                //current size of the report and on pdf it is taking the dpi for the pdf into account
                case FitCriteria.CurrentSize:
                default:
                    // Fits the content like the aspect-preserving mode. For charts and sheets the
                    // ratio is then capped at the DPI ratio, so content shrinks to fit but never
                    // grows past its source physical size: min(0.75, 0.482) = 0.482. Stories use
                    // the fitting ratio uncapped.
                    var currentSizeRatio = sourceAspectRatio <= targetAspectRatio ? targetHeightInPixel / srcHeight : targetWidthInPixel / srcWidth;
                    targetRatio = isStory
                        ? currentSizeRatio
                        : new[] { dpiRatio, currentSizeRatio }.Min();
                    fontScale = sourceAspectRatio <= targetAspectRatio ? targetHeightInches / srcHeightInInches : targetWidthInches / srcWidthInInches;
                    targetWidthRatio = targetHeightRatio = targetRatio;
                    break;
            }

            // Size in target pixels that the scaled content occupies, for example 1000 x 0.482 ≈
            // 482 by 500 x 0.482 ≈ 241.
            var adaptedWidth = srcWidth * targetWidthRatio;
            var adaptedHeight = srcHeight * targetHeightRatio;

            var pdfDocNode = new PdfDocumentNode
            {
                PdfSettings = new PdfSettings
                {
                    Width = targetWidth,
                    Height = targetHeight,
                    Dpi = targetDpi,
                    UnitOfMeasure = UnitOfMeasure.Millimeter,
                    MarginLeft = config.Margin.Left,
                    MarginRight = config.Margin.Right,
                    MarginBottom = config.Margin.Bottom,
                    MarginTop = config.Margin.Top
                }
            };
            var treeWithPdfNodes = new Tree(pdfDocNode);
            // The second DPI argument is the source DPI scaled by the chosen ratio and truncated,
            // for example (int)(96 x 0.4819) = 46.
            var nodeFactory = new PdfTreeNodeFactory(callContext,
                srcDpi,
                (int)(srcDpi * targetRatio),
                targetWidthInPixel,
                targetHeightInPixel,
                adaptedWidth,
                adaptedHeight,
                fontScale,
                config.LocaleInfo,
                config.ThemeName,
                isStory);

            // Type matching ignores case. Anything other than sheet or story is treated as one
            // object on one page.
            switch (config.ObjTree.Type.ToLowerInvariant())
            {
                // The root node is a sheet, which contains one or more objects
                // Create a single page, all sheet objects is placed on top of each-other on this page       
                case "sheet":
                    // Children that are null or lack snapshot data are dropped before sizing and
                    // node creation.
                    var objs = config.ObjTree.Children.Where(o => o != null && o.SnapshotData != null);
                    var objsAsArray = objs as ObjectTree[] ?? objs.ToArray();
                    // For both best-fit modes, the object areas are rewritten so that together
                    // they span the unit square before the factory reads them.
                    if (config.FitCriteria == FitCriteria.BestFitNoPreserveAspectRatio ||
                        config.FitCriteria == FitCriteria.BestFitPreserveAspectRatio)
                    {
                        ResizeToFitUnitaryRect(objsAsArray, ref srcWidth, ref srcHeight);
                    }
                    var node = new SlideNode();
                    foreach (var obj in objsAsArray)
                        node.AddChildren(nodeFactory.CreateNodes(obj));
                    treeWithPdfNodes.Root.AddChild(node);
                    break;

                //This is a report, which consists of multiple sheets. Add a new page on top of the last page, for each sheet   
                case "story":
                    // Each story child yields one slide, even when it has no slide items. Only
                    // children whose type is exactly "slideitem" (case-sensitive here) become
                    // content.
                    foreach (var c in config.ObjTree.Children)
                    {
                        var items = c.Children.Where(i => i != null && i.Type == "slideitem").ToArray();
                        var slideNode = new SlideNode();
                        foreach (var obj in items)
                            nodeFactory.CreateNodes(obj).ForEach(n => slideNode.AddChild(n));
                        treeWithPdfNodes.Root.AddChild(slideNode);
                    }
                    break;

                //This is a single object, such as a chart. Add a new page for this object.
                default:
                    var singleNode = new SlideNode();
                    singleNode.AddChildren(nodeFactory.CreateNodes(config.ObjTree));
                    treeWithPdfNodes.Root.AddChild(singleNode);
                    break;
            }

            var template = new Template(treeWithPdfNodes);
            var otherSettings = new Dictionary<string, string> { { "proxyUrl", ProxyUri.AbsoluteUri } };
            // Only DPI is set on the output settings. The page size travels in the PDF settings on
            // the root node.
            var outputSettings = new OutputSettings { DPI = config.Dpi };
            var reportRequest = new ReportRequest(requestId, template, otherSettings, outputSettings);
            _queue.Enqueue(reportRequest, callContext);
            _treeTransformationService.Process(reportRequest);
            return reportRequest.RequestId;
        }

        /// <summary>
        /// Builds a PowerPoint job with one slide per story page. The page size is converted from
        /// source pixels to points as pixels x 72 / source DPI, so 1280 x 720 px at 96 DPI gives
        /// 960 x 540 pt. There are no defaults, clamps or fit modes here. The factory receives the
        /// original pixel size with both DPIs and always runs in story mode.
        /// </summary>
        public Guid ExportStoryToPpt(ExportStoryToPptRequest config, Guid requestId, ICallContext callContext)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            if (ProxyUri == null)
                throw new Exception("Proxy url is undefined. Use --proxy-url args or pass it as Origin header in the proxy call");

            var pptWidth = config.Width;
            var pptHeight = config.Height;

            var srcDpi = config.SourceSize.Dpi;
            var targetDpi = config.Dpi;

            var dpiDiff = 72f / srcDpi;

            var targetWidth = (int)Math.Round(pptWidth * dpiDiff);
            var targetHeight = (int)Math.Round(pptHeight * dpiDiff);

            var pptDocNode = new PowerpointDocumentNode
            {
                PowerpointSettings = new PowerpointSettings
                {
                    WidthInPoints = targetWidth,
                    HeightInPoints = targetHeight
                }
            };
            var treeWithPptNodes = new Tree(pptDocNode);
            var nodeFactory = new PptTreeNodeFactory(callContext, srcDpi, targetDpi, pptWidth, pptHeight, config.LocaleInfo, config.ThemeName, true);

            // Same page walk as the PDF story case: one slide per child, filled only with
            // "slideitem" children.
            foreach (var c in config.ObjTree.Children)
            {
                var items = c.Children.Where(i => i != null && i.Type == "slideitem").ToArray();
                var slideNode = new SlideNode();
                foreach (var obj in items)
                    nodeFactory.CreateNodes(obj).ForEach(n => slideNode.AddChild(n));
                treeWithPptNodes.Root.AddChild(slideNode);
            }

            var template = new Template(treeWithPptNodes);
            var otherSettings = new Dictionary<string, string> { { "proxyUrl", ProxyUri.AbsoluteUri } };
            var outputSettings = new OutputSettings { DPI = config.Dpi };
            var reportRequest = new ReportRequest(requestId, template, otherSettings, outputSettings);
            _queue.Enqueue(reportRequest, callContext);
            _treeTransformationService.Process(reportRequest);
            return reportRequest.RequestId;
        }

        /// <summary>
        /// Normalizes object areas in place to the unit square. It takes the bounding box of all
        /// areas, shifts it to the origin and scales each axis so the box spans 0 to 1. The width
        /// and height are then multiplied by the box span. Example: areas from left 0.1 to 0.9 give
        /// span 0.8 and factor 1.25. An area at left 0.1 with width 0.4 becomes left 0 and width
        /// 0.5, and a width of 1000 becomes 800. A zero span makes the float factor infinite. An
        /// empty or null sequence leaves everything unchanged.
        /// </summary>
        private void ResizeToFitUnitaryRect(IEnumerable<ObjectTree> objs, ref int width, ref int height)
        {
            if (objs == null || objs.Count() == 0)
                return;

            var minLeftPosition = objs.Min(o => o.Area.Left);
            var minTopPosition = objs.Min(o => o.Area.Top);

            var maxHorizontalPosition = objs.Max(o => o.Area.Left + o.Area.Width);
            var maxVerticalPosition = objs.Max(o => o.Area.Top + o.Area.Height);

            var objsPositionXTransform = -minLeftPosition;
            var objsWidthTransform = 1f / (maxHorizontalPosition - minLeftPosition);

            var objsPositionYTransform = -minTopPosition;
            var objsHeightTransform = 1f / (maxVerticalPosition - minTopPosition);
            
            foreach (var o in objs)
            {
                o.Area.Left = (o.Area.Left + objsPositionXTransform) * objsWidthTransform;
                o.Area.Width = o.Area.Width * objsWidthTransform;

                o.Area.Top = (o.Area.Top + objsPositionYTransform) * objsHeightTransform;
                o.Area.Height = o.Area.Height * objsHeightTransform;
            }

            // Dividing by the factor multiplies by the bounding span, shrinking the reference size
            // to the region the objects actually covered.
            width = (int)Math.Round(width / objsWidthTransform);
            height = (int)Math.Round(height / objsHeightTransform);
        }
    }
}
