/*
 * Parses an instance's KEY=VALUE settings file line by line into an AppBackupEnvFile.
 * PG_*_DATABASE and MINIO_*_BUCKET keys add to lists, and PG_*_USER keys map a slot suffix to a
 * user. A fixed set of keys fills the MinIO settings, the optional hook commands and the endpoint.
 * The pattern keys are tested before the fixed keys, and any key that matches neither is ignored.
 */
using System.Text.RegularExpressions;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Reads an instance's rendered .env and extracts what the app backup service
/// needs: which databases, buckets and infra credentials this instance owns,
/// plus its optional backup hooks and backup endpoint.
/// </summary>
public static partial class AppBackupEnvFileReader
{
    /// <summary>
    /// Group 1 captures the suffix with its leading underscore, which links each database to the
    /// user key of the same slot in PgUserBySlot; keys must be uppercase to match.
    /// </summary>
    [GeneratedRegex(@"^PG(_[A-Z0-9]+)?_DATABASE$")]
    private static partial Regex PgDatabasePattern();

    [GeneratedRegex(@"^PG(_[A-Z0-9]+)?_USER$")]
    private static partial Regex PgUserPattern();

    [GeneratedRegex(@"^MINIO(_[A-Z0-9]+)?_BUCKET$")]
    private static partial Regex MinioBucketPattern();

    public static AppBackupEnvFile Read(string envFilePath)
    {
        // A missing file throws instead of yielding an empty result, so callers cannot take it for
        // an instance with nothing to back up.
        if (!File.Exists(envFilePath))
        {
            throw new FileNotFoundException(
                $"Instance .env not found at '{envFilePath}'. The platform renders it at install time; " +
                $"an instance without one cannot be backed up (it predates the env-file contract).");
        }

        var env = new AppBackupEnvFile();

        foreach (var rawLine in File.ReadAllLines(envFilePath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            var eq = line.IndexOf('=');
            // This skips lines with no '=' and lines that start with '=', which would give an
            // empty key.
            if (eq <= 0)
                continue;

            var key = line[..eq].Trim();
            // Only the first '=' splits the line, so values may contain '='. Quote characters of
            // either kind are trimmed from both ends, so KEY = "a=b" gives key KEY and value a=b.
            var value = line[(eq + 1)..].Trim().Trim('"', '\'');

            var pgDb = PgDatabasePattern().Match(key);
            // An empty value is skipped, so a database key that is present but blank contributes
            // nothing.
            if (pgDb.Success && value.Length > 0)
            {
                env.PgDatabases.Add(value);
                // Slot "" -> default DB, otherwise multi-DB slot (e.g. "_JOB").
                env.PgSlotByDatabase[value] = pgDb.Groups[1].Value;
                continue;
            }

            var pgUser = PgUserPattern().Match(key);
            if (pgUser.Success && value.Length > 0)
            {
                // If the same slot appears twice, the later key replaces the earlier user.
                env.PgUserBySlot[pgUser.Groups[1].Value] = value;
                continue;
            }

            if (MinioBucketPattern().IsMatch(key) && value.Length > 0)
            {
                env.MinioBuckets.Add(value);
                continue;
            }

            // MinIO settings keep an empty value as an empty string, while the hook and endpoint
            // keys store null, so callers can test those for absence.
            switch (key)
            {
                case "MINIO_ENDPOINT":
                    env.MinioEndpoint = value;
                    break;
                case "MINIO_ACCESS_KEY":
                    env.MinioAccessKey = value;
                    break;
                case "MINIO_SECRET_KEY":
                    env.MinioSecretKey = value;
                    break;
                case "MELNEVEX_BACKUP_PRE_COMMAND":
                    env.BackupPreCommand = NullIfEmpty(value);
                    break;
                case "MELNEVEX_BACKUP_POST_COMMAND":
                    env.BackupPostCommand = NullIfEmpty(value);
                    break;
                case "MELNEVEX_BACKUP_ENDPOINT":
                    env.BackupEndpoint = NullIfEmpty(value);
                    break;
            }
        }

        return env;
    }

    private static string? NullIfEmpty(string v) => v.Length == 0 ? null : v;
}
