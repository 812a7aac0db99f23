// Stand-in for the maker's renderer, which draws visualisations in a browser: each chart, snapshot, shape or live chart becomes a plain picture of the requested size, and static images are fetched over HTTP.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvovex.Printing.Sense.Core;
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Printing.Sense.Core.Trees.Content;
using Garvovex.Printing.Sense.Trees;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Logging;

namespace Garvovex.Printing.Sense.Mashup
{
    public class LocalNode : ILocalNode
    {
        public LocalNode(string proxyUrl)
        {
            LocalProxy = string.IsNullOrEmpty(proxyUrl) ? null : new Uri(proxyUrl);
        }

        public Uri LocalProxy { get; }
    }

    public class RenderingManager : IDisposable
    {
        private readonly HttpResourceClient _client = new HttpResourceClient();

        public Task<byte[]> Fetch(Uri uri) => _client.GetAsync(uri);

        public byte[] Draw(ImageSettings settings, byte[] source)
        {
            using (var bitmap = new Bitmap(Math.Max(1, settings.Width), Math.Max(1, settings.Height)))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var png = new MemoryStream())
            {
                if (source == null)
                {
                    graphics.Clear(Color.LightSteelBlue);
                    using (var border = new Pen(Color.SteelBlue, Math.Max(1, Math.Min(bitmap.Width, bitmap.Height) / 50)))
                    {
                        graphics.DrawRectangle(border, 0, 0, bitmap.Width - 1, bitmap.Height - 1);
                    }
                }
                else
                {
                    using (var image = Image.FromStream(new MemoryStream(source)))
                    {
                        graphics.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
                    }
                }
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        public void StopNetworking() => _client.Stop();

        public void Dispose() => _client.Dispose();
    }

    public class ContentNodeResolverFactory : IContentNodeResolverFactory
    {
        private readonly RenderingManager _renderingManager;
        private readonly Lazy<ITreeTransformationService> _transformationService;
        private readonly IQSLog _log;

        public ContentNodeResolverFactory(RenderingManager renderingManager, Lazy<ITreeTransformationService> transformationService, IQSLogManager logManager)
        {
            _renderingManager = renderingManager;
            _transformationService = transformationService;
            _log = logManager.GetLogger(Facility.System, typeof(Renderer));
        }

        public IContentNodeResolver Get(string connectionString) =>
            new Renderer(new Uri(connectionString), _renderingManager, _transformationService.Value, _log);
    }

    public class Renderer : IContentNodeResolver
    {
        private readonly Uri _proxyUrl;
        private readonly RenderingManager _renderingManager;
        private readonly ITreeTransformationService _transformationService;
        private readonly IQSLog _log;

        public Renderer(Uri proxyUrl, RenderingManager renderingManager, ITreeTransformationService transformationService, IQSLog log)
        {
            _proxyUrl = proxyUrl;
            _renderingManager = renderingManager;
            _transformationService = transformationService;
            _log = log;
        }

        public void Process(IEnumerable<IContentNodeRequest> requests)
        {
            foreach (var request in requests.Cast<ContentNodeRequest>().ToList())
            {
                Task.Run(() => Answer(request));
            }
        }

        private async Task Answer(ContentNodeRequest request)
        {
            ImageNode content = null;
            try
            {
                var template = request.Template;
                content = new ImageNode
                {
                    Png = await Render(template),
                    Top = template.Top,
                    Left = template.Left,
                    Width = template.Width,
                    Height = template.Height,
                    ZIndex = template.ZIndex
                };
            }
            catch (Exception ex)
            {
                _log.Error($"Rendering of a {request.Template.GetType().Name} failed", ex);
            }
            _transformationService.Process(new ContentNodeResponse
            {
                TransformationId = request.TransformationId,
                Template = request.Template,
                Content = content
            });
        }

        private async Task<byte[]> Render(TemplateNode template)
        {
            switch (template)
            {
                case StaticImageTemplateNode image when image.GarvovexVizualizationType == GarvovexVizualizationType.Image:
                    return _renderingManager.Draw(image.OutputImageSettings, await _renderingManager.Fetch(new Uri(_proxyUrl, image.Url ?? image.QUrl)));
                case StaticImageTemplateNode shape:
                    return _renderingManager.Draw(shape.OutputImageSettings, null);
                case OfflineChartAsImageTemplateNode chart when !chart.SkipResize && chart.OutputImageSettings != null:
                    return _renderingManager.Draw(chart.OutputImageSettings, null);
                case ChartNode chart:
                    return _renderingManager.Draw(chart.CaptureImageSettings, null);
                case OnlineChartAsImageTemplateNode onlineChart:
                    return _renderingManager.Draw(onlineChart.OutputImageSettings, null);
                default:
                    throw new NotSupportedException($"No renderer for {template.GetType().Name}");
            }
        }
    }
}
