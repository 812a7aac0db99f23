// Stand-in for the maker's Garvovex.Printing.Sense.Core content nodes: documents, pictures and text boxes.
using System.Net;
using System.Text.RegularExpressions;

namespace Garvovex.Printing.Sense.Core.Trees.Content
{
    public class ImageDocumentNode : TreeNode
    {
        public ImageSettings ImageSettings { get; set; }
    }

    public class ImageNode : PlacedNode
    {
        public byte[] Png { get; set; }
    }
}

namespace Garvovex.Printing.Sense.Core.Trees.Content.Pdf
{
    public enum UnitOfMeasure
    {
        Millimeter,
        Inch,
        Point
    }

    public class PdfSettings
    {
        public float Width { get; set; }
        public float Height { get; set; }
        public int Dpi { get; set; }
        public UnitOfMeasure UnitOfMeasure { get; set; }
        public float MarginLeft { get; set; }
        public float MarginRight { get; set; }
        public float MarginTop { get; set; }
        public float MarginBottom { get; set; }
    }

    public class PdfDocumentNode : TreeNode
    {
        public PdfSettings PdfSettings { get; set; }
    }
}

namespace Garvovex.Printing.Sense.Core.Trees.Content.Powerpoint
{
    public class PowerpointSettings
    {
        public int WidthInPoints { get; set; }
        public int HeightInPoints { get; set; }
    }

    public class PowerpointDocumentNode : TreeNode
    {
        public PowerpointSettings PowerpointSettings { get; set; }
    }

    public class TextNode : PlacedNode
    {
        private const double SourceFontSizePx = 12;

        public string Text { get; set; }
        public int Dpi { get; set; }
        public int SourceDpi { get; set; }
        public string ThemeName { get; set; }
        public string LanguageCode { get; set; }
        public float FontScale { get; set; }

        public string PlainText
        {
            get
            {
                var text = Regex.Replace(Text ?? "", @"<br\s*/?>|</p>|</div>|</li>", "\n", RegexOptions.IgnoreCase);
                text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
                return Regex.Replace(text, @"[ \t]*\n[ \t\n]*", "\n").Trim();
            }
        }

        public double FontSizeInPoints => SourceFontSizePx * 72 / (SourceDpi > 0 ? SourceDpi : 96) * (FontScale > 0 ? FontScale : 1);
    }
}
