/*
 * One language a provider offers, and whether it can be translated from, to, or both.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class SupportedLanguage
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public bool SupportsSource { get; init; }
    public bool SupportsTarget { get; init; }
}
