/*
 * Stand-in for Google Cloud Translation v2 REST as the Google.Cloud.Translation.V2 client calls it
 * with an API key (the "key" query parameter): listing languages, and translating a batch of texts
 * as text or html. A wrong key gets 403 with the error body the client turns into a
 * GoogleApiException.
 */
using System.Globalization;
using System.Text.Json;

namespace OptiLanguageMaster.StandIn;

public static class GoogleStandIn
{
    private const string Prefix = "/language/translate/v2";

    public static void MapGoogle(this WebApplication app, string apiKey)
    {
        var group = app.MapGroup(Prefix).AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Query["key"] == apiKey
                ? await next(context)
                : Results.Json(Error(403, "The request is missing a valid API key."), statusCode: 403));

        // Names come only when a target language is asked for, as English names from the
        // machine's culture data.
        group.MapMethods("/languages", ["GET", "POST"], (string? target) => Results.Json(new
        {
            data = new
            {
                languages = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                    .Where(c => c.Name.Length == 2)
                    .Select(c => new { language = c.Name, name = target is null ? null : c.EnglishName })
            }
        }));

        group.MapPost("", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            if (!root.TryGetProperty("target", out var target) || !root.TryGetProperty("q", out var q))
                return Results.Json(Error(400, "Missing required field target or q."), statusCode: 400);
            var texts = q.ValueKind == JsonValueKind.Array ? q.EnumerateArray().Select(t => t.GetString()!) : [q.GetString()!];
            return Results.Json(new
            {
                data = new
                {
                    translations = texts.Select(t => new { translatedText = StandInServer.Translate(t, target.GetString()!) }).ToArray()
                }
            });
        });
    }

    private static object Error(int code, string message) => new
    {
        error = new
        {
            code,
            message,
            errors = new[] { new { message, domain = "global", reason = code == 403 ? "forbidden" : "badRequest" } }
        }
    };
}
