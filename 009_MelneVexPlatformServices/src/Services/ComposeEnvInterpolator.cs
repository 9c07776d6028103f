/*
 * Resolves variable references in compose YAML text the way docker/podman compose does before it
 * parses the file: ${NAME}, ${NAME:-default} (default when unset or empty), ${NAME-default}
 * (default when unset), ${NAME:?message} / ${NAME?message} (error when missing) and bare $NAME.
 * "$$" stands for a literal dollar sign. A name the lookup doesn't know becomes an empty string.
 */
using System.Text;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Compose-style ${VAR} interpolation over a name lookup.
/// </summary>
public static class ComposeEnvInterpolator
{
    /// <exception cref="InvalidOperationException">A ${NAME:?msg} or ${NAME?msg} reference is missing.</exception>
    public static string Interpolate(string compose, Func<string, string?> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        if (string.IsNullOrEmpty(compose) || !compose.Contains('$')) return compose ?? "";

        var sb = new StringBuilder(compose.Length);
        var i = 0;
        while (i < compose.Length)
        {
            var c = compose[i];
            if (c != '$' || i + 1 >= compose.Length)
            {
                sb.Append(c);
                i++;
                continue;
            }

            var next = compose[i + 1];
            if (next == '$')
            {
                sb.Append('$');
                i += 2;
            }
            else if (next == '{')
            {
                var close = compose.IndexOf('}', i + 2);
                if (close < 0)
                {
                    sb.Append(compose, i, compose.Length - i);
                    break;
                }
                sb.Append(ResolveBraced(compose.Substring(i + 2, close - i - 2), lookup));
                i = close + 1;
            }
            else if (IsNameStart(next))
            {
                var end = i + 1;
                while (end < compose.Length && IsNamePart(compose[end])) end++;
                sb.Append(lookup(compose[(i + 1)..end]) ?? "");
                i = end;
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    private static string ResolveBraced(string expr, Func<string, string?> lookup)
    {
        var n = 0;
        while (n < expr.Length && IsNamePart(expr[n])) n++;
        var name = expr[..n];
        var rest = expr[n..];
        var value = name.Length > 0 ? lookup(name) : null;

        if (rest.Length == 0) return value ?? "";
        if (rest.StartsWith(":-", StringComparison.Ordinal)) return string.IsNullOrEmpty(value) ? rest[2..] : value;
        if (rest.StartsWith('-')) return value ?? rest[1..];
        if (rest.StartsWith(":?", StringComparison.Ordinal))
            return string.IsNullOrEmpty(value) ? throw Missing(name, rest[2..]) : value;
        if (rest.StartsWith('?')) return value ?? throw Missing(name, rest[1..]);
        if (rest.StartsWith(":+", StringComparison.Ordinal)) return string.IsNullOrEmpty(value) ? "" : rest[2..];
        if (rest.StartsWith('+')) return value is null ? "" : rest[1..];
        return value ?? "";
    }

    private static InvalidOperationException Missing(string name, string message)
        => new($"Required variable {name} is missing a value: {(message.Length > 0 ? message : "not set")}");

    private static bool IsNameStart(char c) => c == '_' || char.IsAsciiLetter(c);
    private static bool IsNamePart(char c) => c == '_' || char.IsAsciiLetterOrDigit(c);
}
