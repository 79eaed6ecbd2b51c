/*
 * A batch of segments to translate between two languages with one set of credentials; results come
 * back in the order of Segments.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class TranslationRequest
{
    public required IReadOnlyList<TranslationSegment> Segments { get; init; }
    public required string SourceLanguage { get; init; }
    public required string TargetLanguage { get; init; }
    public required ProviderCredentials Credentials { get; init; }
}
