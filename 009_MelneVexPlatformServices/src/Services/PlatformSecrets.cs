/*
 * Resolves, generates, writes and deletes infrastructure credentials as files under
 * {DataPath}/config, where DataPath is read from the config key MelneVex:DataPath and falls back to
 * /data. Admin secrets for Postgres, Redis, MinIO and the NATS token go through Resolve, which
 * tries a config key, then an environment variable, then the file, and only then generates and
 * persists a value. Per-app, per-instance and NATS admin secrets skip the first two steps and use
 * only the file. Per-app file names and user names come from CanonicalSlug, so resolve, write and
 * delete for one slug all touch the same file. Every write goes through
 * PersistSecretToCanonicalFile, and callers must push each returned value into the service
 * themselves.
 */
using MelneVex.Platform.Services.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Provisions the master passwords / tokens for managed infrastructure
/// services (Redis, PostgreSQL, MinIO, NATS) on first platform start, and
/// resolves them on every subsequent boot.
///
/// Resolution order (each step short-circuits):
///   1. Explicit config key (override for tests / unusual hosting)
///   2. Environment variable (operator override)
///   3. Existing file under <c>{DataPath}/config/{FileName}</c>
///   4. Generate a fresh value and persist it to that file
/// </summary>
public static class PlatformSecrets
{
    /// <summary>
    /// These admin-secret file names sit directly under {DataPath}/config. The leading dot hides
    /// them from plain Unix directory listings.
    /// </summary>
    public const string RedisPasswordFileName = ".redis-melnevex-password";
    public const string PostgresPasswordFileName = ".pg-melnevex-password";
    public const string MinioRootUserFileName = ".minio-root-user";
    public const string MinioRootPasswordFileName = ".minio-root-password";
    public const string NatsTokenFileName = ".nats-token";

    /// <summary>NATS admin password file name.</summary>
    public const string NatsAdminPasswordFileName = ".nats-melnevex-password";

    /// <summary>The NATS admin user name written into nats-server.conf.</summary>
    public const string NatsAdminUserName = "melnevex";

    /// <summary>
    /// Username prefix used for per-app identities (Valkey ACL user, NATS user).
    /// </summary>
    public const string RedisAppUserPrefix = "melnevex_";

    // ------------------------------------------------------------------
    // Per-app credential filenames (keyed on the canonical app slug)
    // ------------------------------------------------------------------

    /// <summary>
    /// Per-app Postgres password file name (relative to the canonical
    /// config dir).
    /// </summary>
    public static string PostgresAppPasswordFileName(string appSlug)
        => new CanonicalSlug(appSlug).PostgresPasswordFileName;

    /// <summary>
    /// Per-(slug, slot) overload for multi-instance apps.
    /// </summary>
    public static string PostgresAppPasswordFileName(string appSlug, string? slot)
        => CanonicalSlug.PostgresPasswordFileNameFor(appSlug, slot);

    /// <summary>
    /// Per-app Valkey ACL username.
    /// </summary>
    public static string RedisAppUserName(string appSlug)
        => new CanonicalSlug(appSlug).RedisUserName;

    /// <summary>
    /// Strips <see cref="RedisAppUserPrefix"/> from a per-app Redis ACL
    /// username. Returns the input unchanged when the prefix is absent.
    /// </summary>
    public static string SlugFromRedisAppUser(string redisUser)
    {
        // Null or empty input yields an empty string rather than throwing, so callers need only
        // one emptiness check on the result.
        if (string.IsNullOrEmpty(redisUser)) return "";
        // The ordinal comparison makes the prefix match exact and case-sensitive. For example,
        // "melnevex_blog" becomes "blog", while "MELNEVEX_blog" is returned unchanged.
        if (!redisUser.StartsWith(RedisAppUserPrefix, StringComparison.Ordinal)) return redisUser;
        var stripped = redisUser.Substring(RedisAppUserPrefix.Length);
        return stripped;
    }

    /// <summary>
    /// The name comes from CanonicalSlug, so ResolveRedisAppPassword, WriteRedisAppPassword and
    /// DeleteRedisAppPassword always agree on one path per slug.
    /// </summary>
    public static string RedisAppPasswordFileName(string appSlug)
        => new CanonicalSlug(appSlug).RedisPasswordFileName;

    // Per-app NATS password file name.
    public static string NatsAppPasswordFileName(string appSlug)
        => new CanonicalSlug(appSlug).NatsPasswordFileName;

