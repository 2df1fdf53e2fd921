namespace Rallalix.Contract;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class IntegerConverter : JsonConverter<long> {
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // Rejects non-numbers, fractions and values beyond ±(2^53−1), the range where a double
        // holds every integer exactly; 3.0 passes, 3.5 fails.
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetDouble(out double value)
            || !double.IsFinite(value) || Math.Truncate(value) != value
            || value < -9007199254740991 || value > 9007199254740991d)
            throw new JsonException("INVALID_INTEGER");
        return checked((long)value);
    }
    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options) {
        writer.WriteNumberValue(value);
    }
}
