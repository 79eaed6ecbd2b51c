/*
 * The outcome of a translation request: either one translation per segment, in segment order, or
 * an error with whether a retry may help and an optional machine-readable code.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class TranslationResult
{
    public required string ProviderId { get; init; }
    public bool IsSuccess { get; private init; }
    public IReadOnlyList<string> Translations { get; private init; } = [];
    public string? ErrorMessage { get; private init; }
    public bool IsTransient { get; private init; }
    public string? ErrorCode { get; private init; }

    public static TranslationResult Success(string providerId, IEnumerable<string> translations) =>
        new() { ProviderId = providerId, IsSuccess = true, Translations = [.. translations] };

    public static TranslationResult Failure(
        string providerId, string errorMessage, bool isTransient = false, string? errorCode = null) =>
        new()
        {
            ProviderId = providerId,
            ErrorMessage = errorMessage,
            IsTransient = isTransient,
            ErrorCode = errorCode
        };
}
