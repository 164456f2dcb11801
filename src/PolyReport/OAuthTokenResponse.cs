/*
 * Holds an OAuth token reply and binds its snake_case JSON keys; the token and its type must be
 * set.
 */
using System.Text.Json.Serialization;

namespace PridaRen.PolyReport
{
    public class OAuthTokenResponse
    {
        [JsonPropertyName("access_token")]
        public required string Access_token { get; set; }

        [JsonPropertyName("token_type")]
        public required string Token_type { get; set; }

        /// <summary>
        /// Not required, so it stays 0 when omitted.
        /// </summary>
        [JsonPropertyName("expires_in")]
        public int Expires_in { get; set; }
    }
}
