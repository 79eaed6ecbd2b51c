/*
 * Example: creates the five providers and runs one job of the one the command names.
 *   <providerId> <languages|validate|translate> [--from CODE] [--to CODE] [Key=Value ...] [-- text ...]
 * Key=Value pairs become the credentials; each text after "--" is one segment, read as HTML when
 * it starts with '<'.
 */
using Microsoft.Extensions.Logging;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Providers.Providers;

// Only the OpenAI provider takes a logger; the factory is disposed when the program ends, after
// every await below has finished.
using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
ITranslationProvider[] providers =
[
    new NullTranslationProvider(),
    new GoogleTranslationProvider(),
    new ModernMtTranslationProvider(),
    new OpenAiTranslationProvider(loggerFactory.CreateLogger<OpenAiTranslationProvider>()),
    new SmartlingTranslationProvider()
];

// Both a provider id and a job are needed; fewer than two arguments, or an id that matches no
// ProviderId exactly (the comparison is case-sensitive), gives null and the usage text.
var provider = args.Length >= 2 ? providers.FirstOrDefault(p => p.ProviderId == args[0]) : null;
if (provider is null)
{
    Console.Error.WriteLine("usage: <providerId> <languages|validate|translate> [--from CODE] [--to CODE] [Key=Value ...] [-- text ...]");
    Console.Error.WriteLine($"known providers: {string.Join(", ", providers.Select(p => p.ProviderId))}");
    return 1;
}

// These are the language codes used when --from or --to is not given.
string from = "en", to = "fr";
var credentials = new ProviderCredentials();
List<string> texts = [];
// Parsing starts at index 2, after the provider id and the job; a later Key=Value for the same key
// replaces the earlier one, and Split with a count of 2 keeps any further '=' in the value, so
// "A=b=c" stores "b=c".
for (var i = 2; i < args.Length; i++)
{
    // Everything after "--" is text, even words that look like options; for "google translate
    // ApiKey=k -- Hello <b>Hi</b>" there are two segments, the second read as HTML.
    if (args[i] == "--") { texts.AddRange(args[(i + 1)..]); break; }
    // A trailing "--from" with no value skips both option branches, and its Split gives one part,
    // so it ends as an unexpected argument.
    if (args[i] == "--from" && i + 1 < args.Length) from = args[++i];
    else if (args[i] == "--to" && i + 1 < args.Length) to = args[++i];
    else if (args[i].Split('=', 2) is [var key, var value]) credentials.Values[key] = value;
    else { Console.Error.WriteLine($"unexpected argument '{args[i]}'"); return 1; }
}

try
{
    // The job is checked only after every option is parsed, so a bad option is reported before an
    // unknown job.
    switch (args[1])
    {
        case "languages":
            foreach (var language in await provider.GetSupportedLanguagesAsync(credentials, default))
                Console.WriteLine($"{language.Code} {language.Name}");
            return 0;

        case "validate":
            var validation = await provider.ValidateCredentialsAsync(credentials, default);
            Console.WriteLine(validation.IsValid ? "valid" : $"invalid: {validation.Message}");
            return validation.IsValid ? 0 : 1;

        case "translate":
            // Only a leading '<' makes a segment HTML; " <b>x</b>", with a leading space, is sent
            // as plain text.
            var result = await provider.TranslateAsync(new TranslationRequest
            {
                Segments = [.. texts.Select(t => new TranslationSegment
                {
                    Content = t,
                    ContentType = t.StartsWith('<') ? SegmentContentType.Html : SegmentContentType.PlainText
                })],
                SourceLanguage = from,
                TargetLanguage = to,
                Credentials = credentials
            }, default);
            if (!result.IsSuccess)
            {
                // A null ErrorCode prints as "none".
                Console.WriteLine($"failed: {result.ErrorMessage} (error code: {result.ErrorCode ?? "none"}, transient: {result.IsTransient})");
                return 1;
            }
            // Each translation prints on its own line, in segment order.
            foreach (var translation in result.Translations)
                Console.WriteLine(translation);
            return 0;

        default:
            Console.Error.WriteLine($"unknown job '{args[1]}': use languages, validate or translate");
            return 1;
    }
}
catch (KeyNotFoundException ex)
{
    // A missing required credential reaches here from the providers that read it outside their
    // own error handling.
    Console.WriteLine(ex.Message);
    // Only a missing credential is caught here; any other exception leaves the program unhandled.
    return 1;
}
