/*
 * The outcome of a credential check: valid, or invalid with the reason.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class ProviderValidationResult
{
    public bool IsValid { get; private init; }
    public string? Message { get; private init; }

    public static ProviderValidationResult Success() => new() { IsValid = true };

    public static ProviderValidationResult Failure(string message) =>
        new() { IsValid = false, Message = message };
}
