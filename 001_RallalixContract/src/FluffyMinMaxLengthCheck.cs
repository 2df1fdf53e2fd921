/*
 * Converts between JSON strings and .NET values for System.Text.Json. One converter maps four
 * camelCase strings to Schema7 members and back. The other passes a string through unchanged only
 * if it holds 1 to 4096 Unicode scalar values. Both throw a plain Exception on anything else, and
 * neither keeps state between calls, so reading and writing are independent and need no call
 * order.
 */
using System;
using System.Text;
using System.Text.Json;
using Rallalix.Contract;
using System.Linq;
using System.Text.Json.Serialization;

namespace Rallalix.Contract
{
    internal class Schema7Converter : JsonConverter<Schema7>
    {
        public override bool CanConvert(Type t) => t == typeof(Schema7);

        public override Schema7 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null gives null here, which matches no case and reaches the throw. A number
            // or other non-string token makes GetString throw InvalidOperationException before the
            // switch runs. Matching is ordinal, so "Granted" is rejected.
            switch (reader.GetString())
            {
                case "denied":
                    return Schema7.Denied;
                case "granted":
                    return Schema7.Granted;
                case "notDetermined":
                    return Schema7.NotDetermined;
                case "unavailable":
                    return Schema7.Unavailable;
            }
            throw new Exception("Cannot unmarshal type Schema7");
        }

        public override void Write(Utf8JsonWriter writer, Schema7 value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case Schema7.Denied:
                    JsonSerializer.Serialize(writer, "denied", options);
                    return;
                case Schema7.Granted:
                    JsonSerializer.Serialize(writer, "granted", options);
                    return;
                case Schema7.NotDetermined:
                    JsonSerializer.Serialize(writer, "notDetermined", options);
                    return;
                case Schema7.Unavailable:
                    JsonSerializer.Serialize(writer, "unavailable", options);
                    return;
            }
            throw new Exception("Cannot marshal type Schema7");
        }

        public static readonly Schema7Converter Singleton = new Schema7Converter();
    }

    internal class FluffyMinMaxLengthCheckConverter : JsonConverter<string>
    {
        public override bool CanConvert(Type t) => t == typeof(string);

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetString();
            // EnumerateRunes counts Unicode scalar values, not UTF-16 chars. "a" followed by one
            // character outside the Basic Multilingual Plane is 3 chars but 2 runes, and a lone
            // surrogate counts as one replacement rune. An empty string (0 runes) fails, 4096
            // runes passes and 4097 fails. A JSON null leaves value null, so this call throws
            // NullReferenceException rather than the message below.
            if (value.EnumerateRunes().Count() >= 1 && value.EnumerateRunes().Count() <= 4096)
            {
                return value;
            }
            throw new Exception("Cannot unmarshal type string");
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            // Uses the same 1 to 4096 rune bound as Read, so any string Read accepts is also
            // accepted here. A null value throws NullReferenceException on this line.
            if (value.EnumerateRunes().Count() >= 1 && value.EnumerateRunes().Count() <= 4096)
            {
                JsonSerializer.Serialize(writer, value, options);
                return;
            }
            throw new Exception("Cannot marshal type string");
        }

        public static readonly FluffyMinMaxLengthCheckConverter Singleton = new FluffyMinMaxLengthCheckConverter();
    }
}
