/*
 * Translates segments through a REST machine-translation endpoint after authenticating with a user
 * identifier and secret. TranslateAsync maps language codes to locales and gets a bearer token
 * from GetOrRefreshTokenAsync. It sends all plain-text segments in one batch, then handles each
 * HTML segment separately: extract its text spans, translate them, reinsert them into the markup.
 * Tokens sit in a per-instance cache keyed by user identifier, secret and project, used by
 * validation and translation; a 401 from the translate call evicts the entry. Results are placed
 * by segment index, so output order matches input order across content types.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Html;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Providers.Providers;

public sealed class SmartlingTranslationProvider : ITranslationProvider
{
    // SMARTLING_BASE_URL, when set, takes the place of the real service's address, for example to
    // reach the stand-in in stubs/.
    private static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("SMARTLING_BASE_URL") ?? "https://api.smartling.com";
    private const string AuthPath = "/auth-api/v2/authenticate";

    /// <summary>
    /// One client shared by all instances; the bearer header is set per request message, so
    /// concurrent calls with different tokens don't share headers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Smartling uses BCP 47 locale codes (e.g. "en-US", "zh-CN", "fr-FR").
    // Map common 2-letter codes to their most-likely Smartling equivalents.
    private static readonly Dictionary<string, string> LocaleMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"]    = "en-US",
            ["de"]    = "de-DE",
            ["fr"]    = "fr-FR",
            ["es"]    = "es-ES",
            ["it"]    = "it-IT",
            ["pt"]    = "pt-BR",
            ["nl"]    = "nl-NL",
            ["ru"]    = "ru-RU",
            ["ja"]    = "ja-JP",
            ["ko"]    = "ko-KR",
            ["zh"]    = "zh-CN",   // caller should pass zh-CN / zh-TW explicitly
            ["zh-CN"] = "zh-CN",
            ["zh-TW"] = "zh-TW",
            ["zh-HK"] = "zh-TW",
            ["ar"]    = "ar",
            ["pl"]    = "pl-PL",
            ["sv"]    = "sv-SE",
            ["da"]    = "da-DK",
            ["fi"]    = "fi-FI",
            ["cs"]    = "cs-CZ",
            ["ro"]    = "ro-RO",
            ["hu"]    = "hu-HU",
            ["tr"]    = "tr-TR",
            ["uk"]    = "uk-UA",
            ["he"]    = "he-IL",
            ["id"]    = "id-ID",
            ["vi"]    = "vi-VN",
            ["th"]    = "th-TH",
            ["bg"]    = "bg-BG",
        };

    /// <summary>
    /// Codes missing from LocaleMap pass through unchanged: "pt" becomes "pt-BR", but "pt-PT" is
    /// sent as is. Lookup ignores case, so "ZH-tw" maps to "zh-TW".
    /// </summary>
    private static string MapLocale(string code) =>
        LocaleMap.TryGetValue(code, out var mapped) ? mapped : code;

    /// <summary>
    /// Per-instance token cache; entries are overwritten on refresh and removed only after a 401
    /// during translation.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedToken> _tokens = new();

    public string ProviderId    => "smartling";
    public string DisplayName   => "Smartling";
    public bool SupportsHtml            => true;

    public IReadOnlyList<ProviderCredentialField> CredentialFields =>
    [
        new ProviderCredentialField
        {
            Key = "UserIdentifier",
            Label = "User Identifier",
            IsSecret = false,
            Placeholder = "Smartling API user identifier"
        },
        new ProviderCredentialField
        {
            Key = "UserSecret",
            Label = "User Secret",
            IsSecret = true,
            Placeholder = "Smartling API user secret"
        },
        new ProviderCredentialField
        {
            Key = "ProjectId",
            Label = "Project ID",
            IsSecret = false,
            Placeholder = "Smartling project UID"
        },
    ];

    /// <summary>
    /// Fixed list returned without contacting the service; credentials are not used. Every code
    /// here is either in LocaleMap or, like "pt-PT", passes through MapLocale unchanged.
    /// </summary>
    public Task<IEnumerable<SupportedLanguage>> GetSupportedLanguagesAsync(
        ProviderCredentials credentials, CancellationToken ct)
    {
        var langs = new[]
        {
            new SupportedLanguage { Code = "en",    Name = "English",               SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "zh",    Name = "Chinese (Simplified)",  SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "zh-TW", Name = "Chinese (Traditional)", SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "fr",    Name = "French",                SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "es",    Name = "Spanish",               SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "de",    Name = "German",                SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "ja",    Name = "Japanese",              SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "ko",    Name = "Korean",                SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "ru",    Name = "Russian",               SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "pt",    Name = "Portuguese (BR)",       SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "pt-PT", Name = "Portuguese (EU)",       SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "it",    Name = "Italian",               SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "ar",    Name = "Arabic",                SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "nl",    Name = "Dutch",                 SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "pl",    Name = "Polish",                SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "sv",    Name = "Swedish",               SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "da",    Name = "Danish",                SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "fi",    Name = "Finnish",               SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "cs",    Name = "Czech",                 SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "ro",    Name = "Romanian",              SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "hu",    Name = "Hungarian",             SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "tr",    Name = "Turkish",               SupportsSource = true, SupportsTarget = true },
            new SupportedLanguage { Code = "uk",    Name = "Ukrainian",             SupportsSource = true, SupportsTarget = true },
        };
        return Task.FromResult<IEnumerable<SupportedLanguage>>(langs);
    }

    public async Task<ProviderValidationResult> ValidateCredentialsAsync(
        ProviderCredentials credentials, CancellationToken ct)
    {
        try
        {
            // Succeeds when a token is still cached or a new one can be obtained; ProjectId is not
            // checked beyond forming the cache key.
            await GetOrRefreshTokenAsync(credentials, ct);
            return ProviderValidationResult.Success();
        }
        catch (Exception ex)
        {
            return ProviderValidationResult.Failure(ex.Message);
        }
    }

    public async Task<TranslationResult> TranslateAsync(
        TranslationRequest request, CancellationToken ct)
    {
        // Read before the try block, so anything GetRequired throws reaches the caller rather than
        // becoming a failure result.
        var projectId = request.Credentials.GetRequired("ProjectId");
        var srcLocale = MapLocale(request.SourceLanguage);
        var tgtLocale = MapLocale(request.TargetLanguage);

        // Slots are filled by original segment index from the two passes below.
        var results = new string[request.Segments.Count];

        try
        {
            // Authenticate before sending — required by Smartling MT API.
            var token = await GetOrRefreshTokenAsync(request.Credentials, ct);

            // Send plain-text segments as one batch.
            var plainIdx = request.Segments
                .Select((s, i) => (s, i))
                .Where(x => x.s.ContentType == SegmentContentType.PlainText)
                .Select(x => x.i)
                .ToList();

            // Skipped when there are no plain segments, so no empty batch is sent.
            if (plainIdx.Count > 0)
            {
                string[] plainTexts = plainIdx.Select(i => request.Segments[i].Content).ToArray();
                string[] translated = await CallMtApiAsync(
                    token, projectId, plainTexts, srcLocale, tgtLocale, ct);

                // Translations are written back by position: plainIdx [0, 2] sends translated[0]
                // to segment 0 and translated[1] to segment 2. If fewer translations come back
                // than were sent, the indexing throws and the general catch reports a
                // non-transient failure.
                for (int j = 0; j < plainIdx.Count; j++)
                    results[plainIdx[j]] = translated[j];
            }

            // HTML segments: strip tags client-side, send only the text spans, then reinsert.
            for (int i = 0; i < request.Segments.Count; i++)
            {
                // Each HTML segment costs its own MT call, since its extracted spans must come
                // back together for ReinsertAsync.
                if (request.Segments[i].ContentType != SegmentContentType.Html) continue;

                var html = request.Segments[i].Content;
                var textSegments = await HtmlSegmentStripper.ExtractAsync(html);

                if (textSegments.Count == 0)
                {
                    results[i] = html; // nothing translatable, pass through
                    continue;
                }

                string[] translated = await CallMtApiAsync(
                    token, projectId, textSegments.ToArray(), srcLocale, tgtLocale, ct);

                // Spans are handed back in response order, which CallMtApiAsync preserves.
                results[i] = await HtmlSegmentStripper.ReinsertAsync(html, translated);
            }

            return TranslationResult.Success(ProviderId, results);
        }
        catch (HttpRequestException ex)
        {
            // Network-level failures land here, and so do rate-limit (429) and server-error (5xx)
            // replies, which CallMtApiAsync throws as HttpRequestException so a retry can follow.
            // Other non-success statuses except 401 end in the general catch as non-transient.
            return TranslationResult.Failure(ProviderId, ex.Message, isTransient: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Stale token — evict and let the next run re-authenticate
            var key = CacheKey(request.Credentials);
            _tokens.TryRemove(key, out _);
            // Marked transient with errorCode AUTH_FAILED because a retry will authenticate
            // afresh.
            return TranslationResult.Failure(ProviderId, ex.Message, isTransient: true, errorCode: "AUTH_FAILED");
        }
        catch (Exception ex)
        {
            // Covers service error codes, unparsable JSON, missing properties and errors from the
            // HTML stripper, all reported as non-transient.
            return TranslationResult.Failure(ProviderId, ex.Message);
        }
    }

    // ── Auth ──────────────────────────────────────────────────────────────────

    private async Task<string> GetOrRefreshTokenAsync(
        ProviderCredentials credentials, CancellationToken ct)
    {
        var key = CacheKey(credentials);

        // Worked example: expiresIn 300 is stored as now+270, and the token is reused only while
        // that expiry is more than 30 s away, so it refreshes after about 240 s, 60 s before the
        // service's stated lifetime ends.
        if (_tokens.TryGetValue(key, out var cached) && cached.Expiry > DateTime.UtcNow.AddSeconds(30))
            return cached.Value;

        // Read only on a cache miss; the secret is part of the cache key, so a cached token is
        // returned only for the secret it was issued for.
        var identifier = credentials.GetRequired("UserIdentifier");
        var secret     = credentials.GetRequired("UserSecret");

        var body = new { userIdentifier = identifier, userSecret = secret };

        // The HTTP status is not checked here; a rejected login shows up as a missing accessToken
        // below, and a body lacking response.data throws from GetProperty.
        using var response = await Http.PostAsJsonAsync(
            $"{BaseUrl}{AuthPath}", body, ct);

        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);

        if (!doc.RootElement
                .GetProperty("response")
                .GetProperty("data")
                .TryGetProperty("accessToken", out var tokenEl))
        {
            // The full response body becomes the validation or translation error text.
            throw new InvalidOperationException($"Smartling auth failed: {json}");
        }

        var token       = tokenEl.GetString()!;
        // Falls back to 300 s when expiresIn is absent.
        var expiresIn   = doc.RootElement.GetProperty("response").GetProperty("data")
                             .TryGetProperty("expiresIn", out var expEl) ? expEl.GetInt32() : 300;

        // Concurrent refreshes for the same key may both authenticate; the last write wins.
        _tokens[key] = new CachedToken(token, DateTime.UtcNow.AddSeconds(expiresIn - 30));
        return token;
    }

    /// <summary>
    /// User U with secret S and project P gives "U|S|P", so a wrong secret never reuses the token
    /// that the right one obtained.
    /// </summary>
    private static string CacheKey(ProviderCredentials c) =>
        c.Get("UserIdentifier") + "|" + c.Get("UserSecret") + "|" + c.Get("ProjectId");

    // ── MT API call ───────────────────────────────────────────────────────────

    private static async Task<string[]> CallMtApiAsync(
        string accessToken,
        string projectId,
        string[] texts,
        string sourceLocale,
        string targetLocale,
        CancellationToken ct)
    {
        var url = $"{BaseUrl}/machine-translation-api/v2/mt/translate/text";

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Anonymous-type property names become the JSON field names, so projectId, sourceLocaleId,
        // targetLocaleId and strings (objects with a value field) must keep these exact names.
        req.Content = JsonContent.Create(new
        {
            projectId,
            sourceLocaleId = sourceLocale,
            targetLocaleId = targetLocale,
            strings        = texts.Select(t => new { value = t }).ToArray(),
        });

        using var response = await Http.SendAsync(req, ct);

        // Only 401 becomes UnauthorizedAccessException, which TranslateAsync treats as a stale
        // token and evicts.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Smartling token expired or invalid.");

        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);

        // Any code other than "SUCCESS", including a JSON null, throws with the raw body attached;
        // with a 429 or 5xx status as HttpRequestException, which TranslateAsync marks transient.
        var code = doc.RootElement.GetProperty("response").GetProperty("code").GetString();
        if (code != "SUCCESS")
        {
            var message = $"Smartling MT error ({code}): {json}";
            if ((int)response.StatusCode is 429 or >= 500)
                throw new HttpRequestException(message, null, response.StatusCode);
            throw new InvalidOperationException(message);
        }

        var results = doc.RootElement.GetProperty("response").GetProperty("data")
                         .GetProperty("results");

        // A result without a translation property, or with a null one, becomes an empty string, so
        // position j still corresponds to the j-th result returned.
        return results.EnumerateArray()
                      .Select(r => r.TryGetProperty("translation", out var t)
                          ? t.GetString() ?? string.Empty
                          : string.Empty)
                      .ToArray();
    }

    /// <summary>
    /// Expiry is stored already 30 s earlier than the service's stated lifetime.
    /// </summary>
    private sealed record CachedToken(string Value, DateTime Expiry);
}
