/*
 * Translates content segments through the Google Cloud Translation v2 client, authenticating with
 * an API key read from the credentials. Clients are cached per key in a concurrent dictionary, and
 * every method that needs one goes through GetOrCreateClient, so repeated calls with the same key
 * reuse one client. TranslateAsync splits a request into an HTML group and a plain-text group,
 * sends each group as one batch and writes each result back at its segment's original position.
 * API failures become failed results, classified by HTTP status.
 */
using System.Collections.Concurrent;
using Google.Cloud.Translation.V2;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using TranslationResult = OptiLanguageMaster.Core.Models.TranslationResult;

namespace OptiLanguageMaster.Providers.Providers;

public sealed class GoogleTranslationProvider : ITranslationProvider
{
    /// <summary>
    /// Keyed by the raw API key. Nothing here removes entries, so one client stays alive for each
    /// distinct key the provider has seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, TranslationClient> _clients = new();

    public string ProviderId => "google";
    public string DisplayName => "Google Cloud Translation";
    public bool SupportsHtml => true;

    public IReadOnlyList<ProviderCredentialField> CredentialFields =>
    [
        new() { Key = "ApiKey", Label = "API Key", IsSecret = true, Placeholder = "Google Cloud Translation API key" }
    ];

    public async Task<IEnumerable<SupportedLanguage>> GetSupportedLanguagesAsync(
        ProviderCredentials credentials, CancellationToken ct)
    {
        try
        {
            var client = GetOrCreateClient(credentials);
            // The blocking ListLanguages call runs on the thread pool, and passing "en" asks for
            // language names in English. Any failure, including cancellation of the token, is
            // caught below and yields an empty list rather than an exception.
            var languages = await Task.Run(() => client.ListLanguages("en"), ct);
            return languages.Select(l => new SupportedLanguage
            {
                Code = l.Code,
                Name = l.Name ?? l.Code,
                SupportsSource = true,
                SupportsTarget = true
            });
        }
        catch
        {
            return Array.Empty<SupportedLanguage>();
        }
    }

    public Task<ProviderValidationResult> ValidateCredentialsAsync(
        ProviderCredentials credentials, CancellationToken ct)
    {
        try
        {
            // Runs synchronously and ignores the token. A problem reading the key, creating the
            // client or making the call lands in one of the two catches below, and both return the
            // exception message as a failure.
            var client = GetOrCreateClient(credentials);
            // ListLanguages is a lightweight call used only for credential validation
            client.ListLanguages();
            return Task.FromResult(ProviderValidationResult.Success());
        }
        catch (Google.GoogleApiException ex)
        {
            return Task.FromResult(ProviderValidationResult.Failure(ex.Message));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ProviderValidationResult.Failure(ex.Message));
        }
    }

    public async Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct)
    {
        // Sits before the try block, so an exception from reading the key or creating the client
        // reaches the caller instead of becoming a failed result.
        var client = GetOrCreateClient(request.Credentials);

        try
        {
            // Each slot is filled by exactly one of the two batches below. Example: segments
            // [Html, Plain, Html] give htmlIdx [0, 2] and plainIdx [1]; the HTML batch returns two
            // texts written to slots 0 and 2, and the plain batch returns one text for slot 1.
            var results = new string[request.Segments.Count];

            // Simple approach: collect HTML ones and plain text ones separately then reassemble
            var htmlIdx = new List<int>();
            var plainIdx = new List<int>();

            for (var i = 0; i < request.Segments.Count; i++)
            {
                // Any content type other than Html goes to the plain-text batch.
                if (request.Segments[i].ContentType == Core.Enums.SegmentContentType.Html)
                    htmlIdx.Add(i);
                else
                    plainIdx.Add(i);
            }

            if (htmlIdx.Count > 0)
            {
                var texts = htmlIdx.Select(i => request.Segments[i].Content).ToList();
                var translated = await Task.Run(
                    () => client.TranslateHtml(texts, request.TargetLanguage, request.SourceLanguage), ct);
                // Translations are matched to inputs by position: the j-th result goes to the j-th
                // collected index.
                for (var j = 0; j < htmlIdx.Count; j++)
                    results[htmlIdx[j]] = translated[j].TranslatedText;
            }

            if (plainIdx.Count > 0)
            {
                var texts = plainIdx.Select(i => request.Segments[i].Content).ToList();
                var translated = await Task.Run(
                    () => client.TranslateText(texts, request.TargetLanguage, request.SourceLanguage), ct);
                for (var j = 0; j < plainIdx.Count; j++)
                    results[plainIdx[j]] = translated[j].TranslatedText;
            }

            return TranslationResult.Success(ProviderId, results);
        }
        catch (Google.GoogleApiException ex) when ((int)ex.HttpStatusCode >= 500)
        {
            // The filters are checked in order. Any status of 500 or above is transient and uses
            // the numeric status as its code, so a 503 gives errorCode "503".
            return TranslationResult.Failure(ProviderId, ex.Message, isTransient: true, errorCode: ((int)ex.HttpStatusCode).ToString());
        }
        catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            return TranslationResult.Failure(ProviderId, ex.Message, isTransient: true, errorCode: "RATE_LIMITED");
        }
        catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized
                                                || ex.HttpStatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            return TranslationResult.Failure(ProviderId, ex.Message, isTransient: false, errorCode: "AUTH_FAILED");
        }
        catch (Exception ex)
        {
            // Every other exception, including API errors with other statuses such as 400, uses
            // the Failure defaults for transience and error code.
            return TranslationResult.Failure(ProviderId, ex.Message);
        }
    }

    private TranslationClient GetOrCreateClient(ProviderCredentials credentials)
    {
        var apiKey = credentials.GetRequired("ApiKey");
        // The same key string maps to the same cached client, and a client is created only when
        // the dictionary has no entry for that key. GOOGLE_TRANSLATE_BASE_URI, when set, points a
        // new client at another server, such as the stand-in in stubs/.
        return _clients.GetOrAdd(apiKey, key =>
            Environment.GetEnvironmentVariable("GOOGLE_TRANSLATE_BASE_URI") is { Length: > 0 } baseUri
                ? new TranslationClientBuilder { ApiKey = key, BaseUri = baseUri }.Build()
                : TranslationClient.CreateFromApiKey(key));
    }
}
