/*
 * Builds the Web API self-host configuration for the printing service and checks client
 * certificates in server mode. HttpSetup fixes the JSON settings first, then derives the base
 * address and the configuration once in its constructor and exposes both read-only. Callers such
 * as Starter attach further pieces afterwards, such as the dependency resolver and the certificate
 * validator. Desktop mode listens on plain HTTP with CORS and exact host matching. Server mode
 * uses HTTPS with client certificates, which GarvovexX509CertificateValidator checks against the
 * certificate's extension value and the configured root certificate.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net.Http.Formatting;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Web.Http;
using System.Web.Http.SelfHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Garvovex.Printing.Sense.Service.DesktopMode;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.Communication.Security.Certificates;


namespace Garvovex.Printing.Sense.Service
{
    public class HttpSetup
    {
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly Options _opts;
        private readonly HttpSelfHostConfiguration _config;
        private readonly string _absoluteUri;

        public HttpSetup(Options options)
        {
            _opts = options;
            // Property names are camel-cased, and date-like strings stay plain strings because
            // date parsing is off. Output is compact.
            _jsonSerializerSettings = new JsonSerializerSettings{ContractResolver = new CamelCasePropertyNamesContractResolver(),DateParseHandling = DateParseHandling.None,Formatting = Formatting.None};
            // Enums are written and read as their names rather than as numbers.
            _jsonSerializerSettings.Converters.Add(new StringEnumConverter());
            // This must run after the serializer settings are complete, because ExtractHttpConfig
            // copies them into the JSON formatter.
            _config = ExtractHttpConfig(out _absoluteUri);
        }

        public HttpSelfHostConfiguration Config => _config;

        public string AbsoluteUri => _absoluteUri;

        private HttpSelfHostConfiguration ExtractHttpConfig(out string absoluteUri)
        {
            var uriBuilder = new UriBuilder(_opts.IsDesktopMode ? Uri.UriSchemeHttp : Uri.UriSchemeHttps, _opts.Host, _opts.Port);
            absoluteUri = uriBuilder.Uri.AbsoluteUri;
            var config = new HttpSelfHostConfiguration(absoluteUri);

            config.MapHttpAttributeRoutes();

            var formatter = new JsonMediaTypeFormatter { SerializerSettings = _jsonSerializerSettings };
            // The formatter is replaced in place, so the custom JSON formatter keeps the built-in
            // one's position among the formatters.
            var index = config.Formatters.IndexOf(config.Formatters.JsonFormatter);
            config.Formatters[index] = formatter;

            if (_opts.IsDesktopMode)
            {
                config.EnableCors();
                config.HostNameComparisonMode = HostNameComparisonMode.Exact;
            }
            else
            {
                // Server mode requires a client certificate on every connection. Starter attaches
                // the validator that checks it after the container is built.
                config.ClientCredentialType = HttpClientCredentialType.Certificate;
            }
            
            config.MaxReceivedMessageSize = _opts.MaxRequestSize;

            return config;
        }
    }


    internal class GarvovexX509CertificateValidator : X509CertificateValidator
    {
        private readonly ICertSetup _certSetup;

        public GarvovexX509CertificateValidator(ICertSetup certSetup)
        {
            _certSetup = certSetup;
        }

        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));
            // Only certificates whose extension value reads as a client certificate get past this
            // point.
            if (new DotNetCert(certificate).GetGarvovexExtensionValue() != CertType.Client)
            {
                throw new SecurityTokenValidationException("Client certificate invalid!");
            }
            // Revocation is not checked, so building the chain does not depend on revocation
            // lookups.
            var x509Chain = new X509Chain
            { ChainPolicy = new X509ChainPolicy
                {RevocationMode = X509RevocationMode.NoCheck}};
            if (!x509Chain.Build(certificate))
            {
                throw new SecurityTokenValidationException("Certificate chain can't be build");
            }
            var rootCert = _certSetup.RootContainer.Certificate.MicrosoftCertificate;
            var validChain =
                x509Chain.ChainElements.Cast<X509ChainElement>()
                    .Any(chainElement => chainElement.Certificate.Thumbprint == rootCert.Thumbprint);
            // The certificate is rejected if the chain reports any status entry at all. It is also
            // rejected if no chain element matches the root certificate's thumbprint.
            if (x509Chain.ChainStatus.Length > 0 || !validChain)
            {
                throw new SecurityTokenValidationException("Client certificate invalid!");
            }
        }
    }
}
