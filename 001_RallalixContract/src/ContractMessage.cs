namespace Rallalix.Contract;

using System.Text.Json;
using System.Text.Json.Serialization;

public class ContractMessage
{
    /// <summary>
    /// Both string ids share one converter, so the same length bounds apply to HelperInstanceId and
    /// RequestId.
    /// </summary>
    [JsonPropertyName("helperInstanceId")]
    [JsonConverter(typeof(PurpleMinMaxLengthCheckConverter))]
    public string HelperInstanceId { get; set; }

    [JsonPropertyName("messageType")]
    public MessageType MessageType { get; set; }

    [JsonPropertyName("payload")]
    public Schema Payload { get; set; }

    [JsonPropertyName("protocolVersion")]
    public double ProtocolVersion { get; set; }

    /// <summary>
    /// Left out of written JSON when null, so an absent request id round-trips as absent.
    /// </summary>
    [JsonPropertyName("requestId")]
    [JsonConverter(typeof(PurpleMinMaxLengthCheckConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RequestId { get; set; }

    public static ContractMessage FromJson(string json)
    {
        // Validation runs on the raw text first, so a line that fails it is never deserialized.
        ContractValidation.Validate(json);
        return JsonSerializer.Deserialize<ContractMessage>(json, Converter.Settings);
    }
}
