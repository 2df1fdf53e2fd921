using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rallalix.Contract
{
    /// <summary>
    /// Reads an object as PermissionsClass and an array as a Schema33 list, and writes whichever of
    /// the two fields is set. Any other token throws.
    /// </summary>
    internal class PermissionsUnionConverter : JsonConverter<PermissionsUnion>
    {
        public override bool CanConvert(Type t) => t == typeof(PermissionsUnion);

        public override PermissionsUnion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                    // Deserialize consumes the whole object or array and leaves the reader on its
                    // closing token, as a converter's Read must.
                    return new PermissionsUnion { PermissionsClass = JsonSerializer.Deserialize<PermissionsClass>(ref reader, options) };
                case JsonTokenType.StartArray:
                    return new PermissionsUnion { StringArray = JsonSerializer.Deserialize<List<Schema33>>(ref reader, options) };
            }
            throw new Exception("Cannot unmarshal type PermissionsUnion");
        }

        public override void Write(Utf8JsonWriter writer, PermissionsUnion value, JsonSerializerOptions options)
        {
            // When both fields are set, PermissionsClass wins and the array is never written.
            if (value.PermissionsClass != null)
            {
                JsonSerializer.Serialize(writer, value.PermissionsClass, options);
                return;
            }
            if (value.StringArray != null)
            {
                JsonSerializer.Serialize(writer, value.StringArray, options);
                return;
            }
            // A default PermissionsUnion, with neither field set, cannot be written.
            throw new Exception("Cannot marshal type PermissionsUnion");
        }

        public static readonly PermissionsUnionConverter Singleton = new PermissionsUnionConverter();
    }

    /// <summary>
    /// Reads true or false as Bool and a string as Schema7, and writes whichever is set.
    /// </summary>
    internal class ScreenCaptureConverter : JsonConverter<ScreenCapture>
    {
        public override bool CanConvert(Type t) => t == typeof(ScreenCapture);

        public override ScreenCapture Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.True:
                case JsonTokenType.False:
                    return new ScreenCapture { Bool = reader.GetBoolean() };
                case JsonTokenType.String:
                    // Delegating to Schema7Converter keeps the string form on the same mapping as
                    // plain Schema7 members.
                    return new ScreenCapture { Enum = Schema7Converter.Singleton.Read(ref reader, typeof(Schema7), options) };
            }
            throw new Exception("Cannot unmarshal type ScreenCapture");
        }

        public override void Write(Utf8JsonWriter writer, ScreenCapture value, JsonSerializerOptions options)
        {
            // Bool is checked first, so it wins if both are set.
            if (value.Bool != null)
            {
                JsonSerializer.Serialize(writer, value.Bool.Value, options);
                return;
            }
            if (value.Enum != null)
            {
                Schema7Converter.Singleton.Write(writer, value.Enum.Value, options);
                return;
            }
            throw new Exception("Cannot marshal type ScreenCapture");
        }

        public static readonly ScreenCaptureConverter Singleton = new ScreenCaptureConverter();
    }

    /// <summary>
    /// Reads a string as Reason and a number as an integer (through IntegerConverter's rules), and
    /// writes whichever is set.
    /// </summary>
    internal class ReasonUnionConverter : JsonConverter<ReasonUnion>
    {
        public override bool CanConvert(Type t) => t == typeof(ReasonUnion);

        public override ReasonUnion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return new ReasonUnion { Enum = ReasonConverter.Singleton.Read(ref reader, typeof(Reason), options) };
                case JsonTokenType.Number:
                    // Read through the options, so a long converter registered there decides how
                    // the number is parsed.
                    return new ReasonUnion { Integer = JsonSerializer.Deserialize<long>(ref reader, options) };
            }
            // Booleans, objects and arrays end here. For a nullable ReasonUnion member, a JSON
            // null is handled before this converter runs.
            throw new Exception("Cannot unmarshal type ReasonUnion");
        }

        public override void Write(Utf8JsonWriter writer, ReasonUnion value, JsonSerializerOptions options)
        {
            if (value.Enum != null)
            {
                ReasonConverter.Singleton.Write(writer, value.Enum.Value, options);
                return;
            }
            if (value.Integer != null)
            {
                // Written directly, bypassing any converter in the options, unlike the read path
                // above.
                writer.WriteNumberValue(value.Integer.Value);
                return;
            }
            throw new Exception("Cannot marshal type ReasonUnion");
        }

        public static readonly ReasonUnionConverter Singleton = new ReasonUnionConverter();
    }

    /// <summary>
    /// Passes a duration in milliseconds through only if it is finite and from 0 to 86,400,000 (one
    /// day), on both read and write.
    /// </summary>
    internal class FluffyMinMaxValueCheckConverter : JsonConverter<double>
    {
        public override bool CanConvert(Type t) => t == typeof(double);

        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetDouble();
            // Both bounds are inclusive: 86,400,000 = 24 × 60 × 60 × 1000 passes, while
            // 86,400,000.5 fails. GetDouble has already thrown on a non-number token.
            if (value >= 0 && value <= 86400000)
            {
                return value;
            }
            throw new Exception("Cannot unmarshal type double");
        }

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // NaN fails both comparisons, so it is refused like an out-of-range value.
            if (value >= 0 && value <= 86400000)
            {
                writer.WriteNumberValue(value);
                return;
            }
            throw new Exception("Cannot marshal type double");
        }

        public static readonly FluffyMinMaxValueCheckConverter Singleton = new FluffyMinMaxValueCheckConverter();
    }

    /// <summary>
    /// Passes strings through only if they are 1 to 1,000,000 Unicode scalar values long, on both
    /// read and write, so a base64 image always fits in a 1 MiB frame.
    /// </summary>
    internal class HilariousMinMaxLengthCheckConverter : JsonConverter<string>
    {
        public override bool CanConvert(Type t) => t == typeof(string);

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetString();
            // Runes count Unicode scalar values, so a surrogate pair counts as one. An empty
            // string fails the lower bound. 1,000,000 ASCII base64 characters are 1,000,000 bytes,
            // under the 1,048,576 of a MiB.
            if (value.EnumerateRunes().Count() >= 1 && value.EnumerateRunes().Count() <= 1000000)
            {
                return value;
            }
            throw new Exception("Cannot unmarshal type string");
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            if (value.EnumerateRunes().Count() >= 1 && value.EnumerateRunes().Count() <= 1000000)
            {
                JsonSerializer.Serialize(writer, value, options);
                return;
            }
            throw new Exception("Cannot marshal type string");
        }

        public static readonly HilariousMinMaxLengthCheckConverter Singleton = new HilariousMinMaxLengthCheckConverter();
    }

    /// <summary>
    /// Dates as ISO 8601 "yyyy-MM-dd".
    /// </summary>
    public class DateOnlyConverter : JsonConverter<DateOnly>
    {
        private const string Format = "yyyy-MM-dd";

        /// <summary>
        /// A JSON null reaches this converter because DateOnly is a non-nullable value type, and
        /// ParseExact then throws on it.
        /// </summary>
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => DateOnly.ParseExact(reader.GetString()!, Format, CultureInfo.InvariantCulture);

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Times of day as ISO 8601 "HH:mm:ss" with optional fractions of a second.
    /// </summary>
    public class TimeOnlyConverter : JsonConverter<TimeOnly>
    {
        /// <summary>
        /// F digits drop trailing zeros, and drop the dot too when all are zero. Noon writes
        /// "12:00:00" and half a second later writes "12:00:00.5". ParseExact accepts both, but not
        /// "12:00" without seconds.
        /// </summary>
        private const string Format = "HH:mm:ss.FFFFFFF";

        public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => TimeOnly.ParseExact(reader.GetString()!, Format, CultureInfo.InvariantCulture);

        public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Points in time as ISO 8601 with their offset, such as "2024-05-01T12:30:00+02:00".
    /// </summary>
    internal class IsoDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        private const string Format = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK";

        public override bool CanConvert(Type t) => t == typeof(DateTimeOffset);

        /// <summary>
        /// Reading uses Parse, not ParseExact with Format, so it accepts more forms than Write
        /// produces.
        /// </summary>
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => DateTimeOffset.Parse(reader.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));

        public static readonly IsoDateTimeOffsetConverter Singleton = new IsoDateTimeOffsetConverter();
    }
}
