/*
 * Stand-in for ModernMT's translate call, sent as a POST with X-HTTP-Method-Override: GET: the key
 * in the MMT-ApiKey header and a JSON body with source, target, q (one text or an array of them)
 * and an optional context_vector (accepted, with no effect here). data.translation is a string for
 * a q string and an array for a q array; a failure is an error object with type and message.
 */
using System.Text.Json;

namespace OptiLanguageMaster.StandIn;

public static class ModernMtStandIn
{
    public static void MapModernMt(this WebApplication app, string apiKey)
    {
        app.MapPost("/translate", async (HttpRequest request) =>
        {
            if (request.Headers["MMT-ApiKey"] != apiKey)
                return Error(401, "AuthenticationException", "Invalid API key.");
            if (request.Headers["X-HTTP-Method-Override"] != "GET")
                return Error(405, "MethodNotAllowedException", "Send POST with X-HTTP-Method-Override: GET.");

            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            string? source = root.TryGetProperty("source", out var s) ? s.GetString() : null;
            string? target = root.TryGetProperty("target", out var t) ? t.GetString() : null;
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || !root.TryGetProperty("q", out var q))
                return Error(400, "ValidationException", "source, target and q are required.");

            object translation = q.ValueKind == JsonValueKind.Array
                ? q.EnumerateArray().Select(text => StandInServer.Translate(text.GetString() ?? "", target)).ToArray()
                : StandInServer.Translate(q.GetString() ?? "", target);
            return Results.Json(new { status = 200, data = new { translation } });
        });
    }

    private static IResult Error(int status, string type, string message) =>
        Results.Json(new { status, error = new { type, message } }, statusCode: status);
}
