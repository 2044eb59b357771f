/*
 * Turns an activation code into a panel address by asking a resolver service whose base address is
 * read from the environment on each call, and fetches that service's signup link.
 */
using GalriTo.Core.Models;

namespace GalriTo.Core.Networking;

public sealed record ResolvedServer(string Host, int Port, bool UseHttps, LiveStreamFormat StreamFormat);

/// <summary>Resolves an activation code to the provider's panel, at the address in GALRITO_RESOLVER_URL.</summary>
public static class CodeResolverClient
{
    private static Uri BaseUri
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("GALRITO_RESOLVER_URL");
            if (string.IsNullOrWhiteSpace(url))
                throw new HttpRequestException("GALRITO_RESOLVER_URL is not set");
            // The trailing slash makes relative paths extend the base: a base ending in "/api"
            // resolves "resolve" to "/api/resolve" instead of replacing "api".
            return new Uri(url.TrimEnd('/') + "/");
        }
    }

    public static async Task<ResolvedServer> ResolveAsync(string code)
    {
        var json = await Http.GetJsonAsync(new Uri(BaseUri, "resolve?code=" + Uri.EscapeDataString(code.Trim())))
            .ConfigureAwait(false);
        var host = json?["host"].Str() ?? throw new KeyNotFoundException(code);
        // Only a JSON true literal turns HTTPS on; a string "true" or the number 1 leaves it off.
        var https = json["https"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var format = string.Equals(json["stream_format"].Str(), "m3u8", StringComparison.OrdinalIgnoreCase)
            ? LiveStreamFormat.M3U8
            : LiveStreamFormat.Ts;
        var port = json["port"].Int();
        // A missing or zero port falls back to 443 with HTTPS and 80 without.
        return new ResolvedServer(host, port > 0 ? port : https ? 443 : 80, https, format);
    }

    public static async Task<Uri> FetchSignupUrlAsync()
    {
        var json = await Http.GetJsonAsync(new Uri(BaseUri, "signup")).ConfigureAwait(false);
        return new Uri(json?["url"].Str() ?? throw new HttpRequestException("no signup address"));
    }
}
