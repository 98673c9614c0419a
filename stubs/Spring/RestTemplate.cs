// Stand-in for the REST template of the Spring.NET REST client (Spring.Rest.Client), which NuGet
// does not serve here: it sends through System.Net.Http.HttpClient with redirects left to the
// caller, so that a resumable upload's 308 answer reaches it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Spring.Http;
using Spring.Http.Client;
using Spring.Http.Converters;
using Spring.Rest.Client.Support;

namespace Spring.Rest.Client
{
    public class RestTemplate
    {
        internal static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false });
        private static readonly string[] s_contentHeaders = { "Content-Type", "Content-Length", "Content-Range" };

        public Uri BaseAddress { get; set; }
        public DefaultResponseErrorHandler ErrorHandler { get; set; } = new DefaultResponseErrorHandler();
        public IList<IHttpMessageConverter> MessageConverters { get; set; } = new List<IHttpMessageConverter>();
        public IList<IClientHttpRequestInterceptor> RequestInterceptors { get; private set; } = new List<IClientHttpRequestInterceptor>();

        /// <summary>
        /// Sends the request; the response body, if any, is read by the first converter that can
        /// read T in the response's media type.
        /// </summary>
        public async Task<Spring.Http.HttpResponseMessage<T>> ExchangeAsync<T>(Uri url, Spring.Http.HttpMethod method, HttpEntity requestEntity, CancellationToken cancellationToken) where T : class
        {
            ClientHttpResponse response = await SendAsync(url, method, requestEntity, cancellationToken);
            T body = null;
            if (response.Body.Length > 0)
            {
                IHttpMessageConverter converter = MessageConverters.FirstOrDefault(c => c.CanRead(typeof(T), response.MediaType));
                if (converter == null)
                {
                    throw new InvalidOperationException(string.Format("No converter reads {0} from {1}", typeof(T).Name, response.MediaType));
                }
                body = (T)converter.Read(typeof(T), response.Body);
            }
            return new Spring.Http.HttpResponseMessage<T>(body, response.Headers, response.StatusCode);
        }

        public async Task<Spring.Http.HttpResponseMessage> ExchangeAsync(Uri url, Spring.Http.HttpMethod method, HttpEntity requestEntity, CancellationToken cancellationToken)
        {
            ClientHttpResponse response = await SendAsync(url, method, requestEntity, cancellationToken);
            return new Spring.Http.HttpResponseMessage(response.Headers, response.StatusCode);
        }

        private async Task<ClientHttpResponse> SendAsync(Uri url, Spring.Http.HttpMethod method, HttpEntity requestEntity, CancellationToken cancellationToken)
        {
            HttpRequestMessage request = new HttpRequestMessage(new System.Net.Http.HttpMethod(method.Method), url.IsAbsoluteUri ? url : new Uri(BaseAddress, url));
            if (requestEntity != null)
            {
                if (requestEntity.Body != null)
                {
                    IHttpMessageConverter converter = MessageConverters.FirstOrDefault(c => c.CanWrite(requestEntity.Body.GetType()));
                    if (converter == null)
                    {
                        throw new InvalidOperationException("No converter writes " + requestEntity.Body.GetType().Name);
                    }
                    request.Content = converter.Write(requestEntity.Body);
                }
                foreach (KeyValuePair<string, string> header in requestEntity.Headers)
                {
                    if (s_contentHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        request.Content = request.Content ?? new ByteArrayContent(new byte[0]);
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }
            foreach (IClientHttpRequestInterceptor interceptor in RequestInterceptors)
            {
                interceptor.Intercept(request);
            }
            using (request)
            using (System.Net.Http.HttpResponseMessage message = await Client.SendAsync(request, cancellationToken))
            {
                ClientHttpResponse response = new ClientHttpResponse(message, await message.Content.ReadAsByteArrayAsync(cancellationToken));
                if ((int)response.StatusCode >= 400 && ErrorHandler != null)
                {
                    ErrorHandler.HandleError(request.RequestUri, method, response);
                }
                return response;
            }
        }

        private class ClientHttpResponse : IClientHttpResponse
        {
            public ClientHttpResponse(System.Net.Http.HttpResponseMessage message, byte[] body)
            {
                StatusCode = message.StatusCode;
                StatusDescription = message.ReasonPhrase;
                Body = body;
                Headers = new HttpHeaders();
                foreach (var header in message.Headers.NonValidated.Concat(message.Content.Headers.NonValidated))
                {
                    foreach (string value in header.Value)
                    {
                        Headers.Add(header.Key, value);
                    }
                }
                string contentType = Headers.GetSingleValue("Content-Type");
                MediaType = contentType == null ? null : MediaType.Parse(contentType);
            }

            public HttpStatusCode StatusCode { get; private set; }
            public string StatusDescription { get; private set; }
            public HttpHeaders Headers { get; private set; }
            public byte[] Body { get; private set; }
            public MediaType MediaType { get; private set; }
        }
    }

    public class HttpResponseException : Exception
    {
        public HttpResponseException(Uri requestUri, Spring.Http.HttpMethod requestMethod, IClientHttpResponse response)
            : base(string.Format("{0} request for '{1}' failed with status code {2}, description '{3}'",
                requestMethod, requestUri, (int)response.StatusCode, response.StatusDescription))
        {
        }
    }
}

namespace Spring.Rest.Client.Support
{
    public class DefaultResponseErrorHandler
    {
        /// <summary>Throws for a client error (4xx) or a server error (5xx).</summary>
        public virtual void HandleError(Uri requestUri, Spring.Http.HttpMethod requestMethod, IClientHttpResponse response)
        {
            int status = (int)response.StatusCode;
            if (status >= 400 && status < 600)
            {
                // This stub throws the base HttpResponseException for both ranges, while
                // Spring.NET's default handler throws HttpClientErrorException for 4xx and
                // HttpServerErrorException for 5xx, both derived from it.
                throw new HttpResponseException(requestUri, requestMethod, response);
            }
        }
    }
}
