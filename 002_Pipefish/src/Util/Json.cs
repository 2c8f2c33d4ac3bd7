/*
 * Holds one shared Json.NET serializer and its settings, used for every string, writer and reader
 * conversion and for deep cloning by round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Text;
using Newtonsoft.Json;
using Pipefish.Streaming;

namespace Pipefish.Util
{
    public static class Json
    {
        /// <summary>
        /// Auto type names write $type only where the runtime type differs from the declared one,
        /// with simple assembly names. Dates stay ISO and keep their DateTimeKind, enums are
        /// written as names, and content after the first value is not checked.
        /// </summary>
        public static readonly JsonSerializerSettings SerializerSettings
            = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                Formatting = Formatting.None,
                CheckAdditionalContent = false,
                Converters = new List<JsonConverter>
                {
                    new StreamIdentifierConverter(),
                    new Newtonsoft.Json.Converters.StringEnumConverter()
                }
            };

        static readonly JsonSerializer serializer = JsonSerializer.Create(SerializerSettings);

        public static string Serialize(object o)
        {
            var writer = new StringWriter();
            Serialize(writer, o);
            return writer.ToString();
        }

        public static void Serialize(TextWriter writer, object o)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            serializer.Serialize(writer, o);
            // Flushed so the text reaches the underlying stream even while the caller keeps the
            // writer open.
            writer.Flush();
        }

        public static T Deserialize<T>(string json)
        {
            if (json == null)
                throw new ArgumentNullException("json");

            return Deserialize<T>(new StringReader(json));
        }

        public static T Deserialize<T>(TextReader json)
        {
            if (json == null)
                throw new ArgumentNullException("json");

            return serializer.Deserialize<T>(new JsonTextReader(json));
        }

        public static object DeepClone(object o)
        {
            if (o == null)
                return null;

            // The copy goes through UTF-8 without a byte order mark and is read back as
            // o.GetType(), so the clone has the runtime type rather than the declared one.
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream, new UTF8Encoding(false));
            Serialize(writer, o);
            writer.Flush();
            stream.Position = 0;
            return serializer.Deserialize(
                new StreamReader(stream, Encoding.UTF8), o.GetType());
        }
    }
}
