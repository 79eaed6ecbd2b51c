/*
 * Stand-in for ModernMT's GET /translate: the key in the MMT-ApiKey header, source and target, one
 * q per text and an optional context_vector (accepted, with no effect here). data.translation is a
 * string for one q and an array for several; a failure is an error object with type and message.
 */
namespace OptiLanguageMaster.StandIn;

public static class ModernMtStandIn
{
    public static void MapModernMt(this WebApplication app, string apiKey)
    {
        app.MapGet("/translate", (HttpRequest request) =>
        {
            if (request.Headers["MMT-ApiKey"] != apiKey)
                return Error(401, "AuthenticationException", "Invalid API key.");

            var query = request.Query;
            string? target = query["target"];
            if (string.IsNullOrEmpty(query["source"]) || string.IsNullOrEmpty(target) || query["q"].Count == 0)
                return Error(400, "ValidationException", "source, target and q are required.");

            var translations = query["q"].Select(q => StandInServer.Translate(q ?? "", target)).ToArray();
            object translation = translations.Length == 1 ? translations[0] : translations;
            return Results.Json(new { status = 200, data = new { translation } });
        });
    }

    private static IResult Error(int status, string type, string message) =>
        Results.Json(new { status, error = new { type, message } }, statusCode: status);
}
