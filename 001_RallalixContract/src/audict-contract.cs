/*
 * Defines the JSON shapes of a message contract and the shared serializer settings used to write
 * them. Classes map properties to explicit JSON names, route some fields through per-property
 * converters that check lengths or values, and leave some nullable fields out of the output when
 * they are unset. Two union structs each hold one of two alternative forms. ToJson serializes a
 * ContractMessage with Converter.Settings and passes the resulting text to
 * ContractValidation.Validate before returning it.
 */
namespace Rallalix.Contract
{
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Collections.Generic;
    using System;
    using System.Linq;

    public class Durations
    {
        /// <summary>
        /// A converter attribute on a property takes precedence over converters in the options
        /// list, so AudioMs is always read and written through FluffyMinMaxValueCheckConverter.
        /// </summary>
        [JsonPropertyName("audioMs")]
        [JsonConverter(typeof(FluffyMinMaxValueCheckConverter))]
        public double AudioMs { get; set; }

        [JsonPropertyName("inferenceMs")]
        [JsonConverter(typeof(FluffyMinMaxValueCheckConverter))]
        public double InferenceMs { get; set; }
    }

    public class Screenshot
    {
        /// <summary>
        /// Data is read and written only through HilariousMinMaxLengthCheckConverter, ahead of any
        /// converter in the shared settings.
        /// </summary>
        [JsonPropertyName("data")]
        [JsonConverter(typeof(HilariousMinMaxLengthCheckConverter))]
        public string Data { get; set; }

        [JsonPropertyName("mimeType")]
        public MimeType MimeType { get; set; }
    }

    public class KeyState
    {
        [JsonPropertyName("cancelCount")]
        public long CancelCount { get; set; }

        [JsonPropertyName("cancelTimestamp")]
        public string CancelTimestamp { get; set; }

        [JsonPropertyName("hotkeyDown")]
        public bool HotkeyDown { get; set; }

        [JsonPropertyName("hotkeyTimestamp")]
        public string HotkeyTimestamp { get; set; }

        [JsonPropertyName("pressedKeys")]
        public List<long> PressedKeys { get; set; }
    }

    public class PermissionsClass
    {
        /// <summary>
        /// Accessibility has no ignore condition, so it is always written; the four nullable
        /// permissions below are left out of the JSON whenever they are null.
        /// </summary>
        [JsonPropertyName("accessibility")]
        public Schema7 Accessibility { get; set; }

        [JsonPropertyName("inputMonitoring")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema7? InputMonitoring { get; set; }

        [JsonPropertyName("microphone")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema7? Microphone { get; set; }

        [JsonPropertyName("postEvents")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema7? PostEvents { get; set; }

        [JsonPropertyName("screenCapture")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Schema7? ScreenCapture { get; set; }
    }

    public class Schema9
    {
        [JsonPropertyName("action")]
        public Schema10 Action { get; set; }

        /// <summary>
        /// A null key code is dropped from the written JSON, while Modifiers is always written,
        /// even when it is 0.
        /// </summary>
        [JsonPropertyName("keyCode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? KeyCode { get; set; }

        [JsonPropertyName("modifiers")]
        public long Modifiers { get; set; }

        [JsonPropertyName("trigger")]
        public Trigger Trigger { get; set; }
    }

    public class Schema30
    {
        [JsonPropertyName("keyCode")]
        public long KeyCode { get; set; }

        [JsonPropertyName("modifiers")]
        public long Modifiers { get; set; }
    }

    /// <summary>
    /// Each implicit conversion fills one field and leaves the other null, so a value built through
    /// them has at most one field set.
    /// </summary>
    public struct PermissionsUnion
    {
        public PermissionsClass PermissionsClass;
        public List<Schema33> StringArray;

        public static implicit operator PermissionsUnion(PermissionsClass PermissionsClass) => new PermissionsUnion { PermissionsClass = PermissionsClass };
        public static implicit operator PermissionsUnion(List<Schema33> StringArray) => new PermissionsUnion { StringArray = StringArray };
    }

    public struct ScreenCapture
    {
        /// <summary>
        /// A bool fills only Bool and a Schema7 fills only Enum, and the unused alternative stays
        /// null.
        /// </summary>
        public bool? Bool;
        public Schema7? Enum;

        public static implicit operator ScreenCapture(bool Bool) => new ScreenCapture { Bool = Bool };
        public static implicit operator ScreenCapture(Schema7 Enum) => new ScreenCapture { Enum = Enum };
    }

    public static class Serialize
    {
        public static string ToJson(this ContractMessage self)
        {
            // The finished text, not the object, is handed to validation, and it is returned only
            // after Validate has been called on it.
            var result = JsonSerializer.Serialize(self, Converter.Settings);
            ContractValidation.Validate(result);
            return result;
        }
    }

    internal static class Converter
    {
        /// <summary>
        /// General defaults give case-sensitive property matching and no naming policy, so JSON
        /// names come only from the JsonPropertyName attributes. For each type, the serializer uses
        /// the first converter in this list whose CanConvert accepts it.
        /// </summary>
        public static readonly JsonSerializerOptions Settings = new(JsonSerializerDefaults.General)
        {
            Converters =
            {
                new IntegerConverter(),
                MessageTypeConverter.Singleton,
                Schema7Converter.Singleton,
                Schema24Converter.Singleton,
                ConfigurationConverter.Singleton,
                BrowserStatusConverter.Singleton,
                CaptureFailureConverter.Singleton,
                CommandConverter.Singleton,
                InferenceEngineConverter.Singleton,
                MimeTypeConverter.Singleton,
                Schema22StatusConverter.Singleton,
                FieldStatusConverter.Singleton,
                KindConverter.Singleton,
                ModeConverter.Singleton,
                PermissionsUnionConverter.Singleton,
                Schema33Converter.Singleton,
                PlatformConverter.Singleton,
                ReasonConverter.Singleton,
                ResultConverter.Singleton,
                RoutingConverter.Singleton,
                ScreenCaptureConverter.Singleton,
                Schema10Converter.Singleton,
                TriggerConverter.Singleton,
                StageConverter.Singleton,
                StateConverter.Singleton,
                ReasonUnionConverter.Singleton,
                new DateOnlyConverter(),
                new TimeOnlyConverter(),
                IsoDateTimeOffsetConverter.Singleton
            },
        };
    }

    /// <summary>
    /// Accepts a string only when its count of Unicode scalar values (runes) is between 1 and 256
    /// inclusive, and reads and writes use the same check. Because a surrogate pair counts once,
    /// 256 emoji (512 chars) pass, and an empty string fails.
    /// </summary>
    internal class PurpleMinMaxLengthCheckConverter : JsonConverter<string>
    {
        public override bool CanConvert(Type t) => t == typeof(string);

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = reader.GetString();
            if (value.EnumerateRunes().Count() >= 1 && value.EnumerateRunes().Count() <= 256)
            {
                return value;
            }
            throw new Exception("Cannot unmarshal type string");
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            if (value.EnumerateRunes().Count() >= 1 && value.EnumerateRunes().Count() <= 256)
            {
                // The value is written back through the serializer with the same options rather
                // than directly.
                JsonSerializer.Serialize(writer, value, options);
                return;
            }
            throw new Exception("Cannot marshal type string");
        }

        /// <summary>
        /// The converter holds no state, so this single instance can be shared.
        /// </summary>
        public static readonly PurpleMinMaxLengthCheckConverter Singleton = new();
    }
}
