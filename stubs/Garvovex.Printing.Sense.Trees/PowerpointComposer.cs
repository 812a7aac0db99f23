// Stand-in for the maker's PowerPoint producer: one slide per slide node, written with the Open XML SDK.
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Garvovex.Printing.Sense.Core.Producer;
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Printing.Sense.Core.Trees.Content;
using Garvovex.Printing.Sense.Core.Trees.Content.Powerpoint;

namespace Garvovex.Printing.Sense.Trees.Powerpoint
{
    public class PowerpointComposer : IComposer
    {
        private const long EmuPerPoint = 12700;
        private const string Namespaces = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" "
            + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" "
            + "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
        private const string EmptyTree = "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";
        private const string EndTree = "</p:spTree></p:cSld>";

        public CompositionMeta Compose(TreeNode document, Stream output)
        {
            var settings = ((PowerpointDocumentNode)document).PowerpointSettings;
            long width = settings.WidthInPoints * EmuPerPoint, height = settings.HeightInPoints * EmuPerPoint;
            using (var package = PresentationDocument.Create(output, PresentationDocumentType.Presentation))
            {
                var presentation = package.AddPresentationPart();
                var master = presentation.AddNewPart<SlideMasterPart>("rId1");
                var layout = master.AddNewPart<SlideLayoutPart>("rId1");
                layout.AddPart(master, "rId1");
                var theme = master.AddNewPart<ThemePart>("rId2");
                presentation.AddPart(theme, "rId2");
                Feed(theme, Theme());
                Feed(layout, $"<p:sldLayout {Namespaces}>{EmptyTree}{EndTree}</p:sldLayout>");
                Feed(master, $"<p:sldMaster {Namespaces}>{EmptyTree}{EndTree}<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" "
                    + "accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" "
                    + "hlink=\"hlink\" folHlink=\"folHlink\"/><p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");

                var slideIds = new StringBuilder();
                var slides = document.Children.OfType<SlideNode>().ToList();
                for (var s = 0; s < slides.Count; s++)
                {
                    var slidePart = presentation.AddNewPart<SlidePart>($"rIdSlide{s + 1}");
                    slidePart.AddPart(layout, "rId1");
                    slideIds.Append($"<p:sldId id=\"{256 + s}\" r:id=\"rIdSlide{s + 1}\"/>");
                    var shapes = new StringBuilder();
                    var id = 2;
                    foreach (var node in slides[s].Children.OfType<PlacedNode>().OrderBy(n => n.ZIndex))
                    {
                        var transform = $"<p:spPr><a:xfrm><a:off x=\"{(long)(node.Left * width)}\" y=\"{(long)(node.Top * height)}\"/>"
                            + $"<a:ext cx=\"{(long)(node.Width * width)}\" cy=\"{(long)(node.Height * height)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>";
                        if (node is ImageNode picture)
                        {
                            var imagePart = slidePart.AddImagePart(ImagePartType.Png, $"rIdImage{id}");
                            imagePart.FeedData(new MemoryStream(picture.Png));
                            shapes.Append($"<p:pic><p:nvPicPr><p:cNvPr id=\"{id}\" name=\"Picture {id}\"/><p:cNvPicPr/><p:nvPr/></p:nvPicPr>"
                                + $"<p:blipFill><a:blip r:embed=\"rIdImage{id}\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>{transform}</p:pic>");
                        }
                        else if (node is TextNode text)
                        {
                            var paragraphs = string.Concat(text.PlainText.Split('\n').Select(line =>
                                $"<a:p><a:r><a:rPr lang=\"{text.LanguageCode ?? "en-US"}\" sz=\"{(int)(text.FontSizeInPoints * 100)}\"/><a:t>{SecurityElement.Escape(line)}</a:t></a:r></a:p>"));
                            shapes.Append($"<p:sp><p:nvSpPr><p:cNvPr id=\"{id}\" name=\"Text {id}\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr>{transform}"
                                + $"<p:txBody><a:bodyPr wrap=\"square\"/><a:lstStyle/>{paragraphs}</p:txBody></p:sp>");
                        }
                        id++;
                    }
                    Feed(slidePart, $"<p:sld {Namespaces}>{EmptyTree}{shapes}{EndTree}<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
                }
                Feed(presentation, $"<p:presentation {Namespaces}><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>"
                    + $"<p:sldIdLst>{slideIds}</p:sldIdLst><p:sldSz cx=\"{width}\" cy=\"{height}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
            }
            return new CompositionMeta
            {
                FileExtension = "pptx",
                MediaType = "application/vnd.openxmlformats-officedocument.presentationml.presentation"
            };
        }

        private static void Feed(OpenXmlPart part, string xml) => part.FeedData(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

        private static string Theme()
        {
            var colors = string.Concat("dk1=000000 lt1=FFFFFF dk2=1F497D lt2=EEECE1 accent1=4F81BD accent2=C0504D accent3=9BBB59 accent4=8064A2 accent5=4BACC6 accent6=F79646 hlink=0000FF folHlink=800080"
                .Split(' ').Select(c => c.Split('=')).Select(c => $"<a:{c[0]}><a:srgbClr val=\"{c[1]}\"/></a:{c[0]}>"));
            const string font = "<a:latin typeface=\"DejaVu Sans\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            const string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
            string Three(string item) => string.Concat(Enumerable.Repeat(item, 3));
            return "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Printing\"><a:themeElements>"
                + $"<a:clrScheme name=\"Printing\">{colors}</a:clrScheme>"
                + $"<a:fontScheme name=\"Printing\"><a:majorFont>{font}</a:majorFont><a:minorFont>{font}</a:minorFont></a:fontScheme>"
                + $"<a:fmtScheme name=\"Printing\"><a:fillStyleLst>{Three(fill)}</a:fillStyleLst><a:lnStyleLst>{Three($"<a:ln w=\"9525\">{fill}</a:ln>")}</a:lnStyleLst>"
                + $"<a:effectStyleLst>{Three("<a:effectStyle><a:effectLst/></a:effectStyle>")}</a:effectStyleLst><a:bgFillStyleLst>{Three(fill)}</a:bgFillStyleLst></a:fmtScheme>"
                + "</a:themeElements></a:theme>";
        }
    }
}
