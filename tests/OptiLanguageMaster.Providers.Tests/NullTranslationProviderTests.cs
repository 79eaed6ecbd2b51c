/*
 * The passthrough provider: what goes in comes back, in order, and any credentials pass.
 */
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Providers.Providers;

namespace OptiLanguageMaster.Providers.Tests;

public sealed class NullTranslationProviderTests
{
    [Fact]
    public async Task ReturnsMixedSegmentsUnchangedInOrderAndAcceptsAnyCredentials()
    {
        var provider = new NullTranslationProvider();
        // The key and value are arbitrary; validation is expected to pass whatever they are.
        var credentials = new ProviderCredentials { Values = { ["ApiKey"] = "anything" } };

        var result = await provider.TranslateAsync(MixedRequest.Create(credentials), default);
        var validation = await provider.ValidateCredentialsAsync(credentials, default);

        Assert.True(result.IsSuccess);
        // The result is compared with the raw texts, so HTML segments must come back with their
        // tags exactly as sent.
        Assert.Equal(MixedRequest.Texts, result.Translations);
        Assert.True(validation.IsValid);
    }
}

/// <summary>
/// The [HTML, plain, HTML] request that every provider's translation test sends.
/// </summary>
internal static class MixedRequest
{
    /// <summary>
    /// The first and third texts start with '&lt;' and become HTML segments; the middle one is
    /// plain text.
    /// </summary>
    public static readonly string[] Texts = ["<p>Hi <b>there</b></p>", "Hello", "<em>Bye</em>"];

    /// <summary>
    /// This uses the same leading-'&lt;' rule as the console example, with en to fr unless stated.
    /// </summary>
    public static TranslationRequest Create(
        ProviderCredentials credentials, string source = "en", string target = "fr") => new()
    {
        Segments = [.. Texts.Select(t => new TranslationSegment
        {
            Content = t,
            ContentType = t.StartsWith('<') ? SegmentContentType.Html : SegmentContentType.PlainText
        })],
        SourceLanguage = source,
        TargetLanguage = target,
        Credentials = credentials
    };
}
