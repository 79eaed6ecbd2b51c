/*
 * The four outside-service providers as they are, against the stand-in: listing languages,
 * checking credentials, translating a mixed request, and the error paths their code maps.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Providers.Providers;

namespace OptiLanguageMaster.Providers.Tests;

public sealed class StandInProviderTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    public static TheoryData<string> ProviderIds => ["google", "modernmt", "openai", "smartling"];

    private ITranslationProvider Provider(string id) => id switch
    {
        "google" => new GoogleTranslationProvider(),
        "modernmt" => new ModernMtTranslationProvider(),
        "openai" => new OpenAiTranslationProvider(NullLogger<OpenAiTranslationProvider>.Instance),
        _ => new SmartlingTranslationProvider()
    };

    /// <summary>
    /// The values the stand-in accepts by default; a secret of "wrong" is refused.
    /// </summary>
    private ProviderCredentials Credentials(string id, string? secret = null) => new()
    {
        Values = id switch
        {
            "google" => new() { ["ApiKey"] = secret ?? "google-test-key" },
            "modernmt" => new() { ["ApiKey"] = secret ?? "modernmt-test-key", ["Endpoint"] = $"{standIn.BaseUrl}/translate" },
            "openai" => new() { ["ApiKey"] = secret ?? "openai-test-key" },
            _ => new()
            {
                ["UserIdentifier"] = "smartling-user",
                ["UserSecret"] = secret ?? "smartling-secret",
                ["ProjectId"] = "smartling-project"
            }
        }
    };

    [Fact]
    public async Task GoogleListsLanguagesWithNames()
    {
        var languages = await Provider("google").GetSupportedLanguagesAsync(Credentials("google"), default);

        Assert.Contains(languages, l => l is { Code: "fr", Name: "French" });
    }

    [Theory]
    [MemberData(nameof(ProviderIds))]
    public async Task ValidatesRightCredentialsAndRefusesWrongOnes(string id)
    {
        // A fresh provider for each, since Smartling reuses a cached token whatever the secret.
        Assert.True((await Provider(id).ValidateCredentialsAsync(Credentials(id), default)).IsValid);
        Assert.False((await Provider(id).ValidateCredentialsAsync(Credentials(id, "wrong"), default)).IsValid);
    }

    [Theory]
    [MemberData(nameof(ProviderIds))]
    public async Task TranslatesMixedRequestWithEachResultAtItsSegmentsPosition(string id)
    {
        var result = await Provider(id).TranslateAsync(MixedRequest.Create(Credentials(id)), default);

        // Smartling receives the target after its locale mapping.
        var tag = id == "smartling" ? "[fr-FR]" : "[fr]";
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal([$"<p>{tag} Hi <b>{tag} there</b></p>", $"{tag} Hello", $"<em>{tag} Bye</em>"], result.Translations);
    }

    [Fact]
    public async Task GoogleForbiddenGivesNonTransientAuthFailure()
    {
        var result = await Provider("google").TranslateAsync(MixedRequest.Create(Credentials("google", "wrong")), default);

        Assert.Equal(("AUTH_FAILED", false), (result.ErrorCode, result.IsTransient));
    }

    [Fact]
    public async Task GoogleTranslateThrowsWhenApiKeyIsMissing() =>
        await Assert.ThrowsAsync<KeyNotFoundException>(() =>
            Provider("google").TranslateAsync(MixedRequest.Create(new ProviderCredentials()), default));

    [Fact]
    public async Task ModernMtErrorObjectGivesFailureCarryingItsMessage()
    {
        var result = await Provider("modernmt").TranslateAsync(MixedRequest.Create(Credentials("modernmt", "wrong")), default);

        Assert.False(result.IsSuccess);
        Assert.Contains("Invalid API key.", result.ErrorMessage);
    }

    [Theory]
    [InlineData("openai")]
    [InlineData("smartling")]
    public async Task WrongKeyOrLoginGivesNonTransientTranslationFailure(string id)
    {
        var result = await Provider(id).TranslateAsync(MixedRequest.Create(Credentials(id, "wrong")), default);

        Assert.Equal((false, false), (result.IsSuccess, result.IsTransient));
    }
}
