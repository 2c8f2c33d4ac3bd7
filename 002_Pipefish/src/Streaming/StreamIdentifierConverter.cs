/*
 * Lets Json.NET write a StreamIdentifier as a bare JSON string rather than as an object with a
 * Value property, and wrap that string again on reading.
 */
using System;
using Newtonsoft.Json;

namespace Pipefish.Streaming
{
    /// <summary>
    /// Writes a <see cref="StreamIdentifier"/> as one string.
    /// </summary>
    public class StreamIdentifierConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(StreamIdentifier);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((StreamIdentifier)value).Value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null reads back as a null identifier, not as one holding a null string.
            return reader.TokenType == JsonToken.Null ? null : new StreamIdentifier((string)reader.Value);
        }
    }
}
