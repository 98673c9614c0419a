/*
 * JSON plumbing for the drive's REST client: a converter that also accepts HTML-labelled
 * responses, a deserializer that returns parsed objects unchanged, and a holder for one page of
 * delta results.
 */
using Spring.Json;
using Spring.Http;
using System.Collections.Generic;
using Spring.Http.Client;
using Spring.Http.Converters.Json;

namespace Spring.Social.Huawei.Api
{
    public class HuaweiSpringJsonHttpMessageConverter : SpringJsonHttpMessageConverter
    {
        public HuaweiSpringJsonHttpMessageConverter(JsonMapper jsonMapper)
        : base(jsonMapper)
        {
            // Adding text/html lets responses labelled as HTML still be parsed as JSON.
            SupportedMediaTypes.Add(MediaType.TEXT_HTML);
        }
    }

    /// <summary>
    /// Gives a parsed JSON value as the JsonObject it is.
    /// </summary>
    public class JsonObjectDeserializer : IJsonDeserializer
    {
        public object Deserialize(JsonValue value, JsonMapper mapper)
        {
            // Values that are not objects, such as arrays or strings, give null through the `as`
            // cast.
            return value as JsonObject;
        }
    }

    /// <summary>
    /// Holds one delta page: its cursor, its change entries, whether more pages follow, and a reset
    /// flag.
    /// </summary>
    public class DeltaPage
    {
        private string m_cursor = null;
        public string Cursor { get { return m_cursor; } set { m_cursor = value; } }
        private ICollection<JsonValue> m_entries;
        public ICollection<JsonValue> Entries { get { return m_entries; } set { m_entries = value; } }
        private bool m_bHasMore = false;
        public bool HasMore { get { return m_bHasMore; } set { m_bHasMore = value; } }
        private bool m_bReset = false;
        public bool Reset { get { return m_bReset; } set { m_bReset = value; } }
    }
}
