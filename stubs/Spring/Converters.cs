// Stand-in for the message converters of the Spring.NET REST client (Spring.Http.Converters),
// which NuGet does not serve here: each turns one kind of body into HTTP content and back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using Spring.IO;
using Spring.Json;

namespace Spring.Http.Converters
{
    /// <summary>
    /// Here CanWrite takes no media type, Read gets the body as bytes and Write returns
    /// HttpContent, whereas Spring.NET's converters take a MediaType in CanWrite, read from an
    /// IHttpInputMessage and write into an IHttpOutputMessage.
    /// </summary>
    public interface IHttpMessageConverter
    {
        bool CanRead(Type type, MediaType mediaType);
        bool CanWrite(Type type);
        object Read(Type type, byte[] body);
        HttpContent Write(object body);
    }

    public abstract class AbstractHttpMessageConverter : IHttpMessageConverter
    {
        protected AbstractHttpMessageConverter(params MediaType[] supportedMediaTypes)
        {
            SupportedMediaTypes = new List<MediaType>(supportedMediaTypes);
        }

        public IList<MediaType> SupportedMediaTypes { get; private set; }

        protected abstract bool Supports(Type type);

        /// <summary>A response without a media type is read by any converter of the type.</summary>
        public virtual bool CanRead(Type type, MediaType mediaType)
        {
            if (!Supports(type))
            {
                return false;
            }
            foreach (MediaType supported in SupportedMediaTypes)
            {
                if (mediaType == null || supported.Includes(mediaType))
                {
                    return true;
                }
            }
            return false;
        }

        public virtual bool CanWrite(Type type)
        {
            return Supports(type);
        }

        public abstract object Read(Type type, byte[] body);
        public abstract HttpContent Write(object body);

        protected static HttpContent WithType(HttpContent content, MediaType mediaType)
        {
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType.ToString());
            return content;
        }
    }

    public class StringHttpMessageConverter : AbstractHttpMessageConverter
    {
        public StringHttpMessageConverter() : base(MediaType.TEXT_PLAIN, MediaType.ALL)
        {
        }

        protected override bool Supports(Type type)
        {
            return type == typeof(string);
        }

        public override object Read(Type type, byte[] body)
        {
            // The body is always decoded as UTF-8, unlike Spring.NET, which takes the charset from
            // the response's Content-Type.
            return Encoding.UTF8.GetString(body);
        }

        public override HttpContent Write(object body)
        {
            return new StringContent((string)body, Encoding.UTF8, "text/plain");
        }
    }

    public class ByteArrayHttpMessageConverter : AbstractHttpMessageConverter
    {
        public ByteArrayHttpMessageConverter() : base(MediaType.APPLICATION_OCTET_STREAM, MediaType.ALL)
        {
        }

        protected override bool Supports(Type type)
        {
            return type == typeof(byte[]);
        }

        public override object Read(Type type, byte[] body)
        {
            return body;
        }

        public override HttpContent Write(object body)
        {
            return WithType(new ByteArrayContent((byte[])body), MediaType.APPLICATION_OCTET_STREAM);
        }
    }

    public class ResourceHttpMessageConverter : AbstractHttpMessageConverter
    {
        public ResourceHttpMessageConverter() : base(MediaType.ALL)
        {
        }

        protected override bool Supports(Type type)
        {
            return typeof(StreamResource).IsAssignableFrom(type);
        }

        public override object Read(Type type, byte[] body)
        {
            return new StreamResource(new MemoryStream(body));
        }

        public override HttpContent Write(object body)
        {
            return WithType(new StreamContent(((StreamResource)body).GetStream()), MediaType.APPLICATION_OCTET_STREAM);
        }
    }
}

namespace Spring.Http.Converters.Json
{
    /// <summary>
    /// Reads and writes JSON values; a type other than JsonValue is read through the deserializer
    /// that the mapper holds for it.
    /// </summary>
    public class SpringJsonHttpMessageConverter : AbstractHttpMessageConverter
    {
        private readonly JsonMapper m_mapper;

        public SpringJsonHttpMessageConverter(JsonMapper jsonMapper) : base(MediaType.APPLICATION_JSON)
        {
            m_mapper = jsonMapper;
        }

        protected override bool Supports(Type type)
        {
            return type == typeof(JsonValue) || m_mapper.CanDeserialize(type);
        }

        public override bool CanWrite(Type type)
        {
            // Only JsonValue and its subtypes are writable here, unlike Spring.NET, whose
            // converter also writes types its JsonMapper can serialize.
            return typeof(JsonValue).IsAssignableFrom(type);
        }

        public override object Read(Type type, byte[] body)
        {
            JsonValue value = JsonValue.Parse(Encoding.UTF8.GetString(body));
            return type == typeof(JsonValue) ? value : m_mapper.Deserialize(value, type);
        }

        public override HttpContent Write(object body)
        {
            return new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        }
    }
}
