// Stand-in for the maker's Garvovex.Printing.Sense.Core producer: composition by document type, and the image composer.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autofac.Features.Indexed;
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Printing.Sense.Core.Trees.Content;

namespace Garvovex.Printing.Sense.Core.Producer
{
    public interface IComposer
    {
        CompositionMeta Compose(TreeNode document, Stream output);
    }

    public class CompositionMeta
    {
        public string FileExtension { get; set; }
        public string MediaType { get; set; }
    }

    public abstract class BaseCompositionService : ICompositionService
    {
        private readonly IIndex<Type, IComposer> _composers;

        protected BaseCompositionService(IIndex<Type, IComposer> composers)
        {
            _composers = composers;
        }

        public void Compose(ReportRequest reportRequest)
        {
            var document = reportRequest.Template.Tree.Root;
            using (var stream = CreateOutputStream(reportRequest))
            {
                CompositionMeta meta;
                try
                {
                    meta = _composers[document.GetType()].Compose(document, stream);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Composition of request {0} failed: {1}", reportRequest.RequestId, ex);
                    stream.SetLength(0);
                    meta = new CompositionMeta();
                }
                AfterCompose(stream, reportRequest, meta);
            }
        }

        protected abstract Stream CreateOutputStream(ReportRequest reportRequest);

        protected abstract void AfterCompose(Stream stream, ReportRequest reportRequest, CompositionMeta compositionMeta);
    }

    public class ImageComposer : IComposer
    {
        public CompositionMeta Compose(TreeNode document, Stream output)
        {
            var settings = ((ImageDocumentNode)document).ImageSettings;
            using (var bitmap = new Bitmap(settings.Width, settings.Height))
            {
                bitmap.SetResolution(settings.Dpi, settings.Dpi);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(settings.TransparentBackGround ? Color.Transparent : Color.White);
                    foreach (var picture in document.Children.OfType<ImageNode>())
                    {
                        using (var image = Image.FromStream(new MemoryStream(picture.Png)))
                        {
                            graphics.DrawImage(image, 0, 0, settings.Width, settings.Height);
                        }
                    }
                }
                if (settings.Type == ImageType.Jpeg)
                {
                    var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)settings.CompressionLevel);
                    bitmap.Save(output, encoder, parameters);
                    return new CompositionMeta { FileExtension = "jpg", MediaType = "image/jpeg" };
                }
                bitmap.Save(output, ImageFormat.Png);
                return new CompositionMeta { FileExtension = "png", MediaType = "image/png" };
            }
        }
    }
}
