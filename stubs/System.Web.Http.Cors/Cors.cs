// Stand-in for Microsoft.AspNet.WebApi.Cors: [EnableCors] on a controller and HttpConfiguration.EnableCors().
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;
using System.Web.Http.Routing;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EnableCorsAttribute : Attribute
    {
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = origins;
            Headers = headers;
            Methods = methods;
        }

        public string Origins { get; }
        public string Headers { get; }
        public string Methods { get; }

        internal string AllowedOrigin(string origin) =>
            Origins == "*" ? "*" : Origins.Split(',').Select(o => o.Trim()).FirstOrDefault(o => string.Equals(o, origin, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Apart from "*", this gives back the whole configured list without checking that the
        /// requested method or headers are in it, so only the origin decides a preflight here; the
        /// Web API Cors package fails a preflight whose method or headers are not allowed.
        /// </summary>
        internal static string Allowed(string allowed, string requested) =>
            allowed == "*" ? requested : allowed;
    }

    internal class CorsMessageHandler : DelegatingHandler
    {
        private const string Origin = "Origin";
        private const string RequestMethod = "Access-Control-Request-Method";
        private const string RequestHeaders = "Access-Control-Request-Headers";
        private readonly HttpConfiguration _configuration;

        public CorsMessageHandler(HttpConfiguration configuration)
        {
            _configuration = configuration;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!request.Headers.Contains(Origin))
            {
                return await base.SendAsync(request, cancellationToken);
            }
            var origin = request.Headers.GetValues(Origin).First();
            var isPreflight = request.Method == HttpMethod.Options && request.Headers.Contains(RequestMethod);
            var method = isPreflight ? new HttpMethod(request.Headers.GetValues(RequestMethod).First()) : request.Method;
            var policy = FindPolicy(request.RequestUri, method);
            var allowedOrigin = policy?.AllowedOrigin(origin);
            if (isPreflight)
            {
                var preflight = request.CreateResponse(allowedOrigin == null ? HttpStatusCode.BadRequest : HttpStatusCode.OK);
                if (allowedOrigin != null)
                {
                    preflight.Headers.Add("Access-Control-Allow-Origin", allowedOrigin);
                    preflight.Headers.Add("Access-Control-Allow-Methods", EnableCorsAttribute.Allowed(policy.Methods, method.Method));
                    if (request.Headers.Contains(RequestHeaders))
                    {
                        preflight.Headers.Add("Access-Control-Allow-Headers",
                            EnableCorsAttribute.Allowed(policy.Headers, string.Join(",", request.Headers.GetValues(RequestHeaders))));
                    }
                }
                return preflight;
            }
            var response = await base.SendAsync(request, cancellationToken);
            if (allowedOrigin != null)
            {
                response.Headers.Add("Access-Control-Allow-Origin", allowedOrigin);
            }
            return response;
        }

        private EnableCorsAttribute FindPolicy(Uri uri, HttpMethod method)
        {
            using (var probe = new HttpRequestMessage(method, uri))
            {
                probe.SetConfiguration(_configuration);
                var routeData = _configuration.Routes.GetRouteData(probe);
                if (routeData == null)
                {
                    return null;
                }
                probe.SetRouteData(routeData);
                try
                {
                    var controller = _configuration.Services.GetHttpControllerSelector().SelectController(probe);
                    // Only the controller's attribute is read: one placed on an action is ignored
                    // here, while the Web API Cors package prefers the action's attribute.
                    return controller.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault();
                }
                catch (HttpResponseException)
                {
                    return null;
                }
            }
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration)
        {
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(httpConfiguration));
        }
    }
}
