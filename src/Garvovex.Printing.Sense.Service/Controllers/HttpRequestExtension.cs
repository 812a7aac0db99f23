/*
 * Flattens HTTP request headers into a NameValueCollection with one entry per header name, joining
 * multiple values into a single comma-separated string.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http.Headers;

namespace Garvovex.Printing.Sense.Service.Controllers
{
    public static class HttpRequestExtension
    {
        public static NameValueCollection ToNameValueCollection(this HttpRequestHeaders headers)
        {
            var nvc = new NameValueCollection();
            foreach (var header in headers)
            {
                var values = header.Value.ToArray();
                string value = string.Empty;
                // A header with no values gets an empty string, and two values "a" and "b" become
                // "a,b" with no space after the comma.
                if (values.Length == 1)
                {
                    value = values[0];
                }
                else if (values.Length > 1)
                {
                    value = string.Join(",", values);
                }

                nvc.Add(header.Key, value);
            }
            return nvc;
        }
    }
}
