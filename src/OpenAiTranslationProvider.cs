/*
 * Translates segments one at a time through a chat-completion model. The system prompt is built
 * from the language pair, an HTML-preservation block and optional custom instructions.
 * TranslateAsync takes a ChatClient from a cache shared across calls and keyed by API key and
 * model. It then awaits TranslateSegmentAsync for each segment in order and collects the outputs
 * by position. HTML output is checked against the source structure and rejected on mismatch. Every
 * exception becomes a failure result, marked transient only when its message passes IsTransient.
 */
using System.ClientModel;
using System.Collections.Concurrent;
using OpenAI;
using OpenAI.Chat;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Html;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using Microsoft.Extensions.Logging;

namespace OptiLanguageMaster.Providers.Providers;

public sealed class OpenAiTranslationProvider : ITranslationProvider
{
    /// <summary>
    /// Fallback model whenever Get("Model") returns null, used alike in validation, translation and
    /// client caching.
    /// </summary>
    private const string DefaultModel = "gpt-4o";

    private readonly ILogger<OpenAiTranslationProvider> _logger;
    /// <summary>
    /// Chat clients reused across requests, one entry per distinct API key and model pair; entries
    /// are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChatClient> _clients = new();

    public OpenAiTranslationProvider(ILogger<OpenAiTranslationProvider> logger)
    {
        _logger = logger;
    }

    public string ProviderId => "openai";
    public string DisplayName => "OpenAI";
    public bool SupportsHtml => true;
    /// <summary>
    /// False because TranslateAsync issues one completion request per segment.
    /// </summary>
    public bool SupportsBatching => false;

    public IReadOnlyList<ProviderCredentialField> CredentialFields =>
    [
        new ProviderCredentialField
        {
            Key = "ApiKey",
            Label = "API Key",
            IsSecret = true,
            Placeholder = "sk-..."
        },
        new ProviderCredentialField
        {
            Key = "Model",
            Label = "Model",
            IsSecret = false,
            Placeholder = "Default: gpt-4o"
        }
    ];

    /// <summary>
    /// These values are read at translation time from request.Credentials, the same bag that holds
    /// CredentialFields; Min and Max here match the clamp in TranslateSegmentAsync.
    /// </summary>
    public IReadOnlyList<ProviderCredentialField> ConfigurationFields =>
    [
        new ProviderCredentialField
        {
            Key = "CustomInstructions",
            Label = "Custom instructions",
            FieldType = "textarea",
            Placeholder = "Additional guidance for the model — e.g. 'Use formal British English', 'Preserve brand names unchanged', 'Maintain a friendly tone'."
        },
        new ProviderCredentialField
        {
            Key = "Temperature",
            Label = "Temperature",
            FieldType = "number",
            DefaultValue = "0.2",
            Min = 0m,
            Max = 2m,
            Step = 0.1m,
            Placeholder = "0.0 – 2.0 (default 0.2; lower = more deterministic)"
        }
    ];

    /// <summary>
    /// Returns an empty sequence, so this provider offers no language codes of its own.
    /// </summary>
    public Task<IEnumerable<SupportedLanguage>> GetSupportedLanguagesAsync(
        ProviderCredentials credentials, CancellationToken ct) =>
        Task.FromResult(Enumerable.Empty<SupportedLanguage>());

    public async Task<ProviderValidationResult> ValidateCredentialsAsync(
        ProviderCredentials credentials, CancellationToken ct)
    {
        var model = credentials.Get("Model") ?? DefaultModel;
        _logger.LogDebug("OpenAI: validating credentials with model '{Model}'", model);
        try
        {
            // A minimal one-message completion proves the key and model work together; any
            // exception, including an unknown model name, becomes a failure carrying the exception
            // message.
            var client = GetOrCreateChatClient(credentials);
            await client.CompleteChatAsync([new SystemChatMessage("ping")], cancellationToken: ct);
            _logger.LogInformation("OpenAI: credential validation succeeded (model: {Model})", model);
            return ProviderValidationResult.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OpenAI: credential validation failed (model: {Model})", model);
            return ProviderValidationResult.Failure(ex.Message);
        }
    }

