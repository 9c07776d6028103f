/*
 * Turns a key/value map into .env text: one KEY=value line per entry, in the map's enumeration
 * order, joined by LF with no trailing newline. Keys are only trimmed and must not end up empty.
 * Values are written bare unless they contain a quote-trigger character; in that case the whole
 * value is wrapped in double quotes, inner quotes and backslashes are escaped, and carriage
 * returns are dropped.
 */
using System.Text;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Serializes a flat key/value map to the standard .env file format with a
/// conservative quoting policy: values that contain none of the quote-trigger
/// characters (whitespace, '#', quotes, backslash, '$', line breaks) are
/// emitted as-is; everything else is wrapped in double quotes with the inner
/// double-quote and backslash characters escaped.
/// </summary>
public static class DotEnvWriter
{
    private const string SafeUnquotedChars =
        "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ" +
        "0123456789" +
        "-_.:/+=";

    /// <summary>
    /// Produces the file contents (LF line endings) for the
    /// given key/value map.
    /// </summary>
    public static string Write(IReadOnlyDictionary<string, string> envVars)
    {
        var sb = new StringBuilder();
        foreach (var kv in envVars)
        {
            var key = SanitizeKey(kv.Key);
            // A null value is written as an empty value, giving KEY= with nothing after it.
            var value = kv.Value ?? "";
            sb.Append(key)
              .Append('=')
              .Append(FormatValue(value))
              .Append('\n');
        }

        // Trim trailing newline.
        if (sb.Length > 0 && sb[^1] == '\n')
            sb.Length--;

        // An empty map yields an empty string.
        return sb.ToString();
    }

    private static string SanitizeKey(string key)
    {
        // Just trim.
        var trimmed = key.Trim();
        // Whitespace-only keys throw. Inner characters, including spaces or '=', pass through
        // unchanged.
        if (string.IsNullOrEmpty(trimmed))
            throw new ArgumentException("Environment variable name cannot be null or empty.", nameof(key));
        return trimmed;
    }

    private static string FormatValue(string value)
    {
        // Empty values stay bare, giving KEY=.
        if (value.Length == 0)
            return "";

        // If no character triggers quoting, emit raw.
        var needsQuotes = false;
        foreach (var c in value)
        {
            if (IsQuoteTrigger(c))
            {
                needsQuotes = true;
                break;
            }
        }

        if (!needsQuotes)
            return value;

        // Wrap in double quotes; escape inner quote and backslash.
        var sb = new StringBuilder(value.Length + 8);
        sb.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                // Carriage returns reach this switch only inside quoted output, because they are
                // triggers, and they are dropped here. Line feeds are kept literally inside the
                // quotes, so a CR LF pair inside a value becomes a single real line break.
                case '\r':
                    // Strip carriage returns.
                    break;
                case '"':
                    // Example: say "hi" becomes "say \"hi\"". The space and the quotes trigger
                    // quoting, and each inner quote gains a backslash.
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    private static bool IsQuoteTrigger(char c) => Array.IndexOf(QuoteTriggerChars, c) >= 0;

    /// <summary>
    /// Single quotes and dollar signs also trigger quoting, although only double quotes and
    /// backslashes are escaped inside the quotes.
    /// </summary>
    private static readonly char[] QuoteTriggerChars =
        { ' ', '\t', '#', '"', '\'', '\\', '$', '\n', '\r' };
}
