using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WELROVO.BIM.Core.Utility
{
    /// <summary>
    /// Reads either a bare value or an object that wraps it under "value" (the
    /// {"type": ..., "value": ...} shape of the connection datasets) as <typeparamref name="T"/>.
    /// Writes the bare value.
    /// </summary>
    public class ValueExtractorConverter<T> : JsonConverter<T>
    {
        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token is JObject wrapper && wrapper.TryGetValue("value", out var value))
                token = value;
            return token.ToObject<T>(serializer);
        }

        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer) => serializer.Serialize(writer, value);
    }
}
