/*
 * Checks a JSON frame against the contract schema held in ContractSchema.Document and rejects it
 * unless it conforms exactly. Validate caps the size, parses the text, then hands the root to
 * Matches. Matches walks value and schema together recursively and handles a subset of JSON Schema
 * keywords: $ref, oneOf, allOf, type with its size and pattern limits, minimum, maximum, const and
 * enum. Any other keyword is ignored. A violation throws FormatException; malformed JSON throws
 * JsonException from the parser instead.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Rallalix.Contract;

/// <summary>Exact-schema validator that fail-closes unknown fields and out-of-range values.</summary>
public static class ContractValidation
{
    /// <summary>
    /// Returns normally only when the frame conforms.
    /// </summary>
    public static void Validate(string json)
    {
        // The cap is 1 << 20 = 1,048,576 UTF-8 bytes, not characters. For example, 600,000 'é'
        // characters take 1,200,000 bytes and are rejected.
        if (Encoding.UTF8.GetByteCount(json) > 1 << 20)
        { throw new FormatException("FRAME_TOO_LARGE"); }
        using var document = JsonDocument.Parse(json);
        if (!Matches(document.RootElement, ContractSchema.Document.RootElement))
        { throw new FormatException("INVALID_FRAME"); }
    }

    /// <summary>
    /// Strings compare ordinally. Numbers compare as doubles, so 1 equals 1.0. true and false match
    /// on kind alone, since the kind carries the value. Null, objects and arrays never compare
    /// equal.
    /// </summary>
    private static bool Equal(JsonElement value, JsonElement expected) => value.ValueKind == expected.ValueKind && (
        value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() == expected.GetString(),
            JsonValueKind.Number => value.TryGetDouble(out var left) && expected.TryGetDouble(out var right) && left == right,
            JsonValueKind.True or JsonValueKind.False => true,
            _ => false,
        });

    private static bool Matches(JsonElement value, JsonElement schema)
    {
        if (schema.TryGetProperty("$ref", out var reference))
        {
            // Drops the first 14 characters, the length of "#/definitions/", and resolves the rest
            // under the root's definitions. The return also skips any keywords beside $ref.
            var definition = reference.GetString()![14..];
            return Matches(value, ContractSchema.Document.RootElement.GetProperty("definitions").GetProperty(definition));
        }
        // Exactly one alternative must match; both zero matches and two matches fail.
        if (schema.TryGetProperty("oneOf", out var alternatives) && alternatives.EnumerateArray().Count(rule => Matches(value, rule)) != 1)
        { return false; }
        if (schema.TryGetProperty("allOf", out var conjunction) && !conjunction.EnumerateArray().All(rule => Matches(value, rule)))
        { return false; }
        if (schema.TryGetProperty("type", out var expectedType))
        {
            switch (expectedType.GetString())
            {
                // A schema of type object must carry properties, or GetProperty throws. Unlisted
                // keys fail only when additionalProperties is the literal false; otherwise they
                // pass unchecked.
                case "object": if (value.ValueKind != JsonValueKind.Object) { return false; } var properties = schema.GetProperty("properties"); if (schema.TryGetProperty("required", out var required) && required.EnumerateArray().Any(key => !value.TryGetProperty(key.GetString()!, out _))) { return false; } foreach (var property in value.EnumerateObject()) { if (properties.TryGetProperty(property.Name, out var subschema)) { if (!Matches(property.Value, subschema)) { return false; } } else if (schema.TryGetProperty("additionalProperties", out var allowed) && allowed.ValueKind == JsonValueKind.False) { return false; } } break;
                // Length counts Unicode scalar values, so an emoji stored as a surrogate pair
                // counts as 1. IsMatch succeeds on a match anywhere unless the pattern anchors
                // itself. A slow pattern throws RegexMatchTimeoutException after 100 ms.
                case "string": if (value.ValueKind != JsonValueKind.String) { return false; } var text = value.GetString()!; var length = text.EnumerateRunes().Count(); if (schema.TryGetProperty("minLength", out var minimumLength) && length < minimumLength.GetInt32()) { return false; } if (schema.TryGetProperty("maxLength", out var maximumLength) && length > maximumLength.GetInt32()) { return false; } if (schema.TryGetProperty("pattern", out var pattern) && !Regex.IsMatch(text, pattern.GetString()!, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) { return false; } break;
                // The item schema is required and is applied to every element.
                case "array": if (value.ValueKind != JsonValueKind.Array) { return false; } var items = value.GetArrayLength(); if (schema.TryGetProperty("minItems", out var minimumItems) && items < minimumItems.GetInt32()) { return false; } if (schema.TryGetProperty("maxItems", out var maximumItems) && items > maximumItems.GetInt32()) { return false; } var itemSchema = schema.GetProperty("items"); if (!value.EnumerateArray().All(item => Matches(item, itemSchema))) { return false; } break;
                case "boolean": if (value.ValueKind != JsonValueKind.False && value.ValueKind != JsonValueKind.True) { return false; } break;
                case "number":
                // For integer, 3.0 passes and 3.5 fails; non-finite values fail for both types.
                case "integer": if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number)) { return false; } if (expectedType.GetString() == "integer" && Math.Truncate(number) != number) { return false; } break;
                // An unrecognised type name fails closed.
                default: return false;
            }
        }
        // Bounds are inclusive and apply to any number, whether or not the schema names a type.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var numeric))
        {
            if (schema.TryGetProperty("minimum", out var minimum) && numeric < minimum.GetDouble()) { return false; }
            if (schema.TryGetProperty("maximum", out var maximum) && numeric > maximum.GetDouble()) { return false; }
        }
        if (schema.TryGetProperty("const", out var constant) && !Equal(value, constant)) { return false; }
        if (schema.TryGetProperty("enum", out var members) && !members.EnumerateArray().Any(option => Equal(value, option))) { return false; }
        return true;
    }
}
