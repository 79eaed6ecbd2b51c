/*
 * Acts as a passthrough provider: it needs no credentials, accepts any validation request and
 * returns each segment's content as its translation, in request order.
 */
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Providers.Providers;

/// <summary>
/// No-op provider used when no AI provider is configured.
/// Returns the source text unchanged and reports no supported languages.
/// </summary>
public sealed class NullTranslationProvider : ITranslationProvider
{
    public string ProviderId => "null";
    public string DisplayName => "None (passthrough)";
    public bool SupportsHtml => true;

    public IReadOnlyList<ProviderCredentialField> CredentialFields => [];

    public Task<IEnumerable<SupportedLanguage>> GetSupportedLanguagesAsync(
        ProviderCredentials credentials, CancellationToken ct)
        => Task.FromResult(Enumerable.Empty<SupportedLanguage>());

    /// <summary>
    /// Always succeeds, since there are no credentials to check.
    /// </summary>
    public Task<ProviderValidationResult> ValidateCredentialsAsync(
        ProviderCredentials credentials, CancellationToken ct)
        => Task.FromResult(ProviderValidationResult.Success());

    public Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct)
    {
        // Return the source text unchanged
        var translations = request.Segments.Select(s => s.Content).ToList();
        // The count and order match request.Segments, and HTML content passes through unchanged
        // whatever its content type.
        return Task.FromResult(TranslationResult.Success(ProviderId, translations));
    }
}