    public async Task<TranslationResult> TranslateAsync(
        TranslationRequest request, CancellationToken ct)
    {
        var model = request.Credentials.Get("Model") ?? DefaultModel;
        _logger.LogDebug(
            "OpenAI: translating {Count} segment(s) {Src}→{Tgt} with model '{Model}'",
            request.Segments.Count, request.SourceLanguage, request.TargetLanguage, model);

        var results = new List<string>(request.Segments.Count);

        try
        {
            // Inside the try, so a missing API key ends as a failure result like any other error.
            var client = GetOrCreateChatClient(request.Credentials);

            // Segments are sent sequentially; the first failing segment ends the loop, and
            // translations already gathered are discarded in favour of a failure result.
            foreach (var segment in request.Segments)
            {
                var translated = await TranslateSegmentAsync(client, segment, request, ct);
                results.Add(translated);
            }

            _logger.LogDebug(
                "OpenAI: translation completed successfully ({Count} segment(s))", results.Count);
            return TranslationResult.Success(ProviderId, results);
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            // Flagged transient so a caller can retry; the decision rests only on the exception
            // message text.
            _logger.LogWarning(ex,
                "OpenAI: transient error during translation ({Src}→{Tgt})",
                request.SourceLanguage, request.TargetLanguage);
            return TranslationResult.Failure(ProviderId, ex.Message, isTransient: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "OpenAI: translation failed ({Src}→{Tgt})",
                request.SourceLanguage, request.TargetLanguage);
            return TranslationResult.Failure(ProviderId, ex.Message);
        }
    }

    private async Task<string> TranslateSegmentAsync(
        ChatClient client, TranslationSegment segment,
        TranslationRequest request, CancellationToken ct)
    {
        var isHtml = segment.ContentType == SegmentContentType.Html;
        // The prompt is rebuilt per segment because the HTML block depends on each segment's
        // content type.
        var customInstructions = request.Credentials.Get("CustomInstructions");
        var systemPrompt = BuildSystemPrompt(
            request.SourceLanguage, request.TargetLanguage, isHtml, customInstructions);

        var temperatureRaw = request.Credentials.Get("Temperature");
        // Invariant culture makes "0.5" parse on any server locale; out-of-range values are
        // clamped (3.5 becomes 2.0, -1 becomes 0.0), and a missing or unparsable value falls back
        // to 0.2, matching the field's DefaultValue.
        float? temperature = float.TryParse(temperatureRaw,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var temp)
            ? Math.Clamp(temp, 0f, 2f)
            : 0.2f;

        var options = new ChatCompletionOptions { Temperature = temperature };

        var completion = await client.CompleteChatAsync(
            [
                new SystemChatMessage(systemPrompt),
                new UserChatMessage(segment.Content)
            ],
            options,
            cancellationToken: ct);

        // Only the first content part of the reply is taken as the translation.
        var translated = completion.Value.Content[0].Text;

        // The mismatch exception's message contains none of IsTransient's markers, so it surfaces
        // as a non-transient failure.
        if (isHtml && !await HtmlStructureValidator.IsStructurallyEquivalentAsync(segment.Content, translated))
        {
            throw new InvalidOperationException(
                "OpenAI response altered the HTML structure of the source content.");
        }

        return translated;
    }

    private static string BuildSystemPrompt(
        string sourceLang, string targetLang, bool isHtml, string? customInstructions)
    {
        // Raw string literal: its shared indentation is stripped, so the prompt lines start flush.
        var prompt = $"""
            You are a professional translator. Translate the user's content from {sourceLang} to {targetLang}.
            Return only the translated content with no explanation, preamble, or metadata.
            """;

        if (isHtml)
        {
            prompt += "\r\n" + """
                The content contains HTML markup. Preserve all HTML tags, attributes, and structure exactly.
                Translate only the visible text content between tags. Do not add, remove, or modify any HTML tags.
                """;
        }

        if (!string.IsNullOrWhiteSpace(customInstructions))
        {
            // Custom instructions go last, after a blank line, so they follow the base rules;
            // whitespace-only input is ignored.
            prompt += "\n\n" + customInstructions;
        }

        return prompt;
    }

    private ChatClient GetOrCreateChatClient(ProviderCredentials credentials)
    {
        var apiKey = credentials.GetRequired("ApiKey");
        var model = credentials.Get("Model") ?? DefaultModel;
        // An API key K with no Model configured yields "K|gpt-4o", the same entry as credentials
        // that name gpt-4o explicitly.
        var key = apiKey + "|" + model;

        // Under contention GetOrAdd may run the factory more than once, but only one client is
        // stored and returned to every caller.
        return _clients.GetOrAdd(key, _ =>
        {
            // OPENAI_BASE_URL, when set, replaces the SDK's default endpoint; the SDK does not
            // read this variable itself.
            var baseUrl = Environment.GetEnvironmentVariable("OPENAI_BASE_URL");
            var openAiClient = string.IsNullOrEmpty(baseUrl)
                ? new OpenAIClient(apiKey)
                : new OpenAIClient(new ApiKeyCredential(apiKey), new OpenAIClientOptions { Endpoint = new Uri(baseUrl) });
            return openAiClient.GetChatClient(model);
        });
    }

    private static bool IsTransient(Exception ex)
    {
        var msg = ex.Message;
        // Substring checks on the message: "503", "502" or "429" anywhere, or "timeout" in any
        // letter case.
        return msg.Contains("503") || msg.Contains("502") || msg.Contains("429")
            || msg.Contains("timeout", StringComparison.OrdinalIgnoreCase);
    }
}
