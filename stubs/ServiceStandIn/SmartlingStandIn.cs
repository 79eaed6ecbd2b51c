/*
 * Stand-in for Smartling's authentication and machine-translation calls: the right user and secret
 * get a bearer token that lasts tokenSeconds; translate needs a token issued here and still
 * unexpired, and the configured project id. Replies use the service's response.code envelope.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace OptiLanguageMaster.StandIn;

public static class SmartlingStandIn
{
    public static void MapSmartling(
        this WebApplication app, string userIdentifier, string userSecret, string projectId, int tokenSeconds)
    {
        var tokens = new ConcurrentDictionary<string, DateTime>();

        app.MapPost("/auth-api/v2/authenticate", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            if (Field(root, "userIdentifier") != userIdentifier || Field(root, "userSecret") != userSecret)
                // A rejected login still carries a data object, only without an accessToken.
                return Envelope(401, "AUTHENTICATION_ERROR", new { }, "Invalid user identifier or secret.");

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.UtcNow.AddSeconds(tokenSeconds);
            return Envelope(200, "SUCCESS", new { accessToken = token, expiresIn = tokenSeconds });
        });

        app.MapPost("/machine-translation-api/v2/mt/translate/text", async (HttpRequest request) =>
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (!tokens.TryGetValue(token, out var expiry) || expiry <= DateTime.UtcNow)
                return Envelope(401, "AUTHENTICATION_ERROR", null, "Token is invalid or expired.");

            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            if (Field(root, "projectId") != projectId)
                return Envelope(404, "NOT_FOUND_ERROR", null, "Project not found.");
            var target = Field(root, "targetLocaleId");
            if (string.IsNullOrEmpty(target) || !root.TryGetProperty("strings", out var strings))
                return Envelope(400, "VALIDATION_ERROR", null, "targetLocaleId and strings are required.");

            var results = strings.EnumerateArray()
                .Select(s => new { translation = StandInServer.Translate(Field(s, "value") ?? "", target) })
                .ToArray();
            return Envelope(200, "SUCCESS", new { results });
        });
    }

    private static string? Field(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value.GetString() : null;

    private static IResult Envelope(int status, string code, object? data, string? error = null) =>
        Results.Json(new
        {
            response = new
            {
                code,
                data,
                errors = error is null ? [] : new[] { new { key = code.ToLowerInvariant(), message = error } }
            }
        }, statusCode: status);
}
