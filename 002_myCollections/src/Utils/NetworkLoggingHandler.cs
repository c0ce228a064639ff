using myCollections.Utils.Extensions;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace myCollections.Utils
{
    /// <summary>Writes failed HTTP calls of one client (named by source) to the local log.</summary>
    public sealed class NetworkLoggingHandler : DelegatingHandler
    {
        private readonly string _source;

        public NetworkLoggingHandler(HttpMessageHandler innerHandler, string source) : base(innerHandler)
        {
            _source = source;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    Log($"{_source} {request.Method} {request.RequestUri} -> {(int)response.StatusCode}");
                return response;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                Log($"{_source} {request.Method} {request.RequestUri} failed: {ex.Message}");
                throw;
            }
        }

        private static void Log(string text)
        {
            try
            {
                LoggingExtensions.LogInfo(text);
            }
            catch (Exception)
            {
                // The log folder may not exist yet; a lost line must not break the call.
            }
        }
    }
}
