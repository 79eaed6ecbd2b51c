/*
 * The contract every translation provider implements: identity, the credential fields a host asks
 * for, and the three jobs of listing languages, checking credentials and translating segments.
 */
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

public interface ITranslationProvider
{
    string ProviderId { get; }
    string DisplayName { get; }
    bool SupportsHtml { get; }
    IReadOnlyList<ProviderCredentialField> CredentialFields { get; }

    Task<IEnumerable<SupportedLanguage>> GetSupportedLanguagesAsync(
        ProviderCredentials credentials, CancellationToken ct);

    Task<ProviderValidationResult> ValidateCredentialsAsync(
        ProviderCredentials credentials, CancellationToken ct);

    Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct);
}
