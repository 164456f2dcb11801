/*
 * Sends HTTP requests through one shared HttpClient. It covers OAuth2 client-credentials tokens,
 * JSON and multipart POSTs, GETs that return a response, string, JSON object or stream, and file
 * downloads. The GET helpers build on each other in layers: GetAsync sends the request,
 * GetStringAsync checks the status and reads the body, GetJsonAsync deserializes it, and
 * GetStreamAsync feeds DownloadFileAsync. The token methods return "" on failure and the download
 * shows a message. The other methods let exceptions reach the caller.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers.Text;
using System.Threading.Tasks;

namespace PridaRen.Web
{
    internal static class Api
    {
        public class TokenResult
        {
            public string AccessToken { get; set; } = "";
            public string TokenType { get; set; } = "";
            public int ExpiresIn { get; set; }
            public JsonElement Raw { get; set; }
        }

        /// <summary>
        /// Reads the endpoint URL, client id and secret by ordinal position from the first matching
        /// API_ENDPOINT row. It waits synchronously for the token and returns "" when no row
        /// matches.
        /// </summary>
        public static string GetAccesTokenWithClientAndSecretId(string society, string id)
        {
            DataTable dt = General.Pold.GetDataQuery($"SELECT ENDPOINT, CLIENT_ID, SECRET_ID FROM API_ENDPOINT WHERE TIERS = '{society.Replace("'","''")}' AND ID = '{id.Replace("'","''")}'", "", false, false, true);
            if (dt != null && dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                return GetOAuthToken($"{dr[0]}", $"{dr[1]}", $"{dr[2]}").Result;
            }
            return "";
        }
        // Hoisted HttpClient to avoid allocating a new instance per call (best practice)
        internal static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// The properties are required, so a token response without access_token or token_type
        /// throws while it is deserialized. GetOAuthToken catches that and returns "".
        /// </summary>
        public class OAuthTokenResponse
        {
            [JsonPropertyName("access_token")]
            public required string Access_token { get; set; }

            [JsonPropertyName("token_type")]
            public required string Token_type { get; set; }

            [JsonPropertyName("expires_in")]
            public int Expires_in { get; set; }  // Durée en secondes
        }
        /// <summary>
        /// Demande un JWT via OAuth2 Client Credentials.
        /// </summary>
        /// <param name="clientId">Le client_id demandé par l’API</param>
        /// <param name="clientSecret">Le client_secret</param>
        /// <returns>Le token JWT (champ access_token)</returns>
        public static async Task<string> GetOAuthToken(string url, string clientId, string clientSecret)
        {
            // Sends the client credentials as a form-url-encoded body with grant_type
            // client_credentials.
            FormUrlEncodedContent content = new FormUrlEncodedContent(
            [
                new KeyValuePair<string, string>("grant_type",    "client_credentials"),
                new KeyValuePair<string, string>("client_id",     clientId),
                new KeyValuePair<string, string>("client_secret", clientSecret)
            ]);
            // Any failure, such as a network error, a non-success status, invalid JSON or a
            // missing required field, gives "". Callers have to test for an empty string rather
            // than catch an exception.
            try
            {
                HttpResponseMessage response = await Client.PostAsync(url, content).ConfigureAwait(false);
                response.EnsureSuccessStatusCode(); // lève si ≠200 OK
                string body = await response.Content.ReadAsStringAsync();
                OAuthTokenResponse? data = JsonSerializer.Deserialize<OAuthTokenResponse>(body);
                // Deserialize returns null when the body is the JSON literal null.
                if (data != null)
                {
                    return data.Access_token;
                }
                return "";
            }
            catch
            {
                return "";
            }

        }


        /// <summary>
        /// POST JSON pour SetObject.
        /// </summary>
        public static async Task<HttpResponseMessage> PostJsonAsync(string url, string token, string json)
        {
            // A null json sends an empty body, and an empty token sends no Authorization header.
            // The caller owns the returned response.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);

            try
            {
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                request.Content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json");
                return await Client.SendAsync(request);
            }
            finally
            {
                if (request != null)
                    request.Dispose();
            }
        }

        /// <summary>
        /// POST multipart/form-data pour UploadFile avec un fichier local.
        /// </summary>
        public static async Task<HttpResponseMessage> PostFileAsync(string url, string token, string filePath, string formField = "file")
        {
            // Checks for the file before any content is built, so a missing file never reaches the
            // network.
            if (!File.Exists(filePath))
                throw new FileNotFoundException(filePath);

            MultipartFormDataContent content = new MultipartFormDataContent();

            HttpRequestMessage? request;

            try
            {
                // Reads the whole file into memory. The part is named formField and carries only
                // the file name, without its directory.
                ByteArrayContent fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(filePath));
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(filePath));
                content.Add(fileContent, formField, Path.GetFileName(filePath));
                request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                try
                {
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    return await Client.SendAsync(request);
                }
                finally
                {
                    if (request != null)
                        request.Dispose();
                }
            }
            finally
            {
                if (content != null)
                    content.Dispose();
            }

        }

        /// <summary>
        /// Null fields or filePaths are allowed, a null field value is sent as an empty string, and
        /// every file goes under the form field "files". Paths that do not exist are skipped
        /// without notice.
        /// </summary>
        public static async Task<HttpResponseMessage> PostMultipartAsync(string url, string token, Dictionary<string, string>? fields = null, IEnumerable<string>? filePaths = null)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            HttpRequestMessage? request;

            try
            {
                // Champs texte
                if (fields != null)
                    foreach (var f in fields)
                        content.Add(new StringContent(f.Value ?? string.Empty), f.Key);

                // Fichiers
                if (filePaths != null)
                {
                    foreach (string path in filePaths)
                    {
                        if (File.Exists(path))
                        {
                            ByteArrayContent fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(path));
                            fileContent.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(path));
                            content.Add(fileContent, "files", Path.GetFileName(path));
                        }
                    }
                }
                request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                try
                {
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    return await Client.SendAsync(request);
                }
                finally
                {
                    if (request != null)
                        request.Dispose();
                }
            }
            finally
            {
                if (content != null)
                    content.Dispose();
            }

        }

        /// <summary>
        /// The extension is lower-cased before matching, so "Scan.JPEG" gives ".jpeg" and maps to
        /// image/jpeg. Any extension not listed falls back to application/octet-stream.
        /// </summary>
        private static string GetMimeType(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();

            return ext switch
            {
                ".json" => "application/json",
                ".pdf" => "application/pdf",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".mp4" => "video/mp4",
                ".mp3" => "audio/mpeg",
                _ => "application/octet-stream",
            };
        }


        /// <summary>
        /// GET avec query params optionnels et headers supplémentaires.
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsync(string url, string token, Dictionary<string, string>? query = null, Dictionary<string, string>? headers = null)
        {
            // Encodes the keys and values and appends them with '&' when the URL already has a
            // query string. For example, "api/items?a=1" with {q: "a b"} becomes
            // "api/items?a=1&q=a+b".
            if (query != null && query.Count > 0)
            {
                string qs = string.Join("&", query.Select(kv =>
                    WebUtility.UrlEncode(kv.Key) + "=" + WebUtility.UrlEncode(kv.Value)));
                url += url.Contains('?') ? "&" + qs : "?" + qs;
            }

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            try
            {
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // The result of TryAddWithoutValidation is not checked, so a header that cannot go
                // on the request, such as a content header, is dropped without notice.
                if (headers != null)
                    foreach (var h in headers)
                        request.Headers.TryAddWithoutValidation(h.Key, h.Value);

                // ResponseHeadersRead returns as soon as the headers arrive and leaves the body to
                // be read later, which lets the stream and download paths read it incrementally.
                return await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }
            finally
            {
                if (request != null)
                    request.Dispose();
            }

        }

        /// <summary>
        /// Throws HttpRequestException on a non-success status. The response is disposed once the
        /// body has been read.
        /// </summary>
        public static async Task<string> GetStringAsync(string url, string token, Dictionary<string, string>? query = null, Dictionary<string, string>? headers = null)
        {
            using HttpResponseMessage resp = await GetAsync(url, token, query, headers);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync();
        }

        public static async Task<T?> GetJsonAsync<T>(string url, string token, Dictionary<string, string>? query = null, Dictionary<string, string>? headers = null, JsonSerializerOptions? options = null)
        {
            string json = await GetStringAsync(url, token, query, headers);
            // Without caller options, property names match case-insensitively, so camelCase JSON
            // binds to PascalCase properties.
            options ??= new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<T>(json, options);
        }

        /// <summary>
        /// The caller owns the returned stream. DownloadFileAsync disposes it with using.
        /// </summary>
        public static async Task<Stream> GetStreamAsync(string url, string token, Dictionary<string, string>? query = null, Dictionary<string, string>? headers = null)
        {
            HttpResponseMessage resp = await GetAsync(url, token, query, headers);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStreamAsync();
        }

        public static async Task DownloadFileAsync(string url, string destinationPath, string token, Dictionary<string, string>? query = null, Dictionary<string, string>? headers = null)
        {
            try
            {
                using Stream stream = await GetStreamAsync(url, token, query, headers);
                // Creates the destination folder tree before opening the file.
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
                // FileMode.Create replaces any existing file, and FileShare.None keeps it locked
                // while the copy runs.
                FileStream fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                try
                {
                    await stream.CopyToAsync(fs);
                }
                finally
                {
                    if (fs != null)
                        await fs.DisposeAsync();
                }
            }

            catch (Exception ex)
            {
                // HTTP, stream and file errors all end here as a message and are not rethrown, so
                // the caller cannot tell success from failure.
                General.ShowMsg("Erreur de chargement de fichier\r\n" + ex.Message, General.TypeMessage.Error);
            }

        }



    }
}
