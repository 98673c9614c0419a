// Stand-in for the JSON values of the Spring.NET REST client (Spring.Json), which NuGet does not
// serve here: only what the plug-in calls, parsed and written with System.Text.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Spring.Json
{
    public class JsonValue
    {
        private readonly JsonValueKind m_kind;
        private readonly string m_text;

        public JsonValue(string value) : this(value == null ? JsonValueKind.Null : JsonValueKind.String, value)
        {
        }

        protected JsonValue(JsonValueKind kind, string text)
        {
            m_kind = kind;
            m_text = text;
        }

        public static JsonValue Parse(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return FromElement(document.RootElement);
            }
        }

        private static JsonValue FromElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    JsonObject obj = new JsonObject();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        obj.AddValue(property.Name, FromElement(property.Value));
                    }
                    return obj;
                case JsonValueKind.Array:
                    List<JsonValue> items = new List<JsonValue>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        items.Add(FromElement(item));
                    }
                    return new JsonArray(items.ToArray());
                case JsonValueKind.String:
                    return new JsonValue(element.GetString());
                default:
                    return new JsonValue(element.ValueKind, element.GetRawText());
            }
        }

        public virtual bool ContainsName(string name)
        {
            return false;
        }

        public virtual JsonValue GetValue(string name)
        {
            return null;
        }

        public T GetValue<T>(string name)
        {
            JsonValue value = GetValue(name);
            return value == null ? default(T) : value.GetValue<T>();
        }

        /// <summary>
        /// Gives this value as T: itself for a JSON value type, the items for a list, null or
        /// default for JSON null, else its text converted, such as "12" to a long.
        /// </summary>
        public T GetValue<T>()
        {
            if (this is T)
            {
                return (T)(object)this;
            }
            if (m_kind == JsonValueKind.Null)
            {
                return default(T);
            }
            JsonArray array = this as JsonArray;
            if (array != null && typeof(T) == typeof(List<JsonValue>))
            {
                return (T)(object)new List<JsonValue>(array.Items);
            }
            string text = m_kind == JsonValueKind.String ? m_text : ToString();
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
                {
                    WriteTo(writer);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        internal virtual void WriteTo(Utf8JsonWriter writer)
        {
            if (m_kind == JsonValueKind.String)
            {
                writer.WriteStringValue(m_text);
            }
            else if (m_kind == JsonValueKind.Null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteRawValue(m_text);
            }
        }
    }

    public class JsonObject : JsonValue
    {
        private readonly Dictionary<string, JsonValue> m_members = new Dictionary<string, JsonValue>();

        public JsonObject() : base(JsonValueKind.Object, null)
        {
        }

        public void AddValue(string name, JsonValue value)
        {
            m_members[name] = value ?? new JsonValue(null);
        }

        public override bool ContainsName(string name)
        {
            return m_members.ContainsKey(name);
        }

        public override JsonValue GetValue(string name)
        {
            JsonValue value;
            m_members.TryGetValue(name, out value);
            return value;
        }

        internal override void WriteTo(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            foreach (KeyValuePair<string, JsonValue> member in m_members)
            {
                writer.WritePropertyName(member.Key);
                member.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
    }

    public class JsonArray : JsonValue
    {
        public JsonArray(params JsonValue[] items) : base(JsonValueKind.Array, null)
        {
            Items = items;
        }

        internal JsonValue[] Items { get; private set; }

        internal override void WriteTo(Utf8JsonWriter writer)
        {
            writer.WriteStartArray();
            foreach (JsonValue item in Items)
            {
                item.WriteTo(writer);
            }
            writer.WriteEndArray();
        }
    }

    public interface IJsonDeserializer
    {
        object Deserialize(JsonValue value, JsonMapper mapper);
    }

    public class JsonMapper
    {
        private readonly Dictionary<Type, IJsonDeserializer> m_deserializers = new Dictionary<Type, IJsonDeserializer>();

        public void RegisterDeserializer(Type type, IJsonDeserializer deserializer)
        {
            m_deserializers[type] = deserializer;
        }

        internal bool CanDeserialize(Type type)
        {
            return m_deserializers.ContainsKey(type);
        }

        internal object Deserialize(JsonValue value, Type type)
        {
            return m_deserializers[type].Deserialize(value, this);
        }
    }
}
