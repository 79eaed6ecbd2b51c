/*
 * Stand-in for OpenAI's chat completions with a bearer key: the reply is the last message
 * translated, with the language pair read from the system prompt's "from X to Y."; without a pair
 * the last message comes back as it is. A wrong key gets 401 with an error body.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OptiLanguageMaster.StandIn;

public static partial class OpenAiStandIn
{
    public static void MapOpenAi(this WebApplication app, string apiKey)
    {
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            if (request.Headers.Authorization != $"Bearer {apiKey}")
                return Results.Json(new
                {
                    error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" }
                }, statusCode: 401);

            using var body = await JsonDocument.ParseAsync(request.Body);
            var messages = body.RootElement.GetProperty("messages").EnumerateArray().ToList();
            var system = messages.Where(m => m.GetProperty("role").GetString() == "system").Select(Text).FirstOrDefault() ?? "";
            var pair = LanguagePair().Match(system);
            var last = Text(messages[^1]);
            var reply = pair.Success ? StandInServer.Translate(last, pair.Groups["to"].Value) : last;

            return Results.Json(new
            {
                id = $"chatcmpl-{Guid.NewGuid():N}",
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = body.RootElement.GetProperty("model").GetString(),
                choices = new[]
                {
                    new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" }
                },
                usage = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 }
            });
        });
    }

    /// <summary>
    /// A message's content is either a string or a list of parts, whose text parts are joined.
    /// </summary>
    private static string Text(JsonElement message)
    {
        var content = message.GetProperty("content");
        return content.ValueKind == JsonValueKind.String
            ? content.GetString()!
            : string.Concat(content.EnumerateArray()
                .Where(p => p.TryGetProperty("text", out _))
                .Select(p => p.GetProperty("text").GetString()));
    }

    [GeneratedRegex(@"from (?<from>\S+) to (?<to>\S+?)\.(\s|$)")]
    private static partial Regex LanguagePair();
}
