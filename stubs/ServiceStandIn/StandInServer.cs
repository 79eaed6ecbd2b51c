/*
 * A stand-in, not the real services: one small web server that plays Google Cloud Translation v2,
 * ModernMT, OpenAI chat completions and Smartling machine translation on one port, written from
 * what the providers (and the Google client library) send and read. Its "translation" puts the
 * target language code before each text, and in HTML before each text between tags, so a result
 * shows which text went where. The key, secret, user and project it accepts are settings (command
 * line --Name value or environment variables) with the defaults below.
 */
using System.Text.RegularExpressions;

namespace OptiLanguageMaster.StandIn;

public static partial class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The Google client sends its request bodies gzip-compressed.
        builder.Services.AddRequestDecompression();
        var app = builder.Build();
        app.UseRequestDecompression();
        var config = app.Configuration;
        string Setting(string name, string fallback) => config[name] ?? fallback;

        app.MapGoogle(Setting("GoogleApiKey", "google-test-key"));
        app.MapModernMt(Setting("ModernMtApiKey", "modernmt-test-key"));
        app.MapOpenAi(Setting("OpenAiApiKey", "openai-test-key"));
        app.MapSmartling(
            Setting("SmartlingUserIdentifier", "smartling-user"),
            Setting("SmartlingUserSecret", "smartling-secret"),
            Setting("SmartlingProjectId", "smartling-project"),
            int.Parse(Setting("SmartlingTokenSeconds", "480")));
        return app;
    }

    /// <summary>
    /// Puts "[target] " before each run of text that holds more than whitespace, at its first
    /// visible character: at the start of plain text, and after each tag's '>' in markup, so
    /// "&lt;p&gt;Hi &lt;b&gt;there&lt;/b&gt;&lt;/p&gt;" becomes
    /// "&lt;p&gt;[fr] Hi &lt;b&gt;[fr] there&lt;/b&gt;&lt;/p&gt;".
    /// </summary>
    public static string Translate(string text, string target) =>
        TextRunStart().Replace(text, m => m.Value + $"[{target}] ");

    [GeneratedRegex(@"(?<=^|>)\s*(?=[^<\s])")]
    private static partial Regex TextRunStart();
}
