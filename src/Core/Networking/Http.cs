/*
 * Shared HTTP access: one client for the whole app, a JSON fetch that turns 404 into a missing-key
 * error, and lenient readers for the loosely typed values panels send.
 */
using System.Text.Json.Nodes;

namespace GalriTo.Core.Networking;

internal static class Http
{
    public static HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<JsonNode?> GetJsonAsync(Uri uri, CancellationToken ct = default)
    {
        using var response = await Client.GetAsync(uri, ct).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new KeyNotFoundException(uri.AbsolutePath);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A blank body gives null instead of a parse error; other failing statuses throw from
        // EnsureSuccessStatusCode.
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    // Xtream panels send numbers as numbers or as strings, and empty strings for none.
    public static string? Str(this JsonNode? node) => node switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => string.IsNullOrWhiteSpace(s) ? null : s,
        JsonValue v => v.ToJsonString(),
        JsonArray a => a.Select(Str).FirstOrDefault(s => s is not null),
        _ => null,
    };

    /// <summary>
    /// Int and Long go through Str, so "42" and 42 both read as 42, while a missing node, a blank
    /// string or 1.5 reads as 0.
    /// </summary>
    public static int Int(this JsonNode? node) =>
        int.TryParse(node.Str(), out var n) ? n : 0;

    public static long Long(this JsonNode? node) =>
        long.TryParse(node.Str(), out var n) ? n : 0;
}
