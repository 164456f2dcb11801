// Stand-in for the REST services of the "api get"/"api post" actions (Web.Api, Web.Http): under /rest/{path},
// POST form grant_type=client_credentials -> an OAuth token for a client given at start (--clients id:secret,...);
// with a token (any scheme): POST JSON keeps it, POST multipart keeps the files, GET gives back the file
// of that path or the JSON posted to it; 401 without a valid token, 404 for nothing held.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebServices
{
    /// <summary>
    /// Map keeps issued tokens, posted JSON per path and uploaded files under path plus file name
    /// in memory for the app's life, and both routes share them. Unlike an OAuth server, which by
    /// RFC 6749 must stop accepting a token once its expires_in lifetime has passed, tokens here
    /// never expire, even though each grant announces 3600 seconds.
    /// </summary>
    public static class Rest
    {
        public static void Map(WebApplication app, string? clients)
        {
            Dictionary<string, string> secrets = (clients ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Split(':', 2)).ToDictionary(c => c[0], c => c.Length > 1 ? c[1] : "");
            ConcurrentDictionary<string, string> tokens = new();
            ConcurrentDictionary<string, List<JsonNode?>> posted = new();
            ConcurrentDictionary<string, (byte[] Data, string Type)> files = new();

            bool Authorized(HttpRequest r) =>
                r.Headers.Authorization.ToString().Split(' ', 2) is [_, string t] && tokens.ContainsKey(t.Trim());

            app.MapPost("/rest/{**path}", async (string path, HttpRequest request) =>
            {
                if (request.HasFormContentType && !request.ContentType!.StartsWith("multipart/"))
                {
                    IFormCollection form = await request.ReadFormAsync();
                    if (form["grant_type"] != "client_credentials")
                        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
                    if (!secrets.TryGetValue(form["client_id"].ToString(), out string? secret) || secret != form["client_secret"])
                        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
                    string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                    tokens[token] = form["client_id"].ToString();
                    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
                }
                if (!Authorized(request))
                    return Results.Json(new { error = "invalid_token" }, statusCode: 401);
                if (request.HasFormContentType)
                {
                    IFormCollection form = await request.ReadFormAsync();
                    foreach (IFormFile f in form.Files)
                    {
                        using MemoryStream ms = new();
                        await f.CopyToAsync(ms);
                        files[$"{path}/{f.FileName}"] = (ms.ToArray(), f.ContentType ?? "application/octet-stream");
                    }
                    return Results.Json(new
                    {
                        path,
                        files = form.Files.Select(f => new { name = f.FileName, size = f.Length, field = f.Name }),
                        fields = form.Keys.ToDictionary(k => k, k => form[k].ToString())
                    });
                }
                JsonNode? json;
                try { json = await JsonNode.ParseAsync(request.Body); }
                catch (JsonException ex) { return Results.Json(new { error = "invalid_json", message = ex.Message }, statusCode: 400); }
                List<JsonNode?> list = posted.GetOrAdd(path, _ => new());
                lock (list) list.Add(json);
                return Results.Json(new { path, count = list.Count, received = json }, statusCode: 201);
            });

            app.MapGet("/rest/{**path}", (string path, HttpRequest request) =>
            {
                if (!Authorized(request))
                    return Results.Json(new { error = "invalid_token" }, statusCode: 401);
                if (files.TryGetValue(path, out var file))
                    return Results.File(file.Data, file.Type, path.Split('/')[^1]);
                if (posted.TryGetValue(path, out List<JsonNode?>? list))
                    lock (list) return Results.Json(list.ToList());
                return Results.Json(new { error = "not_found", path }, statusCode: 404);
            });
        }
    }
}
