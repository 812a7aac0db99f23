/*
 * Message handler that answers requests under the printing route prefix with 503 "service
 * disabled" while RouteActivator is not listening. All other requests, and every request while
 * listening, go to the inner handler.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Printing.Sense.Service.Controllers;

namespace Garvovex.Printing.Sense.Service.ServerMode
{
    public class RouteActivationHandler : DelegatingHandler
    {
        private readonly RouteActivator _routeActivator;

        public RouteActivationHandler(RouteActivator routeActivator)
        {
            _routeActivator = routeActivator;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Leading slashes are trimmed so the path can be compared with the prefix from its
            // first character, ignoring case.
            var path = request.RequestUri.AbsolutePath.TrimStart('/');
            if (!_routeActivator.IsListening && path.StartsWith(RoutePrefix.PRINTING_ROUTE_PREFIX, System.StringComparison.OrdinalIgnoreCase))
            {
                var response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                {
                    Content = new StringContent("service disabled")
                };
                // Returns an already completed task holding the response, without calling the
                // inner handler.
                var taskCompletionSource = new TaskCompletionSource<HttpResponseMessage>();
                taskCompletionSource.SetResult(response);
                return taskCompletionSource.Task;
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
