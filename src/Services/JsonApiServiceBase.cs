/*
 * Base class for JSON-over-HTTP services. Subclasses supply the base URL, the timeout and optional
 * cookies, then call the typed Get, Put, Post and Delete helpers, all of which go through
 * SendAsync. Each request builds its own HttpClient with a decompressing handler and adds cookie
 * and request-time headers. PUT and POST bodies are sent as UTF-8 JSON, and the response text is
 * turned back into the requested type. Non-success status codes throw JsonApiServiceException, and
 * every failure is logged and then rethrown.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MireVel.Services
{
    public abstract class JsonApiServiceBase
    {
        protected abstract string BaseUrl { get; }

        protected abstract int TimeoutSec { get; }

        /// <summary>
        /// Returning null skips the cookie step in SendAsync, so no Cookie header is added.
        /// </summary>
        protected virtual string[] Cookies => null;

        /// <summary>
        /// Decompression is set only when the handler reports support for it; otherwise the handler
        /// is returned unchanged.
        /// </summary>
        protected virtual HttpClientHandler CreateHttpClientHandler()
        {
            var handler = new HttpClientHandler();

            // Ensure that we are ready for compressed responses
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            return handler;
        }

        protected virtual HttpClient CreateHttpClient()
        {
            // BaseUrl must be an absolute URI or the Uri constructor throws; the relative uri
            // given to each helper is resolved against it.
            var baseAddress = new Uri(BaseUrl);
            var timeout = TimeSpan.FromSeconds(TimeoutSec);

            Log.Debug($"{nameof(JsonApiServiceBase)} creating client with BaseAddress={baseAddress}, Timeout={timeout}");

            // Passing true hands the handler to the client, so disposing the client also disposes
            // the handler.
            return new HttpClient(CreateHttpClientHandler(), true)
            {
                BaseAddress = baseAddress,
                Timeout = timeout
            };
        }

        /// <summary>
        /// GET sends no body, so the item is null and typed as object.
        /// </summary>
        protected Task<TResult> GetAsync<TResult>(string uri, CancellationToken? ct = null)
            => SendAsync<object, TResult>(HttpMethod.Get, uri, null, ct);

        protected Task<TResult> PutAsync<TItem, TResult>(string uri, TItem item, CancellationToken? ct = null)
            => SendAsync<TItem, TResult>(HttpMethod.Put, uri, item, ct);

        protected Task<TItem> PutAsync<TItem>(string uri, TItem item, CancellationToken? ct = null)
            => SendAsync<TItem, TItem>(HttpMethod.Put, uri, item, ct);

        protected Task<TResult> PostAsync<TItem, TResult>(string uri, TItem item, CancellationToken? ct = null)
            => SendAsync<TItem, TResult>(HttpMethod.Post, uri, item, ct);

        protected Task<TItem> PostAsync<TItem>(string uri, TItem item, CancellationToken? ct = null)
            => SendAsync<TItem, TItem>(HttpMethod.Post, uri, item, ct);

        protected Task<TResult> PostAsync<TResult>(string uri, CancellationToken? ct = null)
            => SendAsync<object, TResult>(HttpMethod.Post, uri, null, ct);

        /// <summary>
        /// The deserialized result is discarded and the returned Task only signals completion or
        /// failure.
        /// </summary>
        protected Task DeleteAsync(string uri, CancellationToken? ct = null)
            => SendAsync<object, object>(HttpMethod.Delete, uri, null, ct);
        
        protected async Task<TResponse> SendAsync<TItem, TResponse>(HttpMethod method, string uri, TItem item, CancellationToken? ct)
        {
            var responseLength = 0;
            var sw = new Stopwatch();
            sw.Start();
            Log.Debug($"{nameof(JsonApiServiceBase)} sending {method} to '{uri}'");

            try
            {
                // A new client is created for each call and disposed when the try block ends, so
                // the default headers added below apply to this one request only.
                using var httpClient = CreateHttpClient();
                Cookies?.ForEach(c => httpClient.DefaultRequestHeaders.Add("Cookie", c));
                // The local time with its offset is formatted using the current culture.
                httpClient.DefaultRequestHeaders.Add("DyRequestTime", DateTimeOffset.Now.ToString());

                HttpResponseMessage responseMessage;
                if (method == HttpMethod.Get)
                {
                    responseMessage = ct == null ?
                        await httpClient.GetAsync(uri) :
                        await httpClient.GetAsync(uri, ct.Value);
                }
                else if (method == HttpMethod.Put)
                {
                    var data = new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json");
                    responseMessage = ct == null ?
                        await httpClient.PutAsync(uri, data) :
                        await httpClient.PutAsync(uri, data, ct.Value);
                }
                else if (method == HttpMethod.Post)
                {
                    var data = new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json");
                    responseMessage = ct == null ?
                        await httpClient.PostAsync(uri, data) :
                        await httpClient.PostAsync(uri, data, ct.Value);
                }
                else if (method == HttpMethod.Delete)
                {
                    responseMessage = ct == null ?
                        await httpClient.DeleteAsync(uri) :
                        await httpClient.DeleteAsync(uri, ct.Value);
                }
                else
                {
                    // Methods such as PATCH end up here, and the catch below logs and rethrows the
                    // exception.
                    throw new NotSupportedException($"Unsupported {nameof(SendAsync)} method {method}");
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // This throws before the body is read, so HandleError never sees non-success
                    // responses; the message is the status enum name.
                    throw new JsonApiServiceException(responseMessage.StatusCode);
                }

                var responseJson = await responseMessage.Content.ReadAsStringAsync();

                // This runs before deserialization so an override can throw on error payloads that
                // arrive with a 2xx status.
                HandleError(responseJson);

                // The length is set only on the success path, so the timing log in the finally
                // block reports 0 chars for any failed call.
                responseLength = responseJson.Length;

                // An empty or whitespace body yields default(TResponse), which is null for
                // reference types and 0 for int.
                return string.IsNullOrWhiteSpace(responseJson) ?
                    default :
                    JsonConvert.DeserializeObject<TResponse>(responseJson);
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(JsonApiServiceBase)} failed to send {method} to '{uri}' ('{ex.Message}')");
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                Log.Debug($"{nameof(JsonApiServiceBase)} received {responseLength} char(s) in {sw.ElapsedMilliseconds} ms from {method} to '{uri}'");
            }
        }

        /// <summary>
        /// By default this does nothing, so every 2xx body goes straight to deserialization.
        /// </summary>
        protected virtual void HandleError(string json)
        {

        }
    }

    public class JsonApiServiceException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public JsonApiServiceException(HttpStatusCode statusCode)
            : base(statusCode.ToString())
        {
            this.StatusCode = statusCode;
        }
    }
}
