// Helpers shared by the stand-in servers for reading the JSON bodies CyreDor posts.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace CyreDor.StubServer;

internal static class StubJson
{
    public static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static async Task<string> ReadActionAsync(HttpRequest request)
        => Text((await ReadObjectAsync(request))?["action"]);

    public static string Text(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : string.Empty;
}
