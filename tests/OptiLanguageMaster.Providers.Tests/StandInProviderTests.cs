/*
 * The four outside-service providers as they are, against the stand-in: listing languages,
 * checking credentials, translating a mixed request, and the error paths their code maps.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Providers.Providers;

namespace OptiLanguageMaster.Providers.Tests;

/// <summary>
/// The fixture sets the base-address environment variables before any test runs, and each call to
/// Provider builds a new instance.
/// </summary>
public sealed class StandInProviderTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// The passthrough provider is left out because it calls no outside service.
    /// </summary>
    public static TheoryData<string> ProviderIds => ["google", "modernmt", "openai", "smartling"];

    /// <summary>
    /// The default branch serves "smartling" and any other id.
    /// </summary>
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
        // One provider for both, so a token cached for the right secret must not pass the wrong one.
        var provider = Provider(id);
        // The right credentials go first, so any token or client the provider keeps from them is
        // there when the wrong secret is tried.
        Assert.True((await provider.ValidateCredentialsAsync(Credentials(id), default)).IsValid);
        Assert.False((await provider.ValidateCredentialsAsync(Credentials(id, "wrong"), default)).IsValid);
    }

    [Theory]
    [MemberData(nameof(ProviderIds))]
    public async Task TranslatesMixedRequestWithEachResultAtItsSegmentsPosition(string id)
    {
        var result = await Provider(id).TranslateAsync(MixedRequest.Create(Credentials(id)), default);

        // Smartling receives the target after its locale mapping.
        var tag = id == "smartling" ? "[fr-FR]" : "[fr]";
        // The error message is shown if the call failed.
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal([$"<p>{tag} Hi <b>{tag} there</b></p>", $"{tag} Hello", $"<em>{tag} Bye</em>"], result.Translations);
    }

    [Fact]
    public async Task GoogleForbiddenGivesNonTransientAuthFailure()
    {
        var result = await Provider("google").TranslateAsync(MixedRequest.Create(Credentials("google", "wrong")), default);

        Assert.Equal(("AUTH_FAILED", false), (result.ErrorCode, result.IsTransient));
    }

    /// <summary>
    /// A missing ApiKey throws instead of giving a failure result, the case the console example
    /// catches.
    /// </summary>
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

    [Fact]
    public async Task ModernMtTranslatesTextTooLongForAUrl()
    {
        var text = string.Concat(Enumerable.Repeat("word ", 3000));
        var request = new TranslationRequest
        {
            Segments = [new TranslationSegment { Content = text, ContentType = SegmentContentType.PlainText }],
            SourceLanguage = "en",
            TargetLanguage = "fr",
            Credentials = Credentials("modernmt")
        };

        var result = await Provider("modernmt").TranslateAsync(request, default);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // The text starts with a word, so the tag goes once at the start and the trailing space is
        // kept.
        Assert.Equal([$"[fr] {text}"], result.Translations);
    }

    [Fact]
    public async Task ModernMtRateLimitErrorObjectGivesTransientFailure()
    {
        // A one-route server of the test's own, since the stand-in never answers 429.
        await using var busy = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // Map answers every method, always with 429 and a ModernMT-shaped error object.
        busy.Map("/translate", () => Results.Json(
            new { status = 429, error = new { type = "TooManyRequestsException", message = "Slow down." } }, statusCode: 429));
        await busy.StartAsync();
        var credentials = Credentials("modernmt");
        credentials.Values["Endpoint"] = $"{busy.Urls.Single()}/translate";

        var result = await Provider("modernmt").TranslateAsync(MixedRequest.Create(credentials), default);

        Assert.Equal((false, true), (result.IsSuccess, result.IsTransient));
    }

    [Theory]
    [InlineData("openai")]
    [InlineData("smartling")]
    public async Task WrongKeyOrLoginGivesNonTransientTranslationFailure(string id)
    {
        // OpenAI gets 401 for the key, and Smartling's login is refused with 401; both are
        // expected to be non-transient.
        var result = await Provider(id).TranslateAsync(MixedRequest.Create(Credentials(id, "wrong")), default);

        Assert.Equal((false, false), (result.IsSuccess, result.IsTransient));
    }
}
