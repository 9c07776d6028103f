namespace BradeTro.Web.Controllers.OpenIddict;

public static class OpenIddictWildcardRedirectUriMatcher
{
    /// <summary>
    /// Validates whether a requested redirect URI is allowed by a set
    /// of registered redirect URIs, including support for MCP wildcard patterns.
    /// </summary>
    public static Task<bool> ValidateAsync(
        string? requestedUri,
        IReadOnlyList<string> registeredUris)
    {
        if (string.IsNullOrEmpty(requestedUri))
            return Task.FromResult(false);

        if (!Uri.TryCreate(requestedUri, UriKind.Absolute, out var requested))
            return Task.FromResult(false);

        // Require HTTPS
        if (requested.Scheme != "https")
            return Task.FromResult(false);

        // The first registered entry that matches wins. Entries that are not absolute URIs are
        // skipped, and registered http entries can never match because the requested URI must be
        // https.
        foreach (var registered in registeredUris)
        {
            if (!Uri.TryCreate(registered, UriKind.Absolute, out var reg))
                continue;

            // Scheme + host + port must always match
            if (reg.Scheme != requested.Scheme ||
                reg.Host   != requested.Host   ||
                reg.Port   != requested.Port)
                continue;

            // Trailing slashes are trimmed on both sides, so /cb/ and /cb match exactly.
            var regPath = reg.AbsolutePath.TrimEnd('/');
            var reqPath = requested.AbsolutePath.TrimEnd('/');

            // Wildcard match: registered path ends with /* and requested path starts with the prefix
            if (regPath.EndsWith("/*", StringComparison.Ordinal))
            {
                var prefix = regPath[..^1]; // strip trailing '*'
                if (reqPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return Task.FromResult(true);
                continue;
            }

            // Exact match
            if (string.Equals(regPath, reqPath, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(true);
        }

        // Also returned when the registered list is empty.
        return Task.FromResult(false);
    }
}
