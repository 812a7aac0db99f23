using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Printing.Sense.Service.Controllers;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public class RouteActivationHandler : DelegatingHandler
    {
        private readonly RouteActivator _routerActivator;

        public RouteActivationHandler(RouteActivator routerActivator)
        {
            _routerActivator = routerActivator;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri.AbsolutePath.TrimStart('/');
            if (!_routerActivator.IsListening && path.StartsWith(RoutePrefix.PRINTING_ROUTE_PREFIX, System.StringComparison.OrdinalIgnoreCase))
            {
                var response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                {
                    Content = new StringContent("service disabled")
                };
                var tskcs = new TaskCompletionSource<HttpResponseMessage>();
                tskcs.SetResult(response);
                return tskcs.Task;
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
