// Stand-in for the HTTP types of the Spring.NET REST client (Spring.Http, Spring.Http.Client,
// Spring.IO), which NuGet does not serve here: only what the plug-in and the stand-in template call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Spring.Http
{
    public sealed class HttpMethod
    {
        /// <summary>
        /// Only these four methods exist here; Spring.NET's HttpMethod also has HEAD, OPTIONS and
        /// TRACE.
        /// </summary>
        public static readonly HttpMethod GET = new HttpMethod("GET");
        public static readonly HttpMethod POST = new HttpMethod("POST");
        public static readonly HttpMethod PUT = new HttpMethod("PUT");
        public static readonly HttpMethod DELETE = new HttpMethod("DELETE");

        private HttpMethod(string method)
        {
            Method = method;
        }

        public string Method { get; private set; }

        public override string ToString()
        {
            return Method;
        }
    }

    /// <summary>
    /// Header names and values in the order they were added; names match whatever their case.
    /// </summary>
    public class HttpHeaders : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> m_headers = new List<KeyValuePair<string, string>>();

        public void Add(string name, string value)
        {
            m_headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetSingleValue(string name)
        {
            foreach (KeyValuePair<string, string> header in m_headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return m_headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HttpEntity
    {
        public HttpEntity() : this(null, null)
        {
        }

        public HttpEntity(HttpHeaders headers) : this(null, headers)
        {
        }

        public HttpEntity(object body, HttpHeaders headers)
        {
            Body = body;
            Headers = headers ?? new HttpHeaders();
        }

        public object Body { get; private set; }
        public HttpHeaders Headers { get; private set; }
    }

    public class HttpResponseMessage
    {
        public HttpResponseMessage(HttpHeaders headers, HttpStatusCode statusCode)
        {
            Headers = headers;
            StatusCode = statusCode;
        }

        public HttpHeaders Headers { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
    }

    public class HttpResponseMessage<T> : HttpResponseMessage
    {
        public HttpResponseMessage(T body, HttpHeaders headers, HttpStatusCode statusCode) : base(headers, statusCode)
        {
            Body = body;
        }

        public T Body { get; private set; }
    }

    public class MediaType
    {
        public static readonly MediaType ALL = new MediaType("*", "*");
        public static readonly MediaType TEXT_HTML = new MediaType("text", "html");
        public static readonly MediaType TEXT_PLAIN = new MediaType("text", "plain");
        public static readonly MediaType APPLICATION_JSON = new MediaType("application", "json");
        public static readonly MediaType APPLICATION_OCTET_STREAM = new MediaType("application", "octet-stream");

        public MediaType(string type, string subtype)
        {
            Type = type;
            Subtype = subtype;
        }

        public string Type { get; private set; }
        public string Subtype { get; private set; }

        /// <summary>Reads "type/subtype", leaving out any parameters such as the charset.</summary>
        public static MediaType Parse(string mediaType)
        {
            // Parameters are dropped here, unlike Spring.NET's MediaType, which keeps them and
            // exposes the charset.
            string[] parts = mediaType.Split(';')[0].Trim().Split('/');
            return new MediaType(parts[0], parts.Length > 1 ? parts[1] : "*");
        }

        /// <summary>True when other is this type or falls under its wildcards.</summary>
        public bool Includes(MediaType other)
        {
            return (Type == "*" || string.Equals(Type, other.Type, StringComparison.OrdinalIgnoreCase))
                && (Subtype == "*" || string.Equals(Subtype, other.Subtype, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return Type + "/" + Subtype;
        }
    }
}

namespace Spring.Http.Client
{
    public interface IClientHttpResponse
    {
        HttpStatusCode StatusCode { get; }
        string StatusDescription { get; }
    }

    /// <summary>Runs on each request a template sends, after the caller's headers are set.</summary>
    public interface IClientHttpRequestInterceptor
    {
        void Intercept(System.Net.Http.HttpRequestMessage request);
    }
}

namespace Spring.IO
{
    public class StreamResource
    {
        private readonly Stream m_stream;

        public StreamResource(Stream stream)
        {
            m_stream = stream;
        }

        public Stream GetStream()
        {
            return m_stream;
        }

        /// <summary>A plain stream has no address.</summary>
        public virtual Uri Uri
        {
            get { return null; }
        }
    }
}
