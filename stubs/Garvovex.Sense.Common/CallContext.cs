// Stand-in for the maker's Garvovex.Sense.Common REST call context: who called, read from the request headers.
using System;
using System.Collections.Specialized;

namespace Garvovex.Sense.Common.Communication.REST.Server
{
    public interface ICallContext
    {
        string UserDirectory { get; }
        string UserId { get; }
        string ProxySession { get; }
        ProxyInfo Proxy { get; }
    }

    public class ProxyInfo
    {
        public Guid Id { get; set; }
    }

    public class CallContext : ICallContext
    {
        public string UserDirectory { get; set; }
        public string UserId { get; set; }
        public string ProxySession { get; set; }
        public ProxyInfo Proxy { get; set; } = new ProxyInfo();
    }

    public class CallContextInitializer
    {
        public const string UserDirectoryHeader = "X-Garvovex-UserDirectory";
        public const string UserIdHeader = "X-Garvovex-UserId";
        public const string ProxySessionHeader = "X-Garvovex-ProxySession";
        public const string ProxyIdHeader = "X-Garvovex-ProxyId";

        private readonly CallContext _callContext;

        public CallContextInitializer(ICallContext callContext)
        {
            _callContext = (CallContext)callContext;
        }

        public void Initialize(NameValueCollection headers)
        {
            _callContext.UserDirectory = headers[UserDirectoryHeader];
            _callContext.UserId = headers[UserIdHeader];
            _callContext.ProxySession = headers[ProxySessionHeader];
            Guid.TryParse(headers[ProxyIdHeader], out var proxyId);
            _callContext.Proxy = new ProxyInfo { Id = proxyId };
        }
    }
}