    // Per-app NATS username.
    public static string NatsAppUserName(string appSlug)
        => new CanonicalSlug(appSlug).RedisUserName;

    /// <summary>
    /// Reverse: strip the <see cref="RedisAppUserPrefix"/> to
    /// recover the app slug from a per-app NATS user.
    /// Symmetric pair with <see cref="NatsAppUserName"/>.
    /// </summary>
    public static string SlugFromNatsAppUser(string? natsUser)
    {
        // This strips the same way as SlugFromRedisAppUser but also accepts null. It tests
        // RedisAppUserPrefix because NatsAppUserName is built from the same RedisUserName value as
        // the Redis ACL user.
        if (string.IsNullOrEmpty(natsUser)) return "";
        if (!natsUser.StartsWith(RedisAppUserPrefix, StringComparison.Ordinal)) return natsUser;
        return natsUser.Substring(RedisAppUserPrefix.Length);
    }

    // ------------------------------------------------------------------
    // Per-instance NATS scoped channel drivers
    //
    // Each instance gets its own NATS user and password file, keyed on the
    // instance id so it does not collide with per-app passwords.
    // ------------------------------------------------------------------

    /// <summary>Returns the NATS username for a given instance.</summary>
    public static string NatsInstanceUserName(string instanceId)
        => new CanonicalSlug(instanceId).RedisUserName;

    /// <summary>Returns the password file name for a given instance.</summary>
    public static string NatsInstancePasswordFileName(string instanceId)
        => ".nats-instance-" + new CanonicalSlug(instanceId).Value + "-password";

    /// <summary>
    /// Resolve the per-instance NATS password. Generates and persists on
    /// first call (idempotent). Mirrors ResolveNatsAppPassword
    /// but uses the instance key.
    /// </summary>
    public static string ResolveNatsInstancePassword(
        IConfiguration config, string instanceId, ILogger? logger = null)
    {
        // The name wraps CanonicalSlug.Value of the instance id in a fixed ".nats-instance-"
        // prefix and "-password" suffix. DeleteNatsInstancePassword derives it the same way, so
        // both methods always target one file.
        var fileName = NatsInstancePasswordFileName(instanceId);
        // This same DataPath expression appears in every method here, including
        // PersistSecretToCanonicalFile, so the path read below matches the path written later.
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);

        // A file that is empty or whitespace-only after Trim counts as missing. It falls through
        // to generation, which overwrites it.
        if (File.Exists(filePath))
        {
            // Trimming drops a trailing newline or spaces added by hand, so they never become part
            // of the password.
            var existing = File.ReadAllText(filePath).Trim();
            if (!string.IsNullOrEmpty(existing))
            {
                logger?.LogDebug(
                    "PlatformSecrets: NATS instance password for {InstanceId} from {Path}",
                    instanceId, filePath);
                return existing;
            }
        }

