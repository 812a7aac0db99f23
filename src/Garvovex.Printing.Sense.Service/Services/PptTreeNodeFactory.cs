/*
 * Turns one slide item from a PowerPoint export request into slide nodes. Unlike the PDF factory,
 * it passes areas through to the nodes unchanged for placement and only uses them, multiplied by
 * the slide pixel size, to size the rendered images. Chart captures (snapshot and sheet children)
 * are enlarged further by the ratio of output DPI to source DPI. Images and shapes are not. Shapes
 * are rendered as EMF instead of PNG.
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
  public class PptTreeNodeFactory : ITreeNodeFactory
  {
    private readonly ICallContext _callContext;
    private readonly int _sourceDpi;
    private readonly int _outputDpi;
    private readonly float _slideWidthPx;
    private readonly float _slideHeightPx;
    private readonly QLocaleInfo _qLocaleInfo;
    private readonly string _themeName;
    private readonly bool _transparentBackground;
    private readonly string _languageCode;

    private readonly string _userId;
    private readonly string _userDirectory;

    public PptTreeNodeFactory(
      ICallContext callContext,
      int sourceDpi,
      int outputDpi,
      float slideWidthPx, float slideHeightPx,
      QLocaleInfo qLocaleInfo,
      string themeName,
      bool transparentBackground)
    {
      _callContext = callContext;
      _sourceDpi = sourceDpi;
      _outputDpi = outputDpi;
      _slideWidthPx = slideWidthPx;
      _slideHeightPx = slideHeightPx;
      _qLocaleInfo = qLocaleInfo;
      _themeName = themeName;
      _transparentBackground = transparentBackground;
      _languageCode = _qLocaleInfo?.qCollation;
    }

    public TreeNode[] CreateNodes(ObjectTree objSlideItem)
    {
      // The float cast forces floating-point division. With source 96 and output 192 the ratio is
      // 2, while 96 and 96 gives 1; a zero source DPI yields infinity rather than throwing.
      float dpiRatio = ((float) _outputDpi) / _sourceDpi;
      var children = new List<TreeNode>();
      var properties = objSlideItem.Properties;

      // Matching ignores case, but there is no "chart" case and no default name here. A "chart"
      // item therefore produces an empty array.
      switch (objSlideItem.Visualization.ToLowerInvariant())
      {
        case "snapshot":
              // With slide width 960, area Width 0.5 and ratio 2, the capture is
              // round(960*0.5*2)=960 px wide. The node's placement stays at the raw area values.
              var snapshotNode = new ChartNode
              {
                CallContext = _callContext,
                SnapshotData = objSlideItem.SnapshotData,
                CaptureImageSettings = new ImageSettings
                {
                  Width = (int)Math.Round(_slideWidthPx * objSlideItem.Area.Width * dpiRatio),
                  Height = (int)Math.Round(_slideHeightPx * objSlideItem.Area.Height * dpiRatio),
                  Dpi = _outputDpi,
                  Type = ImageType.Png,
                  CompressionLevel = 100,
                  TransparentBackGround = _transparentBackground
                },
                Top = objSlideItem.Area.Top,
                Left = objSlideItem.Area.Left,
                Width = objSlideItem.Area.Width,
                Height = objSlideItem.Area.Height,
                ZIndex = objSlideItem.Area.ZIndex,
                LanguageCode = _languageCode,
                ThemeName = _themeName
              };
              children.Add(snapshotNode);
              break;

        case "image":
              // As in the PDF path, only qUrl is checked before origin and resourceUrl are read.
              // The image size here ignores the DPI ratio.
              if (properties != null && properties.ContainsKey("qUrl"))
              {
                var qUrl = properties["qUrl"];
                var origin = properties["origin"];
                var resourceUrl = properties["resourceUrl"];
                var node = new StaticImageTemplateNode
                {
                  CallContext = _callContext,
                  Url = resourceUrl,
                  QUrl = qUrl,
                  Origin = origin,
                  OutputImageSettings = new ImageSettings
                  {
                    Width = (int)Math.Round(_slideWidthPx * objSlideItem.Area.Width),
                    Height = (int)Math.Round(_slideHeightPx * objSlideItem.Area.Height),
                    Dpi = _outputDpi,
                    Type = ImageType.Png,
                    CompressionLevel = 100,
                    TransparentBackGround = _transparentBackground
                  },
                  Top = objSlideItem.Area.Top,
                  Left = objSlideItem.Area.Left,
                  Width = objSlideItem.Area.Width,
                  Height = objSlideItem.Area.Height,
                  ZIndex = objSlideItem.Area.ZIndex,
                  GarvovexVizualizationType = GarvovexVizualizationType.Image,
                  ThemeName = _themeName
                };
                children.Add(node);
              }
          break;

        case "shape":
              if (properties != null && properties.ContainsKey("dataPath"))
              {
                var svgUrl = properties["resourceUrl"];
                var svgDataPath = properties["dataPath"];

                // The shape is requested as EMF with no compression level, and sized from the
                // slide pixels without the DPI ratio.
                var node = new StaticImageTemplateNode
                {
                    CallContext = _callContext,
                    Url = svgUrl,
                    DataPath = svgDataPath,
                    OutputImageSettings = new ImageSettings
                    {
                        Width = (int)Math.Round(_slideWidthPx * objSlideItem.Area.Width),
                        Height = (int)Math.Round(_slideHeightPx * objSlideItem.Area.Height),
                        Dpi = _outputDpi,
                        Type = ImageType.Emf,
                        TransparentBackGround = _transparentBackground,
                    },
                    Top = objSlideItem.Area.Top,
                    Left = objSlideItem.Area.Left,
                    Width = objSlideItem.Area.Width,
                    Height = objSlideItem.Area.Height,
                    ZIndex = objSlideItem.Area.ZIndex,
                    GarvovexVizualizationType = GarvovexVizualizationType.Shape,
                    ThemeName = _themeName
                };
                // Every property map entry is forwarded to the shape's image settings, so the
                // renderer receives the full property set.
                foreach (var prop in properties)
                {
                  node.OutputImageSettings.Properties.Add(prop.Key, prop.Value);
                }
                children.Add(node);
              }
              break;
          
        case "text":
            // html wins over text. When neither key is present or the map is null, the text box is
            // created with empty text.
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
          
              // This is the PowerPoint text node type. It receives no language code and no font
              // scale, only the two DPI values and the theme.
              var textBoxNode = new Core.Trees.Content.Powerpoint.TextNode
              {
                Text = text,
                Top = objSlideItem.Area.Top,
                Left = objSlideItem.Area.Left,
                Width = objSlideItem.Area.Width,
                Height = objSlideItem.Area.Height,
                ZIndex = objSlideItem.Area.ZIndex,
                Dpi = _outputDpi,
                SourceDpi = _sourceDpi,
                ThemeName = _themeName
              };
              children.Add(textBoxNode);
              break;

        case "sheet":
              // The sheet's area is the frame for each child's area.
              var sheetLeft = objSlideItem.Area.Left;
              var sheetWidth = objSlideItem.Area.Width;

              var sheetTop = objSlideItem.Area.Top;
              var sheetHeight = objSlideItem.Area.Height;

              var sheetZIndex = objSlideItem.Area.ZIndex;

              // Null children are skipped, and each remaining child becomes an offline chart
              // regardless of its own visualization.
              foreach (var innerObj in objSlideItem.Children.Where(c => c != null))
              {
                // With sheet Top 0.1, Height 0.8 and child Top 0.5, Height 0.25, the child lands
                // at Top 0.1+0.5*0.8=0.5 with Height 0.2. Its z-index is the sum of both
                // z-indices.
                var innerArea = new Area
                {
                  Top = sheetTop + innerObj.Area.Top * sheetHeight,
                  Left = sheetLeft + innerObj.Area.Left * sheetWidth,
                  Height = innerObj.Area.Height * sheetHeight,
                  Width = innerObj.Area.Width * sheetWidth,
                  ZIndex = innerObj.Area.ZIndex + sheetZIndex
                };
                        
                // The capture size is the slide pixels times the mapped area times the DPI ratio,
                // as for a snapshot. Placement uses the mapped area directly.
                var chartNode = new OfflineChartAsImageTemplateNode
                {
                  CallContext = _callContext,
                  SnapshotData = innerObj.SnapshotData,
                  CaptureImageSettings = new ImageSettings
                  {
                    Width = (int)Math.Round(_slideWidthPx * innerArea.Width * dpiRatio),
                    Height = (int)Math.Round(_slideHeightPx * innerArea.Height * dpiRatio),
                    Dpi = _outputDpi,
                    Type = ImageType.Png,
                    CompressionLevel = 100,
                    TransparentBackGround = _transparentBackground
                  },
                  Top = innerArea.Top,
                  Left = innerArea.Left,
                  Width = innerArea.Width,
                  Height = innerArea.Height,
                  ZIndex = innerArea.ZIndex,
                  LanguageCode = _languageCode,
                  ThemeName = _themeName
                };

                children.Add(chartNode);
              }
          break;
      }
      // Unrecognised visualizations and failed property checks leave the list empty.
      return children.ToArray();
    }
  }
}
