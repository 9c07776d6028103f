/*
 * Reads the platform's .env file into a dictionary and updates selected keys in place. ReadAll
 * parses KEY=value lines on every call, skipping comments and malformed lines, and Get is a lookup
 * on its result. Set wraps a single pair and hands it to SetMany. SetMany rejects the whole batch
 * if any key is outside the fixed allow-list or any value spans more than one line; otherwise it
 * rewrites matching lines, keeps every other line, appends new keys, and replaces the file through
 * a temporary copy. The path is resolved once, at construction.
 */
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Reads and writes the platform's .env file.
///
/// The path is resolved through PlatformEnvFile.
///
/// WRITE PATH SAFETY RAIL: SetMany only writes whitelisted key NAMES
/// (see WritableKeys). Set funnels through the same SetMany, so there
/// is no back door that bypasses the policy.
/// </summary>
public sealed class EnvFileService : IEnvFileService
{
    /// <summary>
    /// Comparison is ordinal, so keys must match the casing listed here exactly; for example,
    /// postgres__defaultuser is refused.
    /// </summary>
    private static readonly HashSet<string> WritableKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "Postgres__DefaultUser",
        "Postgres__DefaultPassword",
        "Postgres__DefaultHost",
        "Postgres__DefaultPort",
        "Redis__ConfigurationHost",
        "Redis__ConfigurationPort",
        "Redis__ConfigurationPassword",
        "Minio__Endpoint",
        "Minio__AccessKey",
        "Minio__SecretKey",
        "Infrastructure__Minio__RootUser",
        "Infrastructure__Minio__RootPassword",
        "Nats__Url",
    };

    private readonly ILogger<EnvFileService> _logger;

    public EnvFileService(ILogger<EnvFileService> logger)
    {
        _logger = logger;
        // The path is fixed for the lifetime of this instance.
        EnvPath = ResolveEnvPath();
    }

    public string EnvPath { get; }

    public string? Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // Each call re-reads and re-parses the whole file. Results therefore reflect any writes
        // made since, at the cost of file I/O on every lookup.
        return ReadAll().TryGetValue(key, out var value) ? value : null;
    }

    public IReadOnlyDictionary<string, string> ReadAll()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        if (!File.Exists(EnvPath)) return result;

        foreach (var raw in File.ReadAllLines(EnvPath))
        {
            var line = raw.AsSpan();

            // Skip empty / comment lines.
            if (line.IsEmpty || line[0] == '#' || line[0] == ';') continue;

            var eq = line.IndexOf('=');
            // Lines with no '=', or with '=' as the first character, have no key and are skipped.
            // Only the first '=' splits the line, so A=b=c gives key A and value b=c. Comment
            // detection looks only at the first character, so indented # lines are not treated as
            // comments.
            if (eq <= 0) continue;

            var k = line[..eq].Trim().ToString();
            // The key is trimmed, but the value is kept exactly as written, including any spaces
            // after '='.
            var v = line[(eq + 1)..].ToString();

            // Strip a single surrounding pair of quotes.
            if (v.Length >= 2)
            {
                // Only one matching outer pair is removed. Inside double quotes, \" becomes ",
                // matching what the writer produces; other escape sequences are left as written.
                // For example, "a b" becomes a b, while a single quote character on its own stays.
                if (v[0] == '"' && v[^1] == '"')
                {
                    v = v[1..^1].Replace("\\\"", "\"");
                }
                else if (v[0] == '\'' && v[^1] == '\'')
                {
                    v = v[1..^1];
                }
            }

            // If a key appears again further down, it overwrites the earlier value, so the last
            // occurrence wins.
            result[k] = v;
        }

        return result;
    }

    /// <summary>
    /// Single-key writer. Routes through SetMany so callers get the same
    /// allow-list and quoting rules.
    /// </summary>
    public void Set(string key, string value)
    {
        SetMany(new Dictionary<string, string> { [key] = value });
    }

    /// <summary>
    /// Writes the given keys to the .env file. Only whitelisted keys are accepted.
    /// </summary>
    public void SetMany(IReadOnlyDictionary<string, string> updates)
    {
        ArgumentNullException.ThrowIfNull(updates);
        // An empty batch returns before touching the disk, so no file is created.
        if (updates.Count == 0) return;

        // Validate the full set up-front so a partial write (one key
        // accepted, the next one rejected) leaves the file untouched.
        foreach (var key in updates.Keys)
        {
            if (!WritableKeys.Contains(key))
            {
                throw new ArgumentException(
                    $"Refusing to write env key '{key}': not in the platform's writable namespace. " +
                    $"Allowed keys: {string.Join(", ", WritableKeys.OrderBy(x => x))}.",
                    nameof(updates));
            }

            var value = updates[key];
            // Null values pass this check and are later written as an empty value.
            if (value is not null && value.AsSpan().IndexOfAny('\r', '\n') >= 0)
            {
                throw new ArgumentException(
                    $"Refusing to write env key '{key}': value must be a single line.",
                    nameof(updates));
            }
        }

        // A missing file is treated as empty, so the first write creates it containing only the
        // appended keys.
        var existing = File.Exists(EnvPath)
            ? File.ReadAllLines(EnvPath).ToList()
            : new List<string>();

        // Replace existing lines in place so the comment-header above the
        // key stays intact.
        var seen = new HashSet<string>(updates.Keys, StringComparer.Ordinal);
        // Every line whose trimmed key matches is rewritten, so duplicated keys all receive the
        // new value. Removing the key from seen only stops it from being appended again below.
        for (var i = 0; i < existing.Count; i++)
        {
            var line = existing[i].AsSpan();
            if (line.IsEmpty || line[0] == '#' || line[0] == ';') continue;

            var eq = line.IndexOf('=');
            if (eq <= 0) continue;

            var k = line[..eq].Trim().ToString();
            if (updates.TryGetValue(k, out var newValue))
            {
                // The rewritten line uses the trimmed key, so any spacing around the original key
                // is lost along with the old value.
                existing[i] = $"{k}={QuoteIfNeeded(newValue)}";
                seen.Remove(k);
            }
        }

        // Append the keys that were not already present.
        foreach (var k in seen)
            existing.Add($"{k}={QuoteIfNeeded(updates[k])}");

        // Atomic write via temp + rename.
        var tmp = EnvPath + ".tmp";
        // Writing to a sibling .tmp file and then moving it over the target means readers see
        // either the old file or the new complete file, never a partly written one.
        File.Delete(tmp);
        using (var w = new StreamWriter(OwnerOnlyFile.Open(tmp, FileMode.CreateNew)))
            foreach (var line in existing) w.WriteLine(line);
        // The temp file is created owner-only read/write (outside Windows), so the secrets are never
        // readable by others, and the final file has that mode from the moment it appears.
        if (OperatingSystem.IsLinux())
        {
            // Restrict to rw for owner, nothing else.
            File.SetUnixFileMode(tmp,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        File.Move(tmp, EnvPath, overwrite: true);

        // Only key names are logged, never their values.
        _logger.LogInformation(
            "[EnvFileService] Updated {Count} key(s) in {Path}: {Keys}",
            updates.Count, EnvPath, string.Join(", ", updates.Keys));
    }

    /// <summary>
    /// Quotes a value when it contains whitespace or quote characters.
    /// Empty strings are written bare.
    /// </summary>
    private static string QuoteIfNeeded(string value)
    {
        // Null and empty both yield an empty value, giving KEY=.
        if (string.IsNullOrEmpty(value))
            return "";
        // Quoting is triggered by any whitespace or by either kind of quote. Only double quotes
        // are escaped, so pa ss"w becomes "pa ss\"w", while a#b and a$b stay bare.
        if (value.Any(c => char.IsWhiteSpace(c) || c == '"' || c == '\''))
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
        return value;
    }

    private static string ResolveEnvPath()
    {
        return PlatformEnvFile.ResolvePath(configuration: null);
    }
}
