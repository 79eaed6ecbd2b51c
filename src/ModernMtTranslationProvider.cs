/*
 * Translates content segments through the ModernMT REST API using plain HttpClient requests, POSTs
 * that the service reads as GETs, with one cached client per API key that carries the key as a
 * request header. TranslateAsync sends all plain-text segments in one batched request. It then
 * handles each HTML segment on its own: it extracts the text nodes with HtmlSegmentStripper,
 * translates them as a batch and reinserts the results. Every API call goes through CallApiAsync,
 * which builds the JSON body, parses the JSON reply and turns an error object into an exception.
 * The endpoint comes from an optional credential with a built-in default, and the language catalog
 * is a fixed list.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Html;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Providers.Providers;

/// <summary>
/// ModernMT AI translation provider.
/// Uses the public REST API directly; no third-party .NET SDK is required.
/// </summary>
public sealed class ModernMtTranslationProvider : ITranslationProvider
{
    /// <summary>
    /// One HttpClient per distinct API key, created by GetOrCreateClient and never removed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpClient> _clients = new();
    private const string DefaultApiUrl = "https://api.modernmt.com/translate";

    public string ProviderId => "modernmt";
    public string DisplayName => "ModernMT";
    public bool SupportsHtml => true;

    public IReadOnlyList<ProviderCredentialField> CredentialFields =>
    [
        new() { Key = "ApiKey",   Label = "API Key",      IsSecret = true,  Placeholder = "ModernMT API key" },
        new() { Key = "Endpoint", Label = "API Endpoint",  IsSecret = false, Placeholder = "Default: https://api.modernmt.com/translate" }
    ];

    /// <summary>
    /// TranslateAsync reads this key from the request credentials, and CallApiAsync forwards any
    /// non-blank value as the context_vector query parameter.
    /// </summary>
    public IReadOnlyList<ProviderCredentialField> ConfigurationFields =>
    [
        new()
        {
            Key = "ContextVector",
            Label = "Context vector (optional)",
            FieldType = "text",
            Placeholder = "Comma-separated context hints for domain adaptation"
        }
    ];

    /// <summary>
    /// Ignores both the credentials and the token and makes no network call. The same 22 entries
    /// come back each time, all marked usable as source and target.
    /// </summary>
    public Task<IEnumerable<SupportedLanguage>> GetSupportedLanguagesAsync(
        ProviderCredentials credentials, CancellationToken ct)
    {
        // A static representative subset of languages is provided for the catalog.
        IEnumerable<SupportedLanguage> langs =
        [
            new() { Code = "en",    Name = "English",             SupportsSource = true, SupportsTarget = true },
            new() { Code = "zh",    Name = "Chinese (Simplified)", SupportsSource = true, SupportsTarget = true },
            new() { Code = "zh-TW", Name = "Chinese (Traditional)",SupportsSource = true, SupportsTarget = true },
            new() { Code = "fr",    Name = "French",               SupportsSource = true, SupportsTarget = true },
            new() { Code = "es",    Name = "Spanish",              SupportsSource = true, SupportsTarget = true },
            new() { Code = "de",    Name = "German",               SupportsSource = true, SupportsTarget = true },
            new() { Code = "ja",    Name = "Japanese",             SupportsSource = true, SupportsTarget = true },
            new() { Code = "ko",    Name = "Korean",               SupportsSource = true, SupportsTarget = true },
            new() { Code = "ru",    Name = "Russian",              SupportsSource = true, SupportsTarget = true },
            new() { Code = "pt",    Name = "Portuguese",           SupportsSource = true, SupportsTarget = true },
            new() { Code = "it",    Name = "Italian",              SupportsSource = true, SupportsTarget = true },
            new() { Code = "ar",    Name = "Arabic",               SupportsSource = true, SupportsTarget = true },
            new() { Code = "nl",    Name = "Dutch",                SupportsSource = true, SupportsTarget = true },
            new() { Code = "pl",    Name = "Polish",               SupportsSource = true, SupportsTarget = true },
            new() { Code = "sv",    Name = "Swedish",              SupportsSource = true, SupportsTarget = true },
            new() { Code = "da",    Name = "Danish",               SupportsSource = true, SupportsTarget = true },
            new() { Code = "fi",    Name = "Finnish",              SupportsSource = true, SupportsTarget = true },
            new() { Code = "cs",    Name = "Czech",                SupportsSource = true, SupportsTarget = true },
            new() { Code = "ro",    Name = "Romanian",             SupportsSource = true, SupportsTarget = true },
            new() { Code = "hu",    Name = "Hungarian",            SupportsSource = true, SupportsTarget = true },
            new() { Code = "tr",    Name = "Turkish",              SupportsSource = true, SupportsTarget = true },
            new() { Code = "uk",    Name = "Ukrainian",            SupportsSource = true, SupportsTarget = true }
        ];
        return Task.FromResult(langs);
    }

    public async Task<ProviderValidationResult> ValidateCredentialsAsync(
        ProviderCredentials credentials, CancellationToken ct)
    {
        try
        {
            var client = GetOrCreateClient(credentials.GetRequired("ApiKey"));
            var url = GetEndpoint(credentials);
            // Send a minimal test translation to verify the API key
            var result = await CallApiAsync(client, ["Hello"], "en", "fr", null, url, ct);
            // Success needs exactly one translation back for the single input; the translated text
            // itself is not checked. A missing key, a network error or an API error object all
            // throw and are turned into a failure below.
            return result is { Length: 1 } ? ProviderValidationResult.Success() : ProviderValidationResult.Failure("Unexpected empty response from ModernMT API.");
        }
        catch (Exception ex)
        {
            return ProviderValidationResult.Failure(ex.Message);
        }
    }

    public async Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct)
    {
        // These reads and the client lookup sit outside the try, so any exception they raise
        // propagates to the caller.
        var apiKey = request.Credentials.GetRequired("ApiKey");
        var context = request.Credentials.Get("ContextVector");
        var apiUrl = GetEndpoint(request.Credentials);
        var client = GetOrCreateClient(apiKey);

        // Slots are filled only for PlainText and Html segments, each at its segment's original
        // index.
        var results = new string[request.Segments.Count];

        try
        {
            // ModernMT has no dedicated HTML endpoint.
            // For plain segments, use the batch API.
            // For HTML segments, strip tags → translate text nodes → reinsert (no placeholders).
            var plainIndices = new List<int>();

            for (var i = 0; i < request.Segments.Count; i++)
            {
                var seg = request.Segments[i];
                if (seg.ContentType == SegmentContentType.PlainText)
                    plainIndices.Add(i);
            }

            // Translate plain segments in a batch
            if (plainIndices.Count > 0)
            {
                var texts = plainIndices.Select(i => request.Segments[i].Content).ToArray();
                // All plain segments travel in one request, so their order in texts decides which
                // translation lands in which slot. For example, plainIndices [1, 3] map
                // translated[0] to slot 1 and translated[1] to slot 3.
                var translated = await CallApiAsync(client, texts, request.SourceLanguage, request.TargetLanguage, context, apiUrl, ct);
                // A count mismatch returns a failure straight away and discards any translations
                // already collected.
                if (translated.Length != texts.Length)
                    return TranslationResult.Failure(ProviderId, "ModernMT returned an unexpected number of results.");
                for (var j = 0; j < plainIndices.Count; j++)
                    results[plainIndices[j]] = translated[j];
            }

            // Translate HTML segments: strip tags → translate individually → reinsert text nodes
            for (var i = 0; i < request.Segments.Count; i++)
            {
                // HTML segments are translated after the plain batch, with one request per
                // segment.
                if (request.Segments[i].ContentType != SegmentContentType.Html) continue;

                var html = request.Segments[i].Content;
                var textNodes = await HtmlSegmentStripper.ExtractAsync(html);
                // With no text nodes there is nothing to translate, so the HTML is kept as it is
                // and no request is made.
                if (textNodes.Count == 0)
                {
                    results[i] = html;
                    continue;
                }

                var translated = await CallApiAsync(client, textNodes.ToArray(),
                    request.SourceLanguage, request.TargetLanguage, context, apiUrl, ct);
                // ReinsertAsync needs one translation per extracted text node, so any other count
                // fails the whole request.
                if (translated.Length != textNodes.Count)
                    return TranslationResult.Failure(ProviderId, "ModernMT returned an unexpected number of results for an HTML segment.");

                results[i] = await HtmlSegmentStripper.ReinsertAsync(html, translated);
            }

            return TranslationResult.Success(ProviderId, results);
        }
        catch (HttpRequestException ex)
        {
            // Connection-level failures from SendAsync, and error objects that come with a
            // rate-limit (429) or server-error (5xx) status, are marked transient.
            return TranslationResult.Failure(ProviderId, ex.Message, isTransient: true);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is still live is treated as the
            // 30-second HttpClient timeout. Cancellation requested by the caller fails this
            // filter, falls to the last catch and is returned as a failed result rather than
            // rethrown.
            return TranslationResult.Failure(ProviderId, "Request timed out: " + ex.Message, isTransient: true);
        }
        catch (Exception ex)
        {
            // Also catches the InvalidOperationException raised for an API error object and any
            // JSON parsing or missing-property error.
            return TranslationResult.Failure(ProviderId, ex.Message);
        }
    }

    private static string GetEndpoint(ProviderCredentials credentials)
    {
        // A blank or absent Endpoint value gives DefaultApiUrl. Otherwise trailing slashes are
        // removed, so a value ending in "/translate/" becomes one ending in "/translate".
        return credentials.Values.TryGetValue("Endpoint", out var ep) && !string.IsNullOrWhiteSpace(ep)
            ? ep.TrimEnd('/')
            : DefaultApiUrl;
    }

    private HttpClient GetOrCreateClient(string apiKey)
    {
        // Each client has a 30-second timeout and sends the key in the MMT-ApiKey header on every
        // request. Because the key is built into the client, a client is never shared between
        // keys.
        return _clients.GetOrAdd(apiKey, key =>
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.Add("MMT-ApiKey", key);
            return http;
        });
    }

    /// <summary>
    /// Sends one request for a batch of texts and returns the translation strings in the order
    /// the response lists them.
    /// </summary>
    private static async Task<string[]> CallApiAsync(
        HttpClient client,
        string[] texts,
        string source,
        string target,
        string? contextVector,
        string apiUrl,
        CancellationToken ct)
    {
        // The API reads a POST with X-HTTP-Method-Override: GET as the GET translate call, taking
        // its parameters from a JSON body, so a large batch is not bound by URL length limits.
        // Each text is one element of q. For example, source en, target fr and texts ["a b", "c"]
        // give {"source":"en","target":"fr","q":["a b","c"]}.
        var body = new Dictionary<string, object> { ["source"] = source, ["target"] = target, ["q"] = texts };
        // A null, empty or whitespace context vector is left out of the request entirely.
        if (!string.IsNullOrWhiteSpace(contextVector))
            body["context_vector"] = contextVector;

        using var request = new HttpRequestMessage(HttpMethod.Post, apiUrl) { Content = JsonContent.Create(body) };
        request.Headers.Add("X-HTTP-Method-Override", "GET");
        using var response = await client.SendAsync(request, ct);

        // Parse the JSON response — ModernMT returns 200 with {"data":{"translation":...}}
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // The body is parsed whatever the HTTP status. An error member in the body is what turns a
        // failed call into an exception carrying its type and message: HttpRequestException, which
        // TranslateAsync marks transient, with a 429 or 5xx status, else InvalidOperationException.
        var root = doc.RootElement;
        if (root.TryGetProperty("error", out var error))
        {
            var message = $"ModernMT error {error.GetProperty("type").GetString()}: {error.GetProperty("message").GetString()}";
            if ((int)response.StatusCode is 429 or >= 500)
                throw new HttpRequestException(message, null, response.StatusCode);
            throw new InvalidOperationException(message);
        }

        var data = root.GetProperty("data");
        // A single string is wrapped in a one-element array, so callers always get an array. A
        // null translation becomes an empty string in either shape.
        if (data.GetProperty("translation").ValueKind == JsonValueKind.String)
            return [data.GetProperty("translation").GetString() ?? ""];
        return data.GetProperty("translation").EnumerateArray()
            .Select(t => t.GetString() ?? "")
            .ToArray();
    }
}
