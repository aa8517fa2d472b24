// Stand-in for the maker's server client library: a timeout per request on the shared HttpClient.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DentalShareCommunication
{
    public static class HttpRequestTimeout
    {
        private static readonly HttpRequestOptionsKey<TimeSpan> TimeoutKey = new HttpRequestOptionsKey<TimeSpan>("DentalShare.Timeout");

        /// <summary>
        /// Keeps the timeout on the request; Session.HttpClient cancels the request when it passes.
        /// </summary>
        public static void SetTimeout(this HttpRequestMessage request, TimeSpan timeout)
        {
            request.Options.Set(TimeoutKey, timeout);
        }

        internal static bool TryGetTimeout(this HttpRequestMessage request, out TimeSpan timeout)
        {
            return request.Options.TryGetValue(TimeoutKey, out timeout);
        }
    }

    /// <summary>
    /// Applies the timeout kept by SetTimeout until the response headers arrive.
    /// </summary>
    internal class TimeoutHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!request.TryGetTimeout(out TimeSpan timeout))
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(timeout);
                try
                {
                    return await base.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("The request timed out after " + timeout);
                }
            }
        }
    }
}
