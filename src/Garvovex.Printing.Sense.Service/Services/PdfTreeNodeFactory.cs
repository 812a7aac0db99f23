/*
 * Turns one layout item from a PDF export request into render nodes placed on the output page.
 * CreateNodes chooses a node type from the item's visualization name and copies the shared call
 * context, theme, language code and image settings that the constructor fixed for the whole export
 * onto it. Each capture size is the output page size times the item's area size. Each placement
 * rescales the area from viewport pixels to output pixels. A "sheet" item produces one chart node
 * per child, and any other unhandled name produces no nodes.
 */
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Printing.Sense.Core.Trees.Content.Powerpoint;
using Garvovex.Printing.Sense.Service.Model;
using Garvovex.Printing.Sense.Trees;
using Garvovex.Printing.Sense.Trees.Powerpoint;
using Garvovex.Sense.Common.Communication.REST.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using ImageType = Garvovex.Printing.Sense.Core.ImageType;

namespace Garvovex.Printing.Sense.Service.Services
{
    public class PdfTreeNodeFactory: ITreeNodeFactory
    {
        private readonly int _outputDpi;
        private readonly float _outputHeightPx;
        private readonly float _fontScale;
        private readonly float _outputWidthPx;
        private readonly ICallContext _callContext;
        private readonly int _sourceDpi;
        /// <summary>
        /// The viewport size is the divisor for every placement, so positions scale by
        /// output/viewport. Because the arithmetic is floating point, a zero here gives infinite or
        /// NaN positions rather than an exception.
        /// </summary>
        private readonly float _viewportHeightPx;
        private readonly float _viewportWidthPx;
        private readonly QLocaleInfo _qLocaleInfo;
        private readonly string _themeName;
        private readonly bool _transparentBackground;

        private readonly string _languageCode;

        public PdfTreeNodeFactory(
            ICallContext callContext,
            int sourceDpi,
            int outputDpi,
            float viewportWidthPx,
            float viewportHeightPx,
            float outputWidthPx,
            float outputHeightPx,
            float fontScale,
            QLocaleInfo qLocaleInfo,
            string themeName,
            bool transparentBackground)
        {
            _callContext = callContext;
            _sourceDpi = sourceDpi;
            _outputDpi = outputDpi;
            _viewportWidthPx = viewportWidthPx;
            _viewportHeightPx = viewportHeightPx;
            _outputWidthPx = outputWidthPx;
            _outputHeightPx = outputHeightPx;
            _fontScale = fontScale;
            _qLocaleInfo = qLocaleInfo;
            _themeName = themeName;
            _transparentBackground = transparentBackground;
            // The collation string from the locale is passed as the language code to chart and
            // text nodes; it is null when no locale info is supplied.
            _languageCode = _qLocaleInfo?.qCollation;
        }

