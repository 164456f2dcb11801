/*
 * Sends one user prompt to a chat-completions HTTP service and returns the text of the first
 * reply. The request and response classes mirror the JSON bodies, and the camel-case options map
 * property names such as Messages to "messages". The constructor points the given HttpClient at
 * BaseUrl and adds a bearer authorization header; Query then serializes a request, posts it and
 * reads back the first choice.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PridaRen.IA;

public class MistralRequest
{
    public string Model { get; set; } = "mistral-small-latest";
    public required MistralMessage[] Messages { get; set; }
}

public class MistralMessage
{
    public string Role { get; set; } = "user";
    public required string Content { get; set; }
}

public class MistralResponse
{
    public required MistralChoice[] Choices { get; set; }
}

public class MistralChoice
{
    public required MistralMessage Message { get; set; }
}

public class MistralService
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    // Adresse du service de chat, réglable (les essais la pointent sur 127.0.0.1)
    public static string BaseUrl = "https://api.mistral.ai/v1/";

    public MistralService( HttpClient httpClient, string apiKey )
    {
        _httpClient = httpClient;
        _apiKey = apiKey;

        // BaseUrl is read only here, so changing it afterwards does not move an existing instance.
        // Its trailing slash keeps the v1 segment when the relative path chat/completions is
        // resolved against it.
        _httpClient.BaseAddress = new Uri( BaseUrl );
        _httpClient.DefaultRequestHeaders.Add( "Authorization", "Bearer " + _apiKey );
    }

    public async Task<string> Query( string prompt )
    {
        var request = new MistralRequest
        {
            Model = "mistral-small-latest",
            Messages = new[]
            {
                new MistralMessage
                {
                    Role = "user",
                    Content = prompt
                }
            }
        };

        var requestJson = JsonSerializer.Serialize( request, _jsonOptions );
        var content = new StringContent( requestJson, System.Text.Encoding.UTF8, "application/json" );

        var response = await _httpClient.PostAsync( "chat/completions", content );

        var responseContent = await response.Content.ReadAsStringAsync();
        var mistralResponse = JsonSerializer.Deserialize<MistralResponse>( responseContent, _jsonOptions );

        // A null body or an empty choice array gives an empty string instead of an exception.
        if( mistralResponse == null || mistralResponse.Choices.Length == 0 )
        {
            return "";
        }

        return mistralResponse.Choices[0].Message.Content;
    }

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
