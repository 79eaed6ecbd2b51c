/*
 * The key-value bag a provider reads its credentials and settings from.
 */
namespace OptiLanguageMaster.Core.Models;

public sealed class ProviderCredentials
{
    public Dictionary<string, string> Values { get; init; } = [];

    public string? Get(string key) => Values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Throws when the key is absent, naming it, so the message tells the user what to supply.
    /// </summary>
    public string GetRequired(string key) =>
        Get(key) ?? throw new KeyNotFoundException($"Required credential '{key}' is missing.");
}