        /// <summary>
        /// Returns a new array on each call, with zero nodes for an unrecognised visualization or a
        /// guarded case whose key is missing, one node for chart, snapshot, image, shape and text,
        /// and one node per non-null child for a sheet.
        /// </summary>
        public TreeNode[] CreateNodes(ObjectTree objTree)
        {
            // An item with no visualization name is rendered as an offline chart, so callers may
            // leave the name empty for plain chart objects.
            string visualization = string.IsNullOrEmpty(objTree.Visualization)
                ? "chart"
                : objTree.Visualization;

            var area = objTree.Area;
            TreeNode node = null;
            var properties = objTree.Properties;

            var children = new List<TreeNode>();

            // Matching ignores case, so "Chart" and "CHART" both take the chart branch.
            switch (visualization.ToLowerInvariant())
            {
                case "chart":
                      // The capture size and the placement use different formulas. With output
                      // 1000x800, viewport 500x400 and area Left 100, Width 0.5, the capture width
                      // is round(1000*0.5)=500 px and Left becomes 100*1000/500=200. SkipResize
                      // keeps the captured PNG at that size.
                      node = new OfflineChartAsImageTemplateNode
                      {
                        CallContext = _callContext,
                        SnapshotData = objTree.SnapshotData,
                        CaptureImageSettings = new ImageSettings
                        {
                          Width = (int) Math.Round(_outputWidthPx * area.Width),
                          Height = (int) Math.Round(_outputHeightPx * area.Height),
                          Dpi = _outputDpi,
                          Type = ImageType.Png,
                          CompressionLevel = 100,
                          TransparentBackGround = _transparentBackground
                        },
                        SkipResize = true,
                        Top = area.Top * _outputHeightPx / _viewportHeightPx,
                        Left = area.Left * _outputWidthPx / _viewportWidthPx,
                        Width = area.Width * _outputWidthPx / _viewportWidthPx,
                        Height = area.Height * _outputHeightPx / _viewportHeightPx,
                        ZIndex = area.ZIndex,
                        LanguageCode = _languageCode,
                        ThemeName = _themeName
                      };
                      children.Add(node);
                      break;

                case "snapshot":
                      // Unlike the chart branch, this leaves the image type and compression level
                      // at whatever ImageSettings defaults to, and builds a ChartNode from the
                      // same snapshot data.
                      node = new ChartNode
                      {
                        CallContext = _callContext,
                        SnapshotData = objTree.SnapshotData,
                        CaptureImageSettings = new ImageSettings
                        {
                          Width = (int) Math.Round(_outputWidthPx * area.Width),
                          Height = (int) Math.Round(_outputHeightPx * area.Height),
                          Dpi = _outputDpi,
                          TransparentBackGround = _transparentBackground
                        },
                        SkipResize = true,
                        Top = area.Top * _outputHeightPx / _viewportHeightPx,
                        Left = area.Left * _outputWidthPx / _viewportWidthPx,
                        Width = area.Width * _outputWidthPx / _viewportWidthPx,
                        Height = area.Height * _outputHeightPx / _viewportHeightPx,
                        ZIndex = area.ZIndex,
                        LanguageCode = _languageCode,
                        ThemeName = _themeName
                      };
                      children.Add(node);

                      break;

                case "image":
                  // Only the qUrl key is checked. The origin and resourceUrl entries are then read
                  // directly, so the properties are expected to carry all three keys together.
                  if (properties != null && properties.ContainsKey("qUrl"))
                  {
                    var qUrl = properties["qUrl"];
                    var origin = properties["origin"];
                    var resourceUrl = properties["resourceUrl"];
                    node = new StaticImageTemplateNode
                    {
                      CallContext = _callContext,
                      Url = resourceUrl,
                      QUrl = qUrl,
                      Origin = origin,
                      OutputImageSettings = new ImageSettings
                      {
                        Width = (int) Math.Round(_outputWidthPx * area.Width),
                        Height = (int) Math.Round(_outputHeightPx * area.Height),
                        Dpi = _outputDpi,
                        Type = ImageType.Png,
                        CompressionLevel = 100,
                        TransparentBackGround = _transparentBackground
                      },
                      Top = area.Top * _outputHeightPx / _viewportHeightPx,
                      Left = area.Left * _outputWidthPx / _viewportWidthPx,
                      Width = area.Width * _outputWidthPx / _viewportWidthPx,
                      Height = area.Height * _outputHeightPx / _viewportHeightPx,
                      ZIndex = area.ZIndex,
                      GarvovexVizualizationType = GarvovexVizualizationType.Image,
                      ThemeName = _themeName
                    };
                    children.Add(node);
                  }
                  break;
                case "shape":
                  // The dataPath key decides whether a shape is drawn at all; shapes without it
                  // add nothing to the page.
                  if (properties != null && properties.ContainsKey("dataPath"))
                  {
                    var svgUrl = properties["resourceUrl"];
                    var svgDataPath = properties["dataPath"];

                    var shapeNode = new StaticImageTemplateNode
                    {
                        CallContext = _callContext,
                        Url = svgUrl,
                        DataPath = svgDataPath,
                        OutputImageSettings = new ImageSettings
                        {
                            Width = (int)Math.Round(_outputWidthPx * area.Width),
                            Height = (int)Math.Round(_outputHeightPx * area.Height),
                            Dpi = _outputDpi,
                            Type = ImageType.Png,
                            CompressionLevel = 100,
                            TransparentBackGround = _transparentBackground,
                        },
                        Top = area.Top * _outputHeightPx / _viewportHeightPx,
                        Left = area.Left * _outputWidthPx / _viewportWidthPx,
                        Width = area.Width * _outputWidthPx / _viewportWidthPx,
                        Height = area.Height * _outputHeightPx / _viewportHeightPx,
                        ZIndex = area.ZIndex,
                        GarvovexVizualizationType = GarvovexVizualizationType.Shape,
                        ThemeName = _themeName
                    };

                    // Every item property, including resourceUrl and dataPath, is copied into the
                    // output image settings so the shape renderer can see any extra styling keys.
                    foreach (var prop in properties)
                    {
                        shapeNode.OutputImageSettings.Properties.Add(prop.Key, prop.Value);
                    }

                    children.Add(shapeNode);
                  }
                  break;

                case "text":

                  // The html entry takes precedence over plain text. A missing or null property
                  // map still produces a text node, with empty text.
                  string text = string.Empty;
                  if (properties != null)
                  {
                      if (properties.ContainsKey("html"))
                      {
                          text = properties["html"];
                      }
                      else if (properties.ContainsKey("text"))
                      {
                          text = properties["text"];
                      }
                  }
                
                  // The text node also receives the source DPI and font scale, so its text can be
                  // resized between source and output resolution; only chart and text nodes carry
                  // the language code.
                  var textNode = new TextNode
                    {
                      Text = text,
                      Top = area.Top * _outputHeightPx / _viewportHeightPx,
                      Left = area.Left * _outputWidthPx / _viewportWidthPx,
                      Width = area.Width * _outputWidthPx / _viewportWidthPx,
                      Height = area.Height * _outputHeightPx / _viewportHeightPx,
                      ZIndex = area.ZIndex,
                      Dpi = _outputDpi,
                      SourceDpi = _sourceDpi,
                      LanguageCode = _languageCode,
                      ThemeName = _themeName,
                      FontScale = _fontScale
                    };

                    children.Add(textNode);

                  break;
                case "sheet":
                  // The sheet's own area is the frame that each child's area is mapped into.
                  var sheetLeft = objTree.Area.Left;
                  var sheetWidth = objTree.Area.Width;

                  var sheetTop = objTree.Area.Top;
                  var sheetHeight = objTree.Area.Height;

                  var sheetZIndex = objTree.Area.ZIndex;

                  // Null children are skipped. Every surviving child is rendered as an offline
                  // chart, whatever its own visualization says.
                  foreach (var innerObj in objTree.Children.Where(c => c != null))
                  {
                    // A child's area is relative to the sheet. With sheet Left 10, Width 200 and
                    // child Left 0.25, Width 0.5, the child gets Left 10+0.25*200=60 and Width
                    // 100. Its z-index is offset by the sheet's, so child layers stay grouped
                    // above the sheet's base.
                    var innerArea = new Area
                    {
                      Top = sheetTop + innerObj.Area.Top*sheetHeight,
                      Left = sheetLeft + innerObj.Area.Left*sheetWidth,
                      Height = innerObj.Area.Height*sheetHeight,
                      Width = innerObj.Area.Width*sheetWidth,
                      ZIndex = innerObj.Area.ZIndex + sheetZIndex
                    };

                    // The child is then sized and placed with the same formulas as a standalone
                    // chart, using the mapped area.
                    var chartNode = new OfflineChartAsImageTemplateNode
                    {
                      CallContext = _callContext,
                      SnapshotData = innerObj.SnapshotData,
                      CaptureImageSettings = new ImageSettings
                      {
                        Width = (int) Math.Round(_outputWidthPx * innerArea.Width),
                        Height = (int) Math.Round(_outputHeightPx * innerArea.Height),
                        Dpi = _outputDpi,
                        Type = ImageType.Png,
                        CompressionLevel = 100,
                        TransparentBackGround = _transparentBackground
                      },
                      SkipResize = true,
                      Top = innerArea.Top*_outputHeightPx/_viewportHeightPx,
                      Left = innerArea.Left*_outputWidthPx/_viewportWidthPx,
                      Width = innerArea.Width*_outputWidthPx/_viewportWidthPx,
                      Height = innerArea.Height*_outputHeightPx/_viewportHeightPx,
                      ZIndex = innerArea.ZIndex,
                      LanguageCode = _languageCode,
                      ThemeName = _themeName
                    };
                    children.Add(chartNode);
                  }

                  break;
            }

            // Items are rendered independently: a single item never yields nodes from more than
            // one branch.
            return children.ToArray();
        }
    }
}
