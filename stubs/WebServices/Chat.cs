// Stand-in for the AI chat-completions endpoint (Mistral's /v1/chat/completions) at /mistral/v1/chat/completions:
// needs a Bearer key, and answers from the prompt (word count and the last user message read back), never a fixed text.
using System.Text.Json;

namespace WebServices
{
    public static class Chat
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/mistral/v1/chat/completions", async (HttpRequest request) =>
            {
                string auth = request.Headers.Authorization.ToString();
                // Any non-empty Bearer key passes, unlike the real service, which rejects keys it
                // did not issue.
                if (!auth.StartsWith("Bearer ") || auth.Length <= 7)
                    return Results.Json(new { message = "Unauthorized", request_id = Guid.NewGuid() }, statusCode: 401);
                JsonElement body;
                try { body = (await JsonDocument.ParseAsync(request.Body)).RootElement; }
                catch (JsonException) { return Results.Json(new { message = "Invalid JSON body" }, statusCode: 400); }
                string model = body.TryGetProperty("model", out JsonElement m) ? m.GetString() ?? "" : "";
                string prompt = body.GetProperty("messages").EnumerateArray()
                    .LastOrDefault(e => e.GetProperty("role").GetString() == "user") is { ValueKind: JsonValueKind.Object } u
                    ? u.GetProperty("content").GetString() ?? "" : "";
                int words = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
                // The reply echoes the last user message uppercased, and usage counts words, not
                // tokens, where the real service generates text with a model.
                string answer = $"Réponse ({words} mot(s)) : {prompt.ToUpperInvariant()}";
                return Results.Json(new
                {
                    id = Guid.NewGuid().ToString("N"),
                    @object = "chat.completion",
                    created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = words, completion_tokens = words + 2, total_tokens = 2 * words + 2 }
                });
            });
        }
    }
}
