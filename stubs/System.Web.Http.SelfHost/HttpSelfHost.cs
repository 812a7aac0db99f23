// Stand-in for Microsoft.AspNet.WebApi.SelfHost 5.x: the Web API 2 members over Mono's own System.Web.Http.SelfHost.
extern alias MonoSelfHost;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using MonoSelfHost::System.Web.Http.SelfHost.Channels;

namespace System.Web.Http.SelfHost
{
    public class HttpSelfHostConfiguration : MonoSelfHost::System.Web.Http.SelfHost.HttpSelfHostConfiguration
    {
        public HttpSelfHostConfiguration(string baseAddress) : base(baseAddress)
        {
            // Set to 4, below the Web API default.
            MaxConcurrentRequests = 4;
        }

        public HttpClientCredentialType ClientCredentialType { get; set; }

        public X509CertificateValidator X509CertificateValidator { get; set; }

        protected override BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
        {
            if (BaseAddress.Scheme == Uri.UriSchemeHttps)
            {
                httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
                httpBinding.Security.Transport.ClientCredentialType = ClientCredentialType;
            }
            var parameters = base.OnConfigureBinding(httpBinding) ?? new BindingParameterCollection();
            if (X509CertificateValidator != null)
            {
                var credentials = new ServiceCredentials();
                credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
                credentials.ClientCertificate.Authentication.CustomCertificateValidator = X509CertificateValidator;
                parameters.Remove<ServiceCredentials>();
                parameters.Add(credentials);
            }
            return parameters;
        }
    }

    /// <summary>
    /// Wraps Mono's server instead of deriving from HttpServer like the Web API class, so it is no
    /// HttpMessageHandler.
    /// </summary>
    public class HttpSelfHostServer : IDisposable
    {
        private readonly MonoSelfHost::System.Web.Http.SelfHost.HttpSelfHostServer _server;

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration)
        {
            _server = new MonoSelfHost::System.Web.Http.SelfHost.HttpSelfHostServer(configuration);
        }

        public Task OpenAsync() => _server.OpenAsync();

        public Task CloseAsync() => _server.CloseAsync();

        public void Dispose() => _server.Dispose();
    }
}
