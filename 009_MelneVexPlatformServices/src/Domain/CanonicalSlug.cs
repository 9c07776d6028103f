/*
 * Turns a raw app name into a lowercase slug and builds every per-app credential name from it: the
 * Postgres role and database, the Redis user, and the password or secret file names for Postgres,
 * Redis, NATS and MinIO. The static helpers that take a slot return the unsuffixed names when the
 * slot is null or empty. Otherwise they insert the slot, which is normalized by the same
 * constructor. The implicit conversions let a string and a slug stand in for each other, and any
 * string converted this way goes through the constructor's normalization.
 */
namespace MelneVex.Platform.Services.Domain;

/// <summary>
/// A canonical app slug value. Wraps a raw string and guarantees a deterministic
/// lowercase-alphanumeric normalization, with a safe fallback of "app" if the raw
/// value is null/empty/whitespace.
/// </summary>
public readonly record struct CanonicalSlug
{
    public string Value { get; }

    public CanonicalSlug(string raw)
    {
        // Null, empty or whitespace input falls back to "app" instead of throwing, so the
        // constructor always produces a non-empty value.
        if (string.IsNullOrWhiteSpace(raw))
        {
            Value = "app";
            return;
        }

        var sb = new System.Text.StringBuilder(raw.Length);
        // The input is lowercased before filtering. Letters and digits are kept, both '-' and '_'
        // become '-', and anything else, such as spaces or dots, is dropped. For example, "My_App
        // 2" becomes "my-app2".
        foreach (char c in raw.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c))
                sb.Append(c);
            else if (c is '-' or '_')
                sb.Append('-');
        }
        // Input made only of dropped characters, such as "!!!", also yields "app". Input made only
        // of dashes or underscores keeps them, so "__" gives "--".
        Value = sb.Length == 0 ? "app" : sb.ToString();
    }

    /// <summary>
    /// Dashes in the slug pass into these names unchanged, so the slug "my-app" gives the role
    /// "my-app_app", the database "my-app_db" and the Redis user "melnevex_my-app".
    /// </summary>
    public string RoleName => Value + "_app";
    public string DatabaseName => Value + "_db";
    public string PostgresPasswordFileName => ".pg-melnevex-" + Value + "-password";
    public string RedisUserName => "melnevex_" + Value;
    public string RedisPasswordFileName => ".redis-melnevex-" + Value + "-password";
    public string NatsPasswordFileName => ".nats-melnevex-" + Value + "-password";
    public string MinioSecretFileName => ".minio-melnevex-" + Value + "-secret";

    // ── Slot-aware naming helpers ──────────────────────────────────────
    //
    // Without a slot, apps keep their legacy Postgres identities
    // (e.g., "myapp_app", "myapp_db") for backward compatibility.
    // With a slot, apps get suffixed names to avoid collision with the
    // legacy roles/databases.
    //
    // Slot names are normalized via the same canonical form as slugs.

    /// <summary>
    /// Returns the Postgres role name for a given slug+slot combination.
    /// If <paramref name="slot"/> is non-empty, returns
    /// "{slug}_{slot}_app" (e.g., "myapp_inactive_app").
    /// Otherwise returns the legacy "{slug}_app" for backward compatibility
    /// with existing deployments.
    /// </summary>
    public static string RoleNameFor(string slug, string? slot)
        => string.IsNullOrEmpty(slot)
            ? new CanonicalSlug(slug).RoleName
            : $"{new CanonicalSlug(slug).Value}_{NormalizeSlotName(slot!)}_app";

    /// <summary>
    /// Returns the Postgres database name for a given slug+slot combination.
    /// If <paramref name="slot"/> is non-empty, returns
    /// "{slug}_{slot}_db" (e.g., "myapp_inactive_db").
    /// Otherwise returns the legacy "{slug}_db" for backward compatibility.
    /// </summary>
    public static string DatabaseNameFor(string slug, string? slot)
        => string.IsNullOrEmpty(slot)
            ? new CanonicalSlug(slug).DatabaseName
            : $"{new CanonicalSlug(slug).Value}_{NormalizeSlotName(slot!)}_db";

    /// <summary>
    /// Returns the on-disk password file name for a given slug+slot combination.
    /// If <paramref name="slot"/> is non-empty, returns
    /// ".pg-melnevex-{slug}-{slot}-password" (e.g., ".pg-melnevex-myapp-inactive-password").
    /// Otherwise returns the legacy ".pg-melnevex-{slug}-password".
    /// </summary>
    public static string PostgresPasswordFileNameFor(string slug, string? slot)
        => string.IsNullOrEmpty(slot)
            ? new CanonicalSlug(slug).PostgresPasswordFileName
            : $".pg-melnevex-{new CanonicalSlug(slug).Value}-{NormalizeSlotName(slot!)}-password";

    /// <summary>
    /// Normalizes a slot name to its canonical lowercase form.
    /// Uses the same algorithm as <see cref="CanonicalSlug"/> for consistency:
    /// lowercase, alphanumeric + dash/underscore (→ dash),
    /// whitespace-only input → "app" fallback.
    /// </summary>
    public static string NormalizeSlotName(string slot) => new CanonicalSlug(slot).Value;

    /// <summary>
    /// Every string-to-slug conversion runs the constructor, so callers passing a string always get
    /// the normalized form. Converting back to string returns Value.
    /// </summary>
    public static implicit operator CanonicalSlug(string raw) => new(raw);
    public static implicit operator string(CanonicalSlug slug) => slug.Value;

    public override string ToString() => Value;
}
