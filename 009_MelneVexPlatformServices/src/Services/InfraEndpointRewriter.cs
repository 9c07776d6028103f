/*
 * Turns .env URLs that name shared infra service hosts into loopback URLs, so host-side backup
 * code can reach the published ports. URLs that do not parse, or whose host is not in the map,
 * pass through unchanged.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// The app's .env refers to the shared infra containers by their service names
/// (melnevex-postgres, melnevex-minio, …). The backup runner runs on the host, so
/// those names are rewritten to loopback when talking to the shared containers.
/// </summary>
public static class InfraEndpointRewriter
{
    /// <summary>Maps in-Compose service names back to the loopback-published form.</summary>
    public static string RewriteHost(string host) =>
        host switch
        {
            "melnevex-postgres" or "melnevex-redis" or "melnevex-minio" or "melnevex-nats" => "127.0.0.1",
            _ => host
        };

    public static string Rewrite(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return url;
        var newHost = RewriteHost(parsed.Host);
        if (newHost == parsed.Host) return url;
        var pathAndQuery = parsed.AbsolutePath == "/" ? parsed.Query : parsed.PathAndQuery;
        var userInfo = string.IsNullOrEmpty(parsed.UserInfo) ? "" : parsed.UserInfo + "@";
        return $"{parsed.Scheme}://{userInfo}{newHost}:{parsed.Port}{pathAndQuery}";
    }
}
