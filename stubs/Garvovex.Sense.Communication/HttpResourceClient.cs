// Stand-in for the maker's Garvovex.Sense.Communication client: fetches resources over HTTP until it is stopped.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.Sense.Communication.Communication
{
    public class HttpResourceClient : IDisposable
    {
        private readonly HttpClient _client = new HttpClient();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public async Task<byte[]> GetAsync(Uri uri)
        {
            using (var response = await _client.GetAsync(uri, _stop.Token))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        public void Stop() => _stop.Cancel();

        public void Dispose()
        {
            Stop();
            _client.Dispose();
        }
    }
}
