/*
 * Decides whether a comma-separated scope list grants deployment to one instance, comparing each
 * trimmed entry with deploy: plus the id.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Pure scope-string parser for deploy authorization. A deploy scope has
/// the form <c>deploy:&lt;instance-id&gt;</c>; scopes are comma-delimited.
/// </summary>
public static class DeployScopes
{
    /// <summary>
    /// Returns true if any comma-delimited scope matches <c>deploy:&lt;instanceId&gt;</c>
    /// (case-insensitive).
    /// </summary>
    public static bool Matches(string? scopes, string? instanceId)
    {
        // Null or blank input on either side never matches.
        if (string.IsNullOrWhiteSpace(scopes) || string.IsNullOrWhiteSpace(instanceId))
            return false;
        var expected = "deploy:" + instanceId.Trim();
        var parts = scopes.Split(',');
        foreach (var raw in parts)
        {
            var s = raw.Trim();
            // For example, "read, Deploy:Web1 " matches the instance id web1.
            if (s.Equals(expected, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
