/*
 * Describes one value a host asks the user for on a provider's behalf; the optional number bounds
 * apply to fields whose FieldType is "number".
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class ProviderCredentialField
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public bool IsSecret { get; init; }
    public string? Placeholder { get; init; }
    public string? FieldType { get; init; }
    public string? DefaultValue { get; init; }
    public decimal? Min { get; init; }
    public decimal? Max { get; init; }
    public decimal? Step { get; init; }
}
