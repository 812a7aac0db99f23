// Stand-in for the maker's PDF producer: one page per slide node, written with PDFsharp.
using System;
using System.IO;
using System.Linq;
using Garvovex.Printing.Sense.Core.Producer;
using Garvovex.Printing.Sense.Core.Trees.Content.Powerpoint;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Garvovex.Printing.Sense.Core.Trees.Content.Pdf
{
    public class PdfComposer : IComposer
    {
        private const string FontFamily = "Sans";

        static PdfComposer()
        {
            GlobalFontSettings.FontResolver = GlobalFontSettings.FontResolver ?? new InstalledFontResolver();
        }

        public CompositionMeta Compose(TreeNode document, Stream output)
        {
            var settings = ((PdfDocumentNode)document).PdfSettings;
            Func<float, double> points = value => ToPoints(value, settings.UnitOfMeasure);
            using (var pdf = new PdfDocument())
            {
                foreach (var slide in document.Children.OfType<SlideNode>())
                {
                    var page = pdf.AddPage();
                    page.Width = XUnit.FromPoint(points(settings.Width));
                    page.Height = XUnit.FromPoint(points(settings.Height));
                    var area = new XRect(points(settings.MarginLeft), points(settings.MarginTop),
                        points(settings.Width - settings.MarginLeft - settings.MarginRight),
                        points(settings.Height - settings.MarginTop - settings.MarginBottom));
                    using (var graphics = XGraphics.FromPdfPage(page))
                    {
                        foreach (var node in slide.Children.OfType<PlacedNode>().OrderBy(n => n.ZIndex))
                        {
                            var place = new XRect(area.X + node.Left * area.Width, area.Y + node.Top * area.Height,
                                node.Width * area.Width, node.Height * area.Height);
                            if (node is ImageNode picture)
                            {
                                using (var image = XImage.FromStream(new MemoryStream(picture.Png)))
                                {
                                    graphics.DrawImage(image, place);
                                }
                            }
                            else if (node is TextNode text)
                            {
                                new XTextFormatter(graphics).DrawString(text.PlainText, new XFont(FontFamily, text.FontSizeInPoints),
                                    XBrushes.Black, place);
                            }
                        }
                    }
                }
                pdf.Save(output, false);
            }
            return new CompositionMeta { FileExtension = "pdf", MediaType = "application/pdf" };
        }

        private static double ToPoints(float value, UnitOfMeasure unit)
        {
            switch (unit)
            {
                case UnitOfMeasure.Millimeter:
                    return XUnit.FromMillimeter(value).Point;
                case UnitOfMeasure.Inch:
                    return XUnit.FromInch(value).Point;
                default:
                    return value;
            }
        }

        private class InstalledFontResolver : IFontResolver
        {
            private static readonly string FontFile = new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf" }
                .Concat(Directory.Exists("/usr/share/fonts") ? Directory.GetFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories) : new string[0])
                .First(File.Exists);

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new FontResolverInfo(FontFamily);

            public byte[] GetFont(string faceName) => File.ReadAllBytes(FontFile);
        }
    }
}
