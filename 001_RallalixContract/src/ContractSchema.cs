namespace Rallalix.Contract;

using System.Text.Json;

/// <summary>
/// The JSON schema that ContractValidation walks, shipped inside the library as contract.schema.json.
/// </summary>
public static class ContractSchema
{
    public static readonly JsonDocument Document = JsonDocument.Parse(
        typeof(ContractSchema).Assembly.GetManifestResourceStream("contract.schema.json")!);
}