        // This runs only on the first call, or after the file was deleted or emptied. Later calls
        // return the stored value, which makes the method idempotent.
        var value = GenerateAlphanumeric(32);
        PersistSecretToCanonicalFile(config, fileName, value, logger);
        // Only the file path is logged, never the password itself.
        logger?.LogInformation(
            "PlatformSecrets: generated new NATS instance password for {InstanceId} (file {Path}).",
            instanceId, filePath);
        return value;
    }

    /// <summary>
    /// Remove the per-instance NATS password file when an instance is
    /// disabled. No-op when the file is absent.
    /// </summary>
    public static void DeleteNatsInstancePassword(
        IConfiguration config, string instanceId, ILogger? logger = null)
    {
        // This uses the same name derivation as ResolveNatsInstancePassword. After the delete, the
        // next resolve for this instance generates a fresh password.
        var fileName = NatsInstancePasswordFileName(instanceId);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);

        // The existence check makes a repeated delete a silent no-op. It also means nothing is
        // logged when there was nothing to remove.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
            logger?.LogInformation(
                "PlatformSecrets: deleted per-instance NATS password file {Path} for {InstanceId}",
                filePath, instanceId);
        }
    }

    /// <summary>
    /// Resolve the Postgres master password.
    ///
    /// Order:
    ///   1. config["Postgres:DefaultPassword"], explicit operator override
    ///   2. env POSTGRES_PASSWORD, operator env override
    ///   3. <dataPath>/config/{PostgresPasswordFileName}, existing file
    ///   4. generate fresh → persist
    /// </summary>
    public static string ResolvePostgresPassword(IConfiguration config, ILogger? logger = null)
    {
        // The generator runs only when the config key, the env var and the file all come up empty.
        // Its 32-character output includes symbols.
        return Resolve(
            config,
            logger,
            configKey: "Postgres:DefaultPassword",
            envVarName: "POSTGRES_PASSWORD",
            fileName: PostgresPasswordFileName,
            generator: () => GenerateStrongPassword(32),
            logLabel: "Postgres");
    }

    /// <summary>
    /// Resolve the Redis admin (default user) password.
    /// Order: config key, env var, canonical file, generate.
    /// </summary>
    public static string ResolveRedisPassword(IConfiguration config, ILogger? logger = null)
    {
        // This generator is alphanumeric rather than GenerateStrongPassword, so the Redis admin
        // password never contains symbols.
        return Resolve(
            config,
            logger,
            configKey: "Redis:DefaultPassword",
            envVarName: "REDIS_PASSWORD",
            fileName: RedisPasswordFileName,
            generator: () => GenerateAlphanumeric(32),
            logLabel: "Redis admin (default user)");
    }

    /// <summary>
    /// Resolve, or generate on first call, a per-app Redis password.
    /// The value is persisted to {DataPath}/config under the per-app
    /// file name; the provisioning service creates the ACL user with it.
    /// </summary>
    public static string ResolveRedisAppPassword(
        IConfiguration config, string appSlug, ILogger? logger = null)
    {
        // Per-app passwords are resolved from the file or by generation only. No config key or env
        // var can override them.
        var fileName = RedisAppPasswordFileName(appSlug);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);

        // An empty or whitespace file is regenerated here. The per-app Postgres path throws in
        // that same case instead.
        if (File.Exists(filePath))
        {
            var existing = File.ReadAllText(filePath).Trim();
            if (!string.IsNullOrEmpty(existing))
            {
                logger?.LogDebug(
                    "PlatformSecrets: Redis app password for {Slug} from {Path}",
                    appSlug, filePath);
                return existing;
            }
        }

        // The value is stored before it is returned. The ACL user is not created here, so the
        // caller must apply the returned value to Redis.
        var value = GenerateAlphanumeric(32);
        PersistSecretToCanonicalFile(config, fileName, value, logger);
        logger?.LogInformation(
            "PlatformSecrets: generated new Redis ACL password for app {Slug} (file {Path}). " +
            "The provisioning service must create the ACL user " +
            "with this password via ACL SETUSER.",
            appSlug, filePath);
        return value;
    }

    /// <summary>Resolve the MinIO root user.</summary>
    public static string ResolveMinioRootUser(IConfiguration config, ILogger? logger = null)
    {
        // The root user name is generated as 16 alphanumeric characters when no config key, env
        // var or file supplies one.
        return Resolve(
            config,
            logger,
            configKey: "Infrastructure:Minio:RootUser",
            envVarName: "MINIO_ROOT_USER",
            fileName: MinioRootUserFileName,
            generator: () => GenerateAlphanumeric(16),
            logLabel: "MinIO root user");
    }

    /// <summary>Resolve the MinIO root password.</summary>
    public static string ResolveMinioRootPassword(IConfiguration config, ILogger? logger = null)
    {
        // The root password uses GenerateStrongPassword, so it may contain symbols, unlike the
        // root user.
        return Resolve(
            config,
            logger,
            configKey: "Infrastructure:Minio:RootPassword",
            envVarName: "MINIO_ROOT_PASSWORD",
            fileName: MinioRootPasswordFileName,
            generator: () => GenerateStrongPassword(32),
            logLabel: "MinIO root password");
    }

    /// <summary>Resolve the NATS auth token.</summary>
    public static string ResolveNatsToken(IConfiguration config, ILogger? logger = null)
    {
        // The token is 40 alphanumeric characters, longer than the 32 used for the other
        // alphanumeric secrets in this class.
        return Resolve(
            config,
            logger,
            configKey: "Nats:Token",
            envVarName: "NATS_TOKEN",
            fileName: NatsTokenFileName,
            generator: () => GenerateAlphanumeric(40),
            logLabel: "NATS token");
    }

    /// <summary>
    /// Resolve the NATS admin password.
    ///
    /// Resolution order: (1) .nats-melnevex-password file, (2) generate.
    /// Config keys and env vars do not participate, so the file stays the
    /// single source of truth.
    /// </summary>
    public static string ResolveNatsAdminPassword(IConfiguration config, ILogger? logger = null)
    {
        // Unlike the admin secrets resolved through Resolve, this reads only the file. Setting a
        // config key or env var has no effect on the NATS admin password.
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", NatsAdminPasswordFileName);
        if (File.Exists(filePath))
        {
            var existing = File.ReadAllText(filePath).Trim();
            if (!string.IsNullOrEmpty(existing))
            {
                logger?.LogDebug(
                    "PlatformSecrets: NATS admin password from {Path}",
                    filePath);
                return existing;
            }
        }

        // This runs only when the file is missing or blank, and its result replaces the file's
        // content. The new value must then reach the server configuration, which this method does
        // not write.
        var value = GenerateAlphanumeric(32);
        PersistSecretToCanonicalFile(config, NatsAdminPasswordFileName, value, logger);
        logger?.LogInformation(
            "PlatformSecrets: generated new NATS admin password (file {Path}). " +
            "The caller must write it into nats-server.conf for " +
            "the '{User}' user.",
            filePath, NatsAdminUserName);
        return value;
    }

    /// <summary>
    /// Resolve, or generate on first call, a per-app NATS password.
    /// Mirrors the Valkey per-app password pattern.
    /// </summary>
    public static string ResolveNatsAppPassword(
        IConfiguration config, string appSlug, ILogger? logger = null)
    {
        // The flow matches ResolveRedisAppPassword, using the NATS file name that CanonicalSlug
        // derives for the slug.
        var fileName = NatsAppPasswordFileName(appSlug);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);

        if (File.Exists(filePath))
        {
            var existing = File.ReadAllText(filePath).Trim();
            if (!string.IsNullOrEmpty(existing))
            {
                logger?.LogDebug(
                    "PlatformSecrets: NATS app password for {Slug} from {Path}",
                    appSlug, filePath);
                return existing;
            }
        }

        var value = GenerateAlphanumeric(32);
        PersistSecretToCanonicalFile(config, fileName, value, logger);
        logger?.LogInformation(
            "PlatformSecrets: generated new NATS password for app {Slug} (file {Path}). " +
            "The ApplyNatsUsers worker job must write this into " +
            "nats-server.conf for the per-app user.",
            appSlug, filePath);
        return value;
    }

    /// <summary>
    /// Resolve, or generate on first call, a per-app Postgres password.
    /// Each app connects as a dedicated Postgres role with its own password.
    /// </summary>
    public static Domain.PostgresPassword ResolvePostgresAppPassword(
        IConfiguration config,
        string appSlug,
        ILogger? logger = null)
    {
        // This passes a null slot to the shared core, which derives the file name via
        // CanonicalSlug.PostgresPasswordFileNameFor.
        return ResolvePostgresAppPasswordCore(config, appSlug, null, logger);
    }

    /// <summary>
    /// Per-(slug, slot) overload for multi-instance apps.
    /// </summary>
    public static Domain.PostgresPassword ResolvePostgresAppPassword(
        IConfiguration config,
        string appSlug,
        string? slot,
        ILogger? logger = null)
    {
        return ResolvePostgresAppPasswordCore(config, appSlug, slot, logger);
    }

    /// <summary>
    /// Unlike the other per-app resolvers, this one never regenerates over an existing file. A file
    /// that is too short or blank throws instead, so a role's password cannot silently diverge from
    /// the stored one. Generation happens only when the file does not exist at all.
    /// </summary>
    private static Domain.PostgresPassword ResolvePostgresAppPasswordCore(
        IConfiguration config,
        string appSlug,
        string? slot,
        ILogger? logger)
    {
        var fileName = PostgresAppPasswordFileName(appSlug, slot);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);
        // This tag is used only in log and exception text. For example, slot "b" gives " slot=b",
        // while a null or empty slot adds nothing.
        var slotTag = string.IsNullOrEmpty(slot) ? "" : " slot=" + slot;

        if (File.Exists(filePath))
        {
            var rawExisting = File.ReadAllText(filePath);
            var existing = rawExisting.Trim();
            // After Trim this test is the same as a non-empty check.
            if (!string.IsNullOrWhiteSpace(existing))
            {
                // Refuse to hand out a truncated password.
                if (existing.Length < 16)
                {
                    // Anything under 16 characters after trimming is rejected, although generated
                    // values are 32. For example, a file holding 10 characters throws here instead
                    // of being returned.
                    throw new InvalidOperationException(
                        $"BUG: canonical Postgres password file for slug={{{appSlug}}}{slotTag} " +
                        $"at {{{filePath}}} only has {existing.Length} chars after trim " +
                        $"(expected 32 from GenerateStrongPassword). " +
                        $"Aborting to avoid sending a truncated password to the container.");
                }
                // The slot tag appears in the message, so the debug log shows which slot's file
                // supplied the password.
                logger?.LogDebug(
                    "PlatformSecrets: Postgres app password for {Slug}{SlotTag} from {Path}",
                    appSlug, slotTag, filePath);
                // The stored value is returned without its surrounding whitespace.
                return (Domain.PostgresPassword)existing;
            }
            // An existing but blank file throws instead of generating, because a new value would
            // not match the role already created with the old one. Deleting the file is the only
            // way to get a new password through this method.
            throw new InvalidOperationException(
                $"BUG: canonical Postgres password file for slug={{{appSlug}}}{slotTag} " +
                $"exists at {{{filePath}}} but its content is empty/whitespace after Trim(). " +
                $"Refusing to auto-generate a NEW password (would cause 28P01 auth drift). " +
                $"To trigger a clean rotation, DELETE the canonical file explicitly then reconcile.");
        }

        // This is the only place that generates here, and it runs only when no file exists for
        // this slug and slot.
        var value = GenerateStrongPassword(32);
        // This guards the generator's output: 32 characters are requested, and at least 16 are
        // required.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 16)
        {
            throw new InvalidOperationException(
                $"BUG: GenerateStrongPassword(32) produced null/too-short output for slug={{{appSlug}}}{slotTag}. " +
                $"Length={(value == null ? "null" : value.Length.ToString())}. " +
                $"Refusing to create a Postgres role with an empty/weak password.");
        }
        // The value is persisted only after the checks pass, so a rejected value never reaches
        // disk.
        PersistSecretToCanonicalFile(config, fileName, value, logger);
        // The role itself is not created here; the caller must apply the returned value to
        // Postgres.
        logger?.LogInformation(
            "PlatformSecrets: generated new Postgres app password for app {Slug}{SlotTag} (file {Path}). " +
            "The provisioning service must create the role with this password " +
            "via CREATE ROLE / ALTER ROLE.",
            appSlug, slotTag, filePath);
        // The newly generated value is returned, and it is now also the content of the file.
        return (Domain.PostgresPassword)value;
    }

    /// <summary>
    /// This overwrites the file unconditionally. ResolveRedisPassword still returns a value set in
    /// Redis:DefaultPassword or REDIS_PASSWORD ahead of this file.
    /// </summary>
    public static void WriteRedisPassword(IConfiguration config, string password, ILogger? logger = null)
    {
        // The write goes through the shared persistence helper, so the file gets owner-only
        // permissions.
        PersistSecretToCanonicalFile(config, RedisPasswordFileName, password, logger);
    }

    // Per-app Redis password canonical write.
    public static void WriteRedisAppPassword(IConfiguration config, string appSlug, string password, ILogger? logger = null)
    {
        // Per-app resolution reads only the file, so the next ResolveRedisAppPassword for this
        // slug returns exactly this value.
        PersistSecretToCanonicalFile(config, RedisAppPasswordFileName(appSlug), password, logger);
    }

    /// <summary>
    /// After this delete, the next ResolveRedisAppPassword for the slug generates and stores a
    /// fresh password.
    /// </summary>
    public static void DeleteRedisAppPassword(IConfiguration config, string appSlug, ILogger? logger = null)
    {
        var fileName = RedisAppPasswordFileName(appSlug);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);
        // A missing file is a silent no-op.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
            logger?.LogInformation(
                "PlatformSecrets: deleted per-app Redis password file {Path} for slug {Slug}",
                filePath, appSlug);
        }
    }

    /// <summary>
    /// Like the Redis writer, this file loses to Postgres:DefaultPassword or POSTGRES_PASSWORD when
    /// either is set.
    /// </summary>
    public static void WritePostgresPassword(IConfiguration config, string password, ILogger? logger = null)
    {
        PersistSecretToCanonicalFile(config, PostgresPasswordFileName, password, logger);
    }

    /// <summary>
    /// The written token is shadowed by Nats:Token or NATS_TOKEN whenever either of those is set.
    /// </summary>
    public static void WriteNatsToken(IConfiguration config, string token, ILogger? logger = null)
    {
        PersistSecretToCanonicalFile(config, NatsTokenFileName, token, logger);
    }

    /// <summary>
    /// ResolveNatsAdminPassword reads only this file, so whatever is written here is what it
    /// returns next.
    /// </summary>
    public static void WriteNatsAdminPassword(IConfiguration config, string password, ILogger? logger = null)
    {
        PersistSecretToCanonicalFile(config, NatsAdminPasswordFileName, password, logger);
    }

    /// <summary>
    /// The next ResolveNatsAppPassword for this slug returns this value.
    /// </summary>
    public static void WriteNatsAppPassword(IConfiguration config, string appSlug, string password, ILogger? logger = null)
    {
        PersistSecretToCanonicalFile(config, NatsAppPasswordFileName(appSlug), password, logger);
    }

    /// <summary>
    /// Deletes the per-app NATS password file if it exists.
    /// </summary>
    public static void DeleteNatsAppPassword(IConfiguration config, string appSlug, ILogger? logger = null)
    {
        // This uses the same file name as the NATS per-app resolver and writer, so a later resolve
        // generates a new password.
        var fileName = NatsAppPasswordFileName(appSlug);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
            logger?.LogInformation(
                "PlatformSecrets: deleted per-app NATS password file {Path} for slug {Slug}",
                filePath, appSlug);
        }
    }

    /// <summary>
    /// This slot-less overload passes a null slot, so it writes the file that the slot-less
    /// ResolvePostgresAppPassword reads.
    /// </summary>
    public static void WritePostgresAppPassword(IConfiguration config, string appSlug, string password, ILogger? logger = null)
    {
        // Overwriting also replaces a blank or short file, which the Postgres resolver would
        // otherwise refuse to read.
        PersistSecretToCanonicalFile(config, PostgresAppPasswordFileName(appSlug, slot: null), password, logger);
    }

    /// <summary>
    /// Per-(slug, slot) overload for multi-instance apps.
    /// </summary>
    public static void WritePostgresAppPassword(
        IConfiguration config,
        string appSlug,
        string slot,
        string password,
        ILogger? logger = null)
    {
        // The slot must match the one the resolver is called with, because a different slot yields
        // a different file name.
        PersistSecretToCanonicalFile(config, PostgresAppPasswordFileName(appSlug, slot), password, logger);
    }

    /// <summary>
    /// Deletes the per-app Postgres password file if it exists.
    /// </summary>
    public static void DeletePostgresAppPassword(IConfiguration config, string appSlug, ILogger? logger = null)
        => DeletePostgresAppPassword(config, appSlug, slot: null, logger);

    /// <summary>
    /// Per-(slug, slot) overload. Deletes the per-(slug, slot)
    /// password file.
    /// </summary>
    public static void DeletePostgresAppPassword(
        IConfiguration config,
        string appSlug,
        string? slot,
        ILogger? logger = null)
    {
        // The file name matches ResolvePostgresAppPasswordCore for the same slug and slot.
        // Deleting it lets the next resolve generate a fresh password instead of throwing.
        var fileName = PostgresAppPasswordFileName(appSlug, slot);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
            // A null slot is logged as "(legacy)".
            logger?.LogInformation(
                "PlatformSecrets: deleted per-app Postgres password file {Path} for slug {Slug} slot {Slot}",
                filePath, appSlug, slot ?? "(legacy)");
        }
    }

    /// <summary>
    /// The written user name is shadowed by Infrastructure:Minio:RootUser or MINIO_ROOT_USER when
    /// either is set.
    /// </summary>
    public static void WriteMinioRootUser(IConfiguration config, string user, ILogger? logger = null)
    {
        PersistSecretToCanonicalFile(config, MinioRootUserFileName, user, logger);
    }

    /// <summary>
    /// The written password is shadowed by Infrastructure:Minio:RootPassword or MINIO_ROOT_PASSWORD
    /// when either is set.
    /// </summary>
    public static void WriteMinioRootPassword(IConfiguration config, string password, ILogger? logger = null)
    {
        PersistSecretToCanonicalFile(config, MinioRootPasswordFileName, password, logger);
    }

    /// <summary>
    /// Per-app MinIO service-account secret file name.
    /// </summary>
    public static string MinioAppSecretFileName(string appSlug)
        => new CanonicalSlug(appSlug).MinioSecretFileName;

    /// <summary>
    /// Resolve, or generate on first call, a per-app MinIO service-account
    /// secret. The provisioning service must create the service account in
    /// MinIO with this secret.
    /// </summary>
    public static string ResolveMinioAppSecret(IConfiguration config, string appSlug, ILogger? logger = null)
    {
        // The MinIO secret follows the same file-only pattern as the other per-app resolvers: a
        // blank file is regenerated over.
        var fileName = MinioAppSecretFileName(appSlug);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);

        if (File.Exists(filePath))
        {
            var existing = File.ReadAllText(filePath).Trim();
            if (!string.IsNullOrEmpty(existing))
            {
                logger?.LogDebug(
                    "PlatformSecrets: MinIO app secret for {Slug} from {Path}",
                    appSlug, filePath);
                return existing;
            }
        }

        // The secret comes from MinIoPolicyBuilder.GenerateServiceSecret with length 40, not from
        // the generators in this class.
        var value = MinIoPolicyBuilder.GenerateServiceSecret(40);
        PersistSecretToCanonicalFile(config, fileName, value, logger);
        logger?.LogInformation(
            "PlatformSecrets: generated new MinIO service-account secret for app {Slug} (file {Path}). " +
            "The provisioning service must create the service account with this secret " +
            "via mc admin user add.",
            appSlug, filePath);
        return value;
    }

    /// <summary>
    /// The next ResolveMinioAppSecret for this slug returns this value.
    /// </summary>
    public static void WriteMinioAppSecret(IConfiguration config, string appSlug, string secret, ILogger? logger = null)
    {
        PersistSecretToCanonicalFile(config, MinioAppSecretFileName(appSlug), secret, logger);
    }

    /// <summary>
    /// A missing file is a silent no-op. After a delete, the next resolve generates a new secret.
    /// </summary>
    public static void DeleteMinioAppSecret(IConfiguration config, string appSlug, ILogger? logger = null)
    {
        var fileName = MinioAppSecretFileName(appSlug);
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
            logger?.LogInformation(
                "PlatformSecrets: deleted per-app MinIO secret file {Path} for slug {Slug}",
                filePath, appSlug);
        }
    }

    // ----------------------------------------------------------------
    // Internal helpers
    // ----------------------------------------------------------------

    private static string Resolve(
        IConfiguration config,
        ILogger? logger,
        string configKey,
        string envVarName,
        string fileName,
        Func<string> generator,
        string logLabel)
    {
        // The config value is returned untrimmed and the file is never consulted or updated. For
        // example, with Postgres:DefaultPassword set to "x", the result is "x" even if the file
        // holds another value.
        var value = config[configKey];
        if (!string.IsNullOrEmpty(value))
        {
            logger?.LogDebug("PlatformSecrets: {Label} from config key {Key}", logLabel, configKey);
            return value;
        }

        // The env var is consulted only when the config key is null or empty, and its value is
        // also returned untrimmed.
        var envValue = Environment.GetEnvironmentVariable(envVarName);
        if (!string.IsNullOrEmpty(envValue))
        {
            logger?.LogDebug("PlatformSecrets: {Label} from env var {Var}", logLabel, envVarName);
            return envValue;
        }

        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);
        // Only file contents are trimmed, so a trailing newline in the file does not become part
        // of the secret.
        if (File.Exists(filePath))
        {
            var fromFile = File.ReadAllText(filePath).Trim();
            if (!string.IsNullOrEmpty(fromFile))
            {
                logger?.LogDebug("PlatformSecrets: {Label} from {Path}", logLabel, filePath);
                return fromFile;
            }
        }

        // The generated value is written before it is returned, so the next call stops at the file
        // step and returns the same value.
        var generated = generator();
        PersistSecretToCanonicalFile(config, fileName, generated, logger);
        return generated;
    }

    /// <summary>
    /// Read a secret file under {DataPath}/config without generating it.
    /// Returns null if the file does not exist or is empty.
    /// </summary>
    public static string? ReadCanonicalSecretFile(IConfiguration config, string fileName, ILogger? logger = null)
    {
        // This is a read-only counterpart of the file step in Resolve: it never generates or
        // writes. Any file name works, for example one returned by the name helpers above.
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);
        if (!File.Exists(filePath))
        {
            return null;
        }

        var value = File.ReadAllText(filePath).Trim();
        // Whitespace-only content is reported as null, the same as a missing file.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Remove a secret file under {DataPath}/config if it exists. Silent
    /// no-op if the file is absent.
    /// </summary>
    public static void DeleteCanonicalSecretFile(IConfiguration config, string fileName, ILogger? logger = null)
    {
        // This accepts any file name and never checks which secret it belongs to.
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var filePath = Path.Combine(dataPath, "config", fileName);
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
            logger?.LogInformation(
                "PlatformSecrets: deleted canonical secret file {Path}", filePath);
        }
    }

    /// <summary>
    /// Every write and generate path in this class ends here, so all secrets share one location and
    /// one permission rule.
    /// </summary>
    public static void PersistSecretToCanonicalFile(
        IConfiguration config,
        string fileName,
        string value,
        ILogger? logger)
    {
        var dataPath = config["MelneVex:DataPath"] ?? "/data";
        var dir = Path.Combine(dataPath, "config");
        var filePath = Path.Combine(dir, fileName);
        // The parent is the config directory, unless fileName carries a subdirectory, which is
        // then created as well.
        var parent = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(parent))
        {
            // CreateDirectory does nothing when the directory exists, so the first boot and later
            // writes take the same path.
            Directory.CreateDirectory(parent);
        }
        // The value is written exactly as given, with no trailing newline, and any previous
        // content is replaced.
        using (var w = new StreamWriter(OwnerOnlyFile.Open(filePath, FileMode.Create)))
            w.Write(value);

        // Restrict the secret to owner read/write (0600).
        // Windows has no Unix file modes, so it is skipped there.
        if (!OperatingSystem.IsWindows())
        {
            // The mode is applied on every write, so a file that existed with wider permissions is
            // narrowed back to owner read/write.
            File.SetUnixFileMode(filePath,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        logger?.LogInformation(
            "PlatformSecrets: persisted {File} to {Path} (chmod 600)",
            fileName, filePath);
    }

    /// <summary>
    /// Generate a strong random password (mixed case + digits + symbols)
    /// from a cryptographic random source.
    /// </summary>
    public static string GenerateStrongPassword(int length)
    {
        const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string lower = "abcdefghijkmnpqrstuvwxyz";
        const string digits = "23456789";
        const string symbols = "!@#$%^&*-_=+";
        const string allChars = upper + lower + digits + symbols;

        // One cryptographically random byte is drawn per character. A length of 0 yields an empty
        // string.
        Span<byte> bytes = stackalloc byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);

        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            // Each byte is reduced modulo 68 to pick a character. For example, byte 200 gives 200
            // % 68 = 64, which falls in the symbols and selects '-'.
            chars[i] = allChars[bytes[i] % allChars.Length];
        }

        // Guarantee at least one character of each class so the
        // resulting password always satisfies naive complexity policies.
        if (length >= 4)
        {
            // The first four positions are overwritten, reusing their bytes modulo each class
            // size. For example, byte 200 at position 0 gives upper[200 % 24 = 8] = 'J'. The
            // classes therefore always appear in this fixed order at the start, and lengths below
            // 4 get no guarantee.
            chars[0] = upper[bytes[0] % upper.Length];
            chars[1] = lower[bytes[1] % lower.Length];
            chars[2] = digits[bytes[2] % digits.Length];
            chars[3] = symbols[bytes[3] % symbols.Length];
        }

        return new string(chars);
    }

    /// <summary>
    /// Generate an alphanumeric credential: no symbols, but at least one
    /// upper, one lower, and one digit so naive complexity policies still
    /// pass. Suitable for values that must survive shell interpolation,
    /// YAML scalars and HTTP headers.
    /// </summary>
    public static string GenerateAlphanumeric(int length)
    {
        // The same look-alike-free sets are used as in GenerateStrongPassword, without symbols,
        // giving 56 characters in total.
        const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string lower = "abcdefghijkmnpqrstuvwxyz";
        const string digits = "23456789";
        const string allChars = upper + lower + digits;

        Span<byte> bytes = stackalloc byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);

        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            // For example, byte 200 gives 200 % 56 = 32, which is lower[8] = 'i'.
            chars[i] = allChars[bytes[i] % allChars.Length];
        }

        if (length >= 3)
        {
            // Positions 0 to 2 are forced to an upper-case letter, a lower-case letter and a
            // digit. Lengths below 3 get no such guarantee.
            chars[0] = upper[bytes[0] % upper.Length];
            chars[1] = lower[bytes[1] % lower.Length];
            chars[2] = digits[bytes[2] % digits.Length];
        }

        return new string(chars);
    }
}
