/*
 * Gets an OAuth token for a company and keeps it as JSON in a per-company parameter. A stored
 * token is refreshed. Without one, the code runs an authorization-code flow with PKCE: it
 * generates a verifier and challenge, opens the browser, waits on the loopback redirect for a
 * single callback, checks the state and exchanges the code. The instance fields carry data between
 * these steps, so GeneratePkceParameters has to run before BuildAuthorizationUrl, and the callback
 * before ExchangeCodeForTokenAsync. The result, token or null, is written back after every call
 * that gets past the early returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;


namespace PridaRen.PolyReport;

public class SuperPdpOAuth
{
    // Connexion en OAuth pour SuperPdp
    private const string ClientId = "YOUR_CLIENT_ID";
    /// <summary>
    /// The authorize request, the token exchange and the listener prefix all use this value; the
    /// server compares the redirect URI across requests, so all three must stay identical.
    /// </summary>
    private const string RedirectUri = "http://localhost:5000/callback";
    public static string AuthEndpoint = "https://api.superpdp.tech/oauth2/authorize";
    public static string TokenEndpoint = "https://api.superpdp.tech/oauth2/token";
    private const string GrantType = "authorization_code";

    /// <summary>
    /// Set only by HandleCallbackAsync when the state matches; otherwise it stays unset and
    /// GetOAuthSuperPdpAsync stops.
    /// </summary>
    private string _authorizationCode = default!;
    private string _state = default!;
    private string _codeVerifier = default!;
    private string _codeChallenge = default!;
    /// <summary>
    /// Returns null when there is no stored token and withSubscription is false, when the browser
    /// flow yields no code, when the stored JSON has no refresh token, or when the token endpoint
    /// rejects the request.
    /// </summary>
    public async Task<SuperPdpTokenResponse?> GetOAuthSuperPdpAsync(string society, string clientSecret, bool withSubscription = true)
    {
        string PAString = "PA_Token_" + society;
        string PAToken = General.Pold.GetParameter(PAString, "") ?? "";
        // The literal text "null" is what serializing a missing token writes, so it counts as no
        // token.
        if (PAToken.Equals("null", StringComparison.CurrentCultureIgnoreCase))
            PAToken = "";
        SuperPdpTokenResponse? token = null;
        if (string.IsNullOrEmpty(PAToken))
        {
            if (!withSubscription)
                return null;
            // Single quotes are doubled before the company code goes into the SQL text; the result
            // is used only in the message.
            string designation = $"{General.Pold.GetDataScalar($"SELECT DESIGNATION FROM TIERS WHERE TIERS = '{society.Replace("'", "''")}'")}";
            General.ShowMsg($"Vous allez inscrire ou valider la société {designation} sur la plateforme.\r\n Veuillez suivre les instructions dans le navigateur.", General.TypeMessage.Ok);
            // A new random state for each attempt; the callback has to echo it back or no code is
            // kept.
            _state = $"{Guid.NewGuid()}";
            GeneratePkceParameters();
            string authUrl = BuildAuthorizationUrl(_state);
            OpenBrowser(authUrl);
            // Waits for exactly one callback; the code it stores is read right after.
            await StartLocalHttpServerAsync();

            if (string.IsNullOrEmpty(_authorizationCode))
                return null;
            token = await ExchangeCodeForTokenAsync(_authorizationCode, clientSecret);
        }
        else
        {
            token = JsonSerializer.Deserialize<SuperPdpTokenResponse>(PAToken);
            if (token == null || string.IsNullOrEmpty(token.refresh_token))
                return null;
            // Every call with a stored token refreshes it, whether or not it has expired, and the
            // result replaces the stored JSON. If the response has no refresh_token, the previous
            // one is kept, as it stays valid.
            string refreshToken = token.refresh_token;
            token = await RefreshTokenAsync(refreshToken, clientSecret);
            if (token != null && string.IsNullOrEmpty(token.refresh_token))
                token.refresh_token = refreshToken;
        }

        // Serializing a null token yields "null", which becomes an empty string. A failed refresh
        // or exchange therefore clears the stored token, and the next call starts the browser flow
        // again.
        PAToken = JsonSerializer.Serialize(token, JSonSerializerOptions);
        if (PAToken.Equals("null", StringComparison.CurrentCultureIgnoreCase))
            PAToken = "";
        General.Pold.SetParameter(PAString, PAToken);
        return token;
    }
    #region oauth
    /// <summary>
    /// 32 random bytes give a 43-character base64url verifier; its SHA-256 hash, also 32 bytes,
    /// gives a 43-character challenge. The server checks the verifier sent at exchange against this
    /// challenge.
    /// </summary>
    private void GeneratePkceParameters()
    {
        byte[] data = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(data);
        }
        _codeVerifier = Base64UrlEncode(data);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(_codeVerifier));
        _codeChallenge = Base64UrlEncode(hash);
    }
    /// <summary>
    /// Turns standard base64 into the URL-safe form: + becomes -, / becomes _, and = padding is
    /// dropped, so 44 characters with one = become 43.
    /// </summary>
    private static string Base64UrlEncode(byte[] input)
    {
        return Convert.ToBase64String(input)
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", "");
    }
    private string BuildAuthorizationUrl(string state)
    {
        var query = new Dictionary<string, string>
        {
            { "client_id", ClientId },
            { "redirect_uri", RedirectUri },
            { "response_type", "code" },
            { "state", state },
            { "code_challenge", _codeChallenge },
            { "code_challenge_method", "S256" }
        };

        // Each value is escaped with EscapeDataString; the keys are plain and need none.
        string queryString = string.Join("&", query.Select(x => $"{x.Key}={Uri.EscapeDataString(x.Value)}"));
        return $"{AuthEndpoint}?{queryString}";
    }
    /// <summary>
    /// Accepts one request on any path under the prefix and has no timeout, so it waits until
    /// something arrives. Errors are shown and not thrown, which leaves the authorization code
    /// unset. The listener is always stopped in the finally block.
    /// </summary>
    private async Task StartLocalHttpServerAsync()
    {
        HttpListener listener = new();
        // HttpListener prefixes must end with a slash.
        listener.Prefixes.Add($"{RedirectUri}/");
        try
        {
            listener.Start();
            if (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                await HandleCallbackAsync(context);
            }
            else
            {
                General.ShowMsg("Le serveur local n'a pas pu démarrer.");
            }
        }
        catch (Exception ex)
        {
            General.ShowMsg("Erreur lors de l'écoute du callback : " + ex.Message);
        }
        finally
        {
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch{}
        }
    }
    /// <summary>
    /// An error parameter takes priority over the state check. A state mismatch keeps no code. On a
    /// match the code is stored as received, so an absent code leaves null, which the caller treats
    /// as empty.
    /// </summary>
    private async Task HandleCallbackAsync(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;

        var queryParams = request.QueryString;

        string? callbackCode = queryParams["code"];
        string? returnedState = queryParams["state"];
        string? error = queryParams["error"];

        string responseHtml;
        if (!string.IsNullOrEmpty(error))
        {
            // The error text comes from the query string and is HTML-encoded before it goes into
            // the page.
            responseHtml = $@"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <meta charset='utf-8'>
                        <title>Erreur d'autorisation</title>
                        <style>
                            body {{ font-family: Arial, sans-serif; margin: 50px; text-align: center; }}
                            .error {{ color: #d32f2f; font-size: 18px; }}
                        </style>
                    </head>
                    <body>
                        <h1>Erreur d'autorisation</h1>
                        <p class='error'>Une erreur s'est produite : {System.Web.HttpUtility.HtmlEncode(error)}</p>
                        <p>Séquoia => SuperPdp</p>
                        <p>Vous pouvez fermer cette fenêtre.</p>
                    </body>
                    </html>";
        }
        else if (returnedState != _state)
        {
            responseHtml = @"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <meta charset='utf-8'>
                        <title>Erreur de sécurité</title>
                        <style>
                            body { font-family: Arial, sans-serif; margin: 50px; text-align: center; }
                            .error { color: #d32f2f; font-size: 18px; }
                        </style>
                    </head>
                    <body>
                        <h1>Erreur de sécurité</h1>
                        <p class='error'>Le paramètre 'state' ne correspond pas. Authentification annulée.</p>
                        <p>Vous pouvez fermer cette fenêtre.</p>
                    </body>
                    </html>";
        }
        else
        {
            _authorizationCode = callbackCode!;

            responseHtml = @"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <meta charset='utf-8'>
                        <title>Autorisation réussie</title>
                        <style>
                            body { font-family: Arial, sans-serif; margin: 50px; text-align: center; }
                            .success { color: #388e3c; font-size: 18px; }
                        </style>
                    </head>
                    <body>
                        <h1>✓ Autorisation réussie</h1>
                        <p class='success'>Vous avez autorisé l'application avec succès.</p>
                        <p>Vous pouvez fermer cette fenêtre et retourner à l'application.</p>
                    </body>
                    </html>";
        }

        byte[] buffer = Encoding.UTF8.GetBytes(responseHtml);
        // The content length must be the UTF-8 byte count, not the character count, because the
        // pages contain accented letters and a check mark.
        response.ContentLength64 = buffer.Length;
        response.ContentType = "text/html; charset=utf-8";

        await response.OutputStream.WriteAsync(buffer);
        // Closing the output stream completes the response sent to the browser.
        response.OutputStream.Close();
    }
    /// <summary>
    /// Posts the code together with the PKCE verifier from this instance. A non-success status
    /// gives null. On success, expiry is computed from the local clock at receipt.
    /// </summary>
    private async Task<SuperPdpTokenResponse?> ExchangeCodeForTokenAsync(string code, string clientSecret)
    {
        using var client = new HttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "grant_type", GrantType },
            { "code", code },
            { "redirect_uri", RedirectUri },
            { "client_id", ClientId },
            { "client_secret", clientSecret },
            { "code_verifier", _codeVerifier }
        });

        HttpResponseMessage response = client.PostAsync(TokenEndpoint, form).Result;

        if (!response.IsSuccessStatusCode)
            return null;

        SuperPdpTokenResponse? tokenResponse = JsonSerializer.Deserialize<SuperPdpTokenResponse>(response.Content.ReadAsStringAsync().Result);
        tokenResponse?.CalculateExpiration();

        return tokenResponse;
    }
    private static void OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the system open the URL in the default browser. On failure the
            // flow still goes on to wait for the callback.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            General.ShowMsg("Impossible d'ouvrir le navigateur automatiquement : " + ex.Message, General.TypeMessage.Ok);
        }
    }
    /// <summary>
    /// Sends no verifier, only the refresh token and the client credentials. A non-success status
    /// gives null, which makes the caller clear the stored token.
    /// </summary>
    public static async Task<SuperPdpTokenResponse?> RefreshTokenAsync(string refreshToken, string clientSecret)
    {
        using var client = new HttpClient();

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "grant_type", "refresh_token" },
            { "refresh_token", refreshToken },
            { "client_id", ClientId },
            { "client_secret", clientSecret }
        });

        HttpResponseMessage response = client.PostAsync(TokenEndpoint, form).Result;

        if (!response.IsSuccessStatusCode)
            return null;

        var tokenResponse = JsonSerializer.Deserialize<SuperPdpTokenResponse>(response.Content.ReadAsStringAsync().Result);
        tokenResponse?.CalculateExpiration();

        return tokenResponse;
    }
    #endregion
    public static string UriValidation = "https://api.superpdp.tech/v1.beta/validation_reports";
    public static string UriInvoices = "https://api.superpdp.tech/v1.beta/invoices";
    /// <summary>
    /// Null refresh_token and scope values are left out of the stored JSON.
    /// </summary>
    private readonly JsonSerializerOptions JSonSerializerOptions = new()
    {
        WriteIndented = true, // pretty print
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull // ignore null values
    };
}
/// <summary>
/// The property names match the token endpoint's JSON fields, so default binding fills them.
/// ExpiresAt and TokenCreatedAt are computed locally and stored with the token.
/// </summary>
public class SuperPdpTokenResponse
{
    public string access_token { get; set; } = string.Empty;
    public int expires_in { get; set; }
    public string token_type { get; set; } = string.Empty;
    public string? refresh_token { get; set; }
    public string? scope { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime TokenCreatedAt { get; set; }

    [JsonIgnore]
    public bool IsExpired => ExpiresAt != DateTime.MinValue && DateTime.UtcNow >= ExpiresAt;

    // méthode pour calculer la date d’expiration
    public void CalculateExpiration()
    {
        // Example: expires_in 3600 sets ExpiresAt one hour after now in UTC; an expires_in of 0
        // makes the token expired at once.
        TokenCreatedAt = DateTime.UtcNow;
        ExpiresAt = TokenCreatedAt.AddSeconds(expires_in);
    }
}
/// <summary>
/// Models a validation report: one entry per file, with a subreport per validator whose messages
/// and failures share one type.
/// </summary>
public class ValidationResponse
{
    public List<ValidationData>? Data { get; set; }
}
public class ValidationData
{
    public string? File_name { get; set; }
    public int File_size { get; set; }
    public bool Is_valid { get; set; }
    public int Duration { get; set; }
    public string? Format { get; set; }
    public string? Conformance_level { get; set; }
    public List<Subreport>? Subreports { get; set; }
}
public class Subreport
{
    public string? Validator { get; set; }
    public int Checks_count { get; set; }
    public List<ValidationMessage>? Messages { get; set; }
    public List<ValidationMessage>? Failures { get; set; }
}
public class ValidationMessage
{
    public string? Message { get; set; }
    public string? Raw { get; set; }
    public string? Location { get; set; }
}
