// Stand-in for the three outside servers the library talks to, on 127.0.0.1:
// the parts site's public search (a small catalogue in parts.json, searched for real),
// an OpenAI-compatible chat completions service (no model runs here: the reply is made from the request)
// and the update server (the files in updates/).
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

// Builds one app that answers the search and chat routes and serves the update folder as static
// files, then runs until stopped.
var app = WebApplication.CreateBuilder(args).Build();
var dataFolder = AppContext.BaseDirectory;
var parts = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "parts.json")))!.AsArray();
string[] searchFields =
    ["public_code", "cnooc_material_code", "model", "standard_name_cn", "standard_name_en", "brand"];

app.MapGet("/api/public/search", (string? q) =>
{
    var query = q?.Trim() ?? string.Empty;
    var matches = parts
        .Select(part => searchFields
            .Select(field => (Part: part!, Field: field, Value: (string?)part![field] ?? string.Empty))
            .Where(match => query.Length > 0 && match.Value.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(match => (match.Part, match.Field, match.Value, Score: 100 * query.Length / match.Value.Length))
            .OrderByDescending(match => match.Score)
            .FirstOrDefault())
        .Where(match => match.Part is not null)
        .OrderByDescending(match => match.Score)
        .Select(match =>
        {
            var result = match.Part.DeepClone();
            result["match_score"] = match.Score;
            result["match_type"] = match.Score == 100 ? "exact" : "partial";
            result["matched_field"] = match.Field;
            result["matched_value"] = match.Value;
            return result;
        });
    return Results.Json(new JsonObject { ["results"] = new JsonArray([.. matches]) });
});

app.MapPost("/chat/completions", async (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    // Any non-empty Bearer token is accepted here, unlike the OpenAI service, which rejects keys
    // it has not issued.
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization[7..].Trim().Length == 0)
    {
        return Results.Json(new { error = new { message = "Invalid API key." } }, statusCode: 401);
    }

    var body = await JsonNode.ParseAsync(request.Body);
    var model = (string?)body?["model"] ?? string.Empty;
    var text = (string?)body?["messages"]?.AsArray().LastOrDefault()?["content"] ?? string.Empty;
    return Results.Json(new
    {
        @object = "chat.completion",
        model,
        choices = new[]
        {
            new { index = 0, message = new { role = "assistant", content = $"[{model}] {text}" }, finish_reason = "stop" },
        },
    });
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(dataFolder, "updates")),
    RequestPath = "/updates",
});

app.Run();
