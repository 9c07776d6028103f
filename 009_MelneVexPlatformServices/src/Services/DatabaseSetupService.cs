/*
 * Drives the setup wizard's database steps. TestConnectionAsync probes PostgreSQL credentials
 * without saving anything. ApplyDatabaseAsync turns the wizard's choice into one
 * ConnectionStrings__DefaultConnection line in the platform .env file, records the backend through
 * SystemConfigService and fires a service restart. InitDatabaseAsync then clears stale SQLite
 * migration locks, migrates, seeds and creates sign-in scopes in a single DI scope.
 * InstallPostgresAsync prepares a local server through shell commands and IPostgresService.
 * Host-side types are reached by reflection and name lookup, so any piece that cannot be found is
 * skipped rather than failing the run.
 */
using System.Data.Common;
using System.Reflection;
using MelneVex.Platform.Services.Endpoints;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Service for database setup operations including testing connections,
/// applying configuration, and initializing the database.
/// </summary>
public class DatabaseSetupService
{
    private readonly ILogger<DatabaseSetupService> _logger;
    /// <summary>
    /// Receives the ControlPlaneBackendInfo built by ApplyDatabaseAsync once the .env write has
    /// succeeded.
    /// </summary>
    private readonly SystemConfigService _configService;
    /// <summary>
    /// Source for the connection string lookups, the .env path and the default PostgreSQL password.
    /// </summary>
    private readonly IConfiguration _config;
    /// <summary>
    /// Used by InstallPostgresAsync to reconcile the melnevex role after the server is started.
    /// </summary>
    private readonly IPostgresService _postgres;

    public DatabaseSetupService(
        ILogger<DatabaseSetupService> logger,
        SystemConfigService configService,
        IConfiguration config,
        IPostgresService postgres)
    {
        _logger = logger;
        _configService = configService;
        _config = config;
        _postgres = postgres;
    }

    /// <summary>
    /// Returns the same value InstallPostgresAsync assigns to the postgres superuser, because both
    /// call PostgresService.ResolveDefaultPassword with the same configuration and logger.
    /// </summary>
    public string ResolvePostgresPassword() =>
        PostgresService.ResolveDefaultPassword(_config, _logger);

    /// <summary>Resolve the platform .env file path. Delegates to PlatformEnvFile.</summary>
    internal static string ResolveEnvPath(IConfiguration? configuration = null) =>
        PlatformEnvFile.ResolvePath(configuration);

    /// <summary>
    /// Wraps a value in single quotes, inside which bash expands nothing, and turns each embedded
    /// quote into '\'' (close, escaped quote, reopen), so O'x becomes 'O'\''x'. Applying it twice,
    /// as InstallPostgresAsync does, gives a string that survives two rounds of shell parsing.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Clear rows in the SQLite <c>__EFMigrationsLock</c> table whose
    /// timestamp is older than 5 minutes. A lock row left behind by a
    /// process that died during a migration would otherwise block every
    /// subsequent migration run.
    ///
    /// Only SQLite connection strings are handled. Non-blocking: on any
    /// error this function returns silently and lets the caller proceed.
    /// </summary>
    public static async Task ClearStaleSqliteMigrationLocksAsync(
        string connectionString,
        ILogger logger,
        CancellationToken ct = default)
    {
        // Empty or whitespace input means there is nothing to clean.
        if (string.IsNullOrWhiteSpace(connectionString)) return;

        // Only SQLite connection strings apply. Cheap heuristic: SQLite
        // connection strings start with "Data Source=" or name a .db file
        // or an in-memory database.
        var isSqlite = connectionString.StartsWith(
            "Data Source=", StringComparison.OrdinalIgnoreCase)
            || connectionString.Contains(".db", StringComparison.OrdinalIgnoreCase)
            || connectionString.Contains(":memory:", StringComparison.OrdinalIgnoreCase);
        // A string matching none of the markers, for example Host=pg;Database=app, returns here
        // without opening any database.
        if (!isSqlite) return;

        // Extract the file path. SqliteConnectionStringBuilder is the
        // official parser and handles plain Data Source=/path.db,
        // plus any extra parameters.
        SqliteConnectionStringBuilder csb;
        try
        {
            // If the builder rejects the string, the failure is logged as a warning and the
            // cleanup is skipped like any other non-SQLite case.
            csb = new SqliteConnectionStringBuilder(connectionString);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Unable to parse SQLite connection string for stale migration lock cleanup.");
            return;
        }

        // A database with no file path keeps nothing across process restarts, so there are no
        // leftover lock rows to clear.
        if (string.IsNullOrEmpty(csb.DataSource) || csb.DataSource == ":memory:")
        {
            return;
        }

        // Opening a missing path would create an empty database file, so a first start with no
        // file is left entirely to the migration run.
        if (!File.Exists(csb.DataSource))
        {
            return;
        }

        try
        {
            using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync(ct);

            using var command = connection.CreateCommand();
            // Cutoff in UTC.
            command.CommandText = "DELETE FROM \"__EFMigrationsLock\" WHERE \"Timestamp\" < @cutoff";
            // The cutoff is now minus five minutes in UTC. At 12:10 UTC, a row stamped 12:04 is
            // deleted and a row stamped 12:06 is kept.
            command.Parameters.AddWithValue("@cutoff", DateTime.UtcNow.AddMinutes(-5));

            var deleted = await command.ExecuteNonQueryAsync(ct);
            // Only an actual removal is logged, so a normal start produces no warning.
            if (deleted > 0)
            {
                logger.LogWarning(
                    "Cleared {Deleted} stale row(s) from __EFMigrationsLock in {Path} (older than 5 minutes).",
                    deleted, csb.DataSource);
            }
        }
        catch (Exception ex)
        {
            // Non-fatal: if the table doesn't exist yet (first start), or
            // sqlite can't write the file, the subsequent MigrateAsync will
            // handle it. Never fail the startup because of this hygiene step.
            logger.LogWarning(ex,
                "Failed to clear stale __EFMigrationsLock rows in {Path}; will attempt migration anyway.",
                csb.DataSource);
        }
    }

    /// <summary>
    /// Precedence is the DefaultConnection connection string (the key ApplyDatabaseAsync writes
    /// into .env), then DATABASE_URL, then a fixed SQLite file. In this class it feeds only the
    /// stale-lock cleanup.
    /// </summary>
    private string ResolveConnectionString() =>
        _config.GetConnectionString("DefaultConnection")
        ?? _config["DATABASE_URL"]
        ?? "Data Source=/data/melnevex-controlplane.db";

    /// <summary>
    /// Test a PostgreSQL connection with the provided credentials.
    /// </summary>
    public async Task<(bool Success, string? Error, string? Version)> TestConnectionAsync(TestConnectionRequest request)
    {
        // Checks run in this order, and only the first missing field is reported. An empty
        // password is allowed.
        if (string.IsNullOrWhiteSpace(request.Host))
            return (false, "Host is required.", null);

        if (string.IsNullOrWhiteSpace(request.Database))
            return (false, "Database name is required.", null);

        if (string.IsNullOrWhiteSpace(request.Username))
            return (false, "Username is required.", null);

        // A port of 0, the unset default, becomes PostgreSQL's standard 5432. Any other value is
        // passed through unchanged.
        var port = request.Port == 0 ? 5432 : request.Port;

        // Five-second connect and command timeouts keep a wizard request from hanging on an
        // unreachable host. The TimeoutException branch below reports that limit.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host     = request.Host.Trim(),
            Port     = port,
            Database = request.Database.Trim(),
            Username = request.Username.Trim(),
            Password = request.Password ?? string.Empty,
            SslMode  = request.UseSsl ? SslMode.Require : SslMode.Disable,
            Timeout  = 5,
            CommandTimeout = 5,
        };

        // With SSL on, the request fails before any network call unless RootCaPath names an
        // existing file. That file then becomes the root certificate Npgsql checks the server
        // against.
        if (request.UseSsl)
        {
            // The platform's local root CA must be trusted — caller must supply the path.
            if (string.IsNullOrEmpty(request.RootCaPath) || !File.Exists(request.RootCaPath))
                return (false, "SSL is enabled but no Root CA certificate path was provided (or the file does not exist). Specify the path to the platform's local root CA.", null);
            builder.RootCertificate = request.RootCaPath;
        }

        try
        {
            await using var conn = new NpgsqlConnection(builder.ConnectionString);
            await conn.OpenAsync();

            await using var cmd = new NpgsqlCommand("SELECT version();", conn);
            // The server's version banner is returned on success so the caller can show which
            // server it reached.
            var version = (string?)await cmd.ExecuteScalarAsync();

            return (true, null, version);
        }
        catch (NpgsqlException ex) when (ex.SqlState == "28P01")
        {
            // SQLSTATE 28P01 is PostgreSQL's invalid-password code. Exception filters are tried
            // top to bottom, so the plain NpgsqlException branch only sees errors the three
            // filtered branches did not match.
            return (false, "Authentication failed. Check username and password.", null);
        }
        catch (NpgsqlException ex) when (ex.SqlState == "3D000")
        {
            // SQLSTATE 3D000 means the named database does not exist. The message repeats the name
            // as sent, before trimming.
            return (false, $"Database '{request.Database}' does not exist on the server.", null);
        }
        catch (NpgsqlException ex) when (ex.InnerException is System.Net.Sockets.SocketException)
        {
            // A wrapped socket failure means no PostgreSQL session was reached at all, so the
            // message points at network settings rather than credentials.
            return (false, $"Cannot reach {request.Host}:{port}. Check host, port, and firewall.", null);
        }
        catch (NpgsqlException ex)
        {
            return (false, $"PostgreSQL error: {ex.Message}", null);
        }
        catch (TimeoutException)
        {
            // Reports the five-second limit set on the builder above.
            return (false, $"Connection to {request.Host}:{port} timed out after 5 seconds.", null);
        }
        catch (Exception ex)
        {
            return (false, $"Unexpected error: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Apply a new database configuration by writing the connection string to .env and restarting the service.
    /// </summary>
    public async Task<(bool Success, string? Mode, string? Error)> ApplyDatabaseAsync(ApplyDatabaseRequest request)
    {
        // Each mode branch fills these: newLine is the .env entry, sqlitePath is set only for
        // SQLite, and backendInfo is the record saved at the end.
        string? newLine = null;
        string? sqlitePath = null;
        ControlPlaneBackendInfo? backendInfo = null;

        try
        {
            // Mode is matched case-insensitively, and a null Mode falls into the default branch.
            switch (request.Mode?.ToLowerInvariant())
            {
                case "sqlite":
                {
                    // A blank path falls back to the same file ResolveConnectionString uses when
                    // nothing is configured.
                    sqlitePath = string.IsNullOrWhiteSpace(request.SqlitePath)
                        ? "/data/melnevex-controlplane.db"
                        : request.SqlitePath;

                    // The builder produces the Data Source= form and quotes the path where needed,
                    // so /data/x.db yields Data Source=/data/x.db.
                    var sqliteBuilder = new SqliteConnectionStringBuilder { DataSource = sqlitePath };
                    newLine = $"ConnectionStrings__DefaultConnection={sqliteBuilder.ConnectionString}";
                    backendInfo = new ControlPlaneBackendInfo
                    {
                        BackendType = "sqlite",
                        Source = "wizard",
                        SqlitePath = sqlitePath,
                        AppliedAt = DateTime.UtcNow,
                    };
                    break;
                }

                // These three spellings all select PostgreSQL.
                case "postgresql":
                case "postgres":
                case "pg":
                {
                    // Unlike TestConnectionAsync, all missing fields share one message. The
                    // password may still be empty.
                    if (string.IsNullOrWhiteSpace(request.Host) ||
                        string.IsNullOrWhiteSpace(request.Database) ||
                        string.IsNullOrWhiteSpace(request.Username))
                    {
                        return (false, request.Mode, "Host, database name, and username are required for PostgreSQL.");
                    }

                    var port = request.Port == 0 ? 5432 : request.Port;

                    var builder = new NpgsqlConnectionStringBuilder
                    {
                        Host     = request.Host.Trim(),
                        Port     = port,
                        Database = request.Database.Trim(),
                        Username = request.Username.Trim(),
                        Password = request.Password ?? string.Empty,
                        SslMode  = request.UseSsl ? SslMode.Require : SslMode.Disable,
                    };

                    // Unlike TestConnectionAsync, a missing or absent CA file does not fail the
                    // request. SslMode stays Require and RootCertificate is simply not set.
                    if (request.UseSsl && !string.IsNullOrEmpty(request.RootCaPath) && File.Exists(request.RootCaPath))
                        builder.RootCertificate = request.RootCaPath;

                    // The password is part of this connection string and so is written into .env,
                    // while backendInfo keeps only host, port, database, user and SSL settings.
                    newLine = $"ConnectionStrings__DefaultConnection={builder.ConnectionString}";
                    backendInfo = new ControlPlaneBackendInfo
                    {
                        BackendType = "postgresql",
                        Source = "wizard",
                        Host = builder.Host,
                        Port = builder.Port,
                        Database = builder.Database,
                        Username = builder.Username,
                        UseSsl = request.UseSsl,
                        SslMode = builder.SslMode.ToString(),
                        AppliedAt = DateTime.UtcNow,
                    };
                    break;
                }

                default:
                    return (false, request.Mode, $"Unknown mode '{request.Mode}'. Use 'sqlite', 'postgresql', or 'install-postgres'.");
            }

            // A .env entry is a single line; control characters would break it apart
            if (newLine != null && newLine.Any(char.IsControl))
            {
                // A password containing a newline would split the entry across lines.
                // char.IsControl rejects that and every other control character before any file is
                // touched.
                return (false, request.Mode, "Connection settings must not contain line breaks or other control characters.");
            }

            // Ensure the SQLite data directory exists and DB file is melnevex-owned
            if (sqlitePath != null)
            {
                try
                {
                    // The parent directory is created first so that writing the empty file below
                    // cannot fail on a missing folder.
                    var dir = Path.GetDirectoryName(sqlitePath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);

                    // Touch the file if it doesn't exist, then fix ownership
                    if (!File.Exists(sqlitePath))
                        await File.WriteAllBytesAsync(sqlitePath, []);

                    // Both commands act on the shell-quoted path. Mode 640 gives the owner read
                    // and write and the group read only, and && skips chmod if chown fails.
                    try { await BashExecutor.RunAsync($"chown melnevex:melnevex {ShellQuote(sqlitePath)} && chmod 640 {ShellQuote(sqlitePath)}"); }
                    catch { /* non-fatal if running in dev */ }
                }
                catch (Exception dirEx)
                {
                    // Any failure to create the directory or file stops the apply before .env is
                    // changed.
                    return (false, request.Mode, $"Failed to create SQLite file: {dirEx.Message}");
                }
            }

            // Write/update the .env file
            try
            {
                // The location comes from PlatformEnvFile, resolved with this service's
                // configuration.
                var envPath = ResolveEnvPath(_config);

                if (File.Exists(envPath))
                {
                    // Read existing .env, replace or append the connection string line
                    var lines = (await File.ReadAllLinesAsync(envPath))
                        .Where(l => !l.StartsWith("ConnectionStrings__DefaultConnection=", StringComparison.Ordinal))
                        .ToList();

                    // Every earlier DefaultConnection line is dropped before this append,
                    // duplicates included, so the file ends with exactly one such entry as its
                    // last line. The prefix match is ordinal and exact, and all other lines keep
                    // their order.
                    lines.Add(newLine);
                    await File.WriteAllLinesAsync(envPath, lines);
                }
                else
                {
                    // Create new .env with just this line
                    await File.WriteAllTextAsync(envPath, newLine + Environment.NewLine);
                }
            }
            catch (Exception writeEx)
            {
                // A failed .env write returns before the restart and before the backend record is
                // saved.
                return (false, request.Mode, $"Failed to write .env: {writeEx.Message}");
            }

            // Restart the service to pick up the new .env (fire-and-forget — response will be lost)
            try
            {
                // The task is discarded rather than awaited, so neither the restart's outcome nor
                // its errors reach the caller. The || echo fallback keeps the command's exit
                // status zero where systemctl is missing.
                _ = BashExecutor.RunAsync("systemctl restart melnevex-admin 2>&1 || echo 'systemctl restart not available in this environment'");
            }
            catch { /* best effort */ }

            // Stash the selected backend info in the config file (read by subsequent processes)
            if (backendInfo is not null)
            {
                try
                {
                    // Saves the record built in the chosen mode branch. It holds no password.
                    _configService.SetControlPlaneBackend(backendInfo);
                }
                catch { /* best effort — don't fail the operation if config write fails */ }
            }

            // Success means .env was written. The restart and the saved backend record are not
            // confirmed.
            return (true, request.Mode, null);
        }
        catch (Exception ex)
        {
            return (false, request.Mode, ex.Message);
        }
    }

    /// <summary>
    /// Initialize the database by running migrations and seeding data.
    /// Accepts an optional caller-supplied adminPassword; when not supplied, falls back to any
    /// cached credentials and finally to auto-generation.
    /// </summary>
    public async Task<(bool Success, string? AdminPassword, string? Error)> InitDatabaseAsync(
        IServiceProvider serviceProvider,
        string? adminPassword = null)
    {
        try
        {
            // One DI scope serves migrations, seeding and scope creation, so scoped services are
            // shared across these steps and disposed together when the method returns.
            using var scope = serviceProvider.CreateScope();

            // --- Pre-migration hygiene ---
            // Clear any stale __EFMigrationsLock rows before running migrations:
            // the lock rows survive process death and would otherwise block the
            // next migration run. Only meaningful for SQLite.
            await ClearStaleSqliteMigrationLocksAsync(ResolveConnectionString(), _logger);

            // Find the DbContext for this service (it's in the host, not referenced by Services project)
            // Look for any DbContext registered in the service provider
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Scans every loaded assembly for concrete classes whose names end in DbContext. For
            // each one resolved from this scope, it reads the Database property and invokes and
            // awaits a MigrateAsync method found on that value by reflection.
            foreach (var assembly in assemblies)
            {
                try
                {
                    // GetTypes throws for an assembly whose types cannot all be loaded. The outer
                    // catch then skips that whole assembly.
                    var dbContextTypes = assembly.GetTypes()
                        .Where(t => t.IsClass && !t.IsAbstract && t.Name.EndsWith("DbContext") && t.Name != "DbContext");

                    foreach (var dbContextType in dbContextTypes)
                    {
                        // A context that throws is skipped silently, and the method still goes on
                        // to report success.
                        try
                        {
                            // Types not registered in the container resolve to null, so classes
                            // that only match by name are passed over.
                            var dbContext = scope.ServiceProvider.GetService(dbContextType);
                            if (dbContext == null) continue;

                            // Get the Database facade
                            var databaseProperty = dbContextType.GetProperty("Database");
                            if (databaseProperty == null) continue;

                            var database = databaseProperty.GetValue(dbContext);
                            if (database == null) continue;

                            // Run migrations
                            var migrateAsyncMethod = database.GetType().GetMethod("MigrateAsync");
                            if (migrateAsyncMethod != null)
                            {
                                var task = (Task?)migrateAsyncMethod.Invoke(database, null);
                                // Awaiting here makes each migration finish before the next
                                // context and before seeding.
                                if (task != null) await task;
                            }
                        }
                        catch
                        {
                            // Continue trying other contexts
                        }
                    }
                }
                catch
                {
                    // Continue trying other assemblies
                }
            }

            // Try to get admin credentials from FirstRunService (in the AdminWeb host)
            if (string.IsNullOrEmpty(adminPassword))
            {
                try
                {
                    // Looked up by assembly-qualified name. Type.GetType returns null when the
                    // type cannot be found, so this step is skipped.
                    var firstRunServiceType = Type.GetType("BradeTro.Web.Services.Setup.FirstRunService, BradeTro.Web");
                    if (firstRunServiceType != null)
                    {
                        var firstRunService = scope.ServiceProvider.GetService(firstRunServiceType);
                        if (firstRunService != null)
                        {
                            // GetLocalAdminCredentials is tried first. CreateLocalAdmin is invoked
                            // only when that returns null or is not found.
                            var getCredsMethod = firstRunServiceType.GetMethod("GetLocalAdminCredentials");
                            var createMethod = firstRunServiceType.GetMethod("CreateLocalAdmin");

                            // Prefer existing credentials; otherwise create the local admin.
                            var creds = getCredsMethod?.Invoke(firstRunService, null)
                                     ?? createMethod?.Invoke(firstRunService, null);

                            if (creds != null)
                            {
                                // PlainPassword is read by name from whatever object came back. If
                                // that property is missing, adminPassword stays null.
                                var passwordProp = creds.GetType().GetProperty("PlainPassword");
                                adminPassword = passwordProp?.GetValue(creds)?.ToString();
                            }
                        }
                    }
                }
                catch
                {
                    // If FirstRunService isn't available, continue without credentials
                }
            }

            // Run DataSeeder if available (in Identity.Infrastructure)
            try
            {
                var dataSeederType = Type.GetType("MelneVex.Identity.Infrastructure.Persistence.DataSeeder, MelneVex.Identity.Infrastructure");
                if (dataSeederType != null)
                {
                    var dataSeeder = scope.ServiceProvider.GetService(dataSeederType);
                    if (dataSeeder != null)
                    {
                        // SeedAsync runs only when both the seeder and IdentityDbContext resolve.
                        // It receives the context and adminPassword, which may still be null.
                        var dbContextType = Type.GetType("MelneVex.Identity.Infrastructure.Persistence.IdentityDbContext, MelneVex.Identity.Infrastructure");
                        var dbContext = dbContextType != null
                            ? scope.ServiceProvider.GetService(dbContextType)
                            : null;

                        var seedMethod = dataSeederType.GetMethod("SeedAsync");
                        if (seedMethod != null && dbContext != null)
                        {
                            var task = (Task?)seedMethod.Invoke(dataSeeder, [dbContext, adminPassword]);
                            // Awaited so seeding finishes before the scopes step reuses the same
                            // DI scope.
                            if (task != null) await task;
                        }
                    }
                }
            }
            catch
            {
                // If DataSeeder isn't available or fails, continue
            }

            // Ensure OpenIddict scopes exist
            try
            {
                // GetRequiredService throws when OpenIddict is not registered. The catch below
                // turns that into a skipped step.
                var scopeManager = scope.ServiceProvider.GetRequiredService<global::OpenIddict.Abstractions.IOpenIddictScopeManager>();
                var requiredScopes = new[] { "openid", "profile", "email", "roles", "offline_access", "department", "groups" };
                foreach (var scopeName in requiredScopes)
                {
                    // Each name is looked up before creation, so repeated runs add only the
                    // missing scopes. Each new scope's display name equals its name.
                    var existing = await scopeManager.FindByNameAsync(scopeName);
                    if (existing == null)
                    {
                        await scopeManager.CreateAsync(new global::OpenIddict.Abstractions.OpenIddictScopeDescriptor
                        {
                            Name = scopeName,
                            DisplayName = scopeName
                        });
                    }
                }
            }
            catch
            {
                // Non-fatal — apps will still work with built-in scopes
            }

            // Success is returned even if every optional step above was skipped. AdminPassword is
            // null unless it was supplied or obtained from FirstRunService.
            return (true, adminPassword, null);
        }
        catch (Exception ex)
        {
            // Only failures outside the guarded steps, such as creating the DI scope, reach this
            // branch.
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Install PostgreSQL natively on the host system.
    /// </summary>
    public async Task<(bool Success, string? Message, string? Error)> InstallPostgresAsync()
    {
        try
        {
            // Install PostgreSQL
            var installOutput = await BashExecutor.RunAsync("apt-get update -qq && apt-get install -y -qq postgresql postgresql-contrib 2>&1");

            var config = _configService.GetConfig();
            var dbUser = "melnevex";
            var dbName = "melnevex";
            // This is the value ResolvePostgresPassword exposes. A null result becomes an empty
            // string in the ALTER USER statement.
            var pgPassword = PostgresService.ResolveDefaultPassword(_config, _logger);

            // Set the postgres superuser password, then enable and start the service
            var setupSql = $@"ALTER USER postgres WITH PASSWORD '{(pgPassword ?? string.Empty).Replace("'", "''")}';";
            // Three layers of quoting are applied. Single quotes inside the SQL are doubled for
            // PostgreSQL, psql -c receives the SQL through ShellQuote, and that whole command is
            // quoted again for su -c, whose login shell parses it a second time.
            await BashExecutor.RunAsync($"su - postgres -c {ShellQuote("psql -c " + ShellQuote(setupSql))} 2>&1");
            // Enabling before starting registers the server to come up at boot as well as now.
            await BashExecutor.RunAsync("systemctl enable postgresql 2>&1");
            await BashExecutor.RunAsync("systemctl start postgresql 2>&1");

            // Reconcile the melnevex role
            MelnevexRoleReconcileResult roleResult = await _postgres.ReconcileMelnevexRoleAsync();
            // Runs before database creation, because the CREATE DATABASE below names melnevex as
            // the owner. A failure here ends the install before any database, grant or pg_hba
            // change.
            if (!roleResult.IsSuccess)
            {
                _logger.LogError(
                    "[DatabaseSetupService.InstallPostgresAsync] Melnevex role reconcile failed: {Error}",
                    roleResult.Error);
                return (false, null, $"Failed to reconcile melnevex role: {roleResult.Error}");
            }
            _logger.LogInformation(
                "[DatabaseSetupService.InstallPostgresAsync] Melnevex role reconciled: {Action}",
                roleResult.Action);

            // Create the application database
            var createDbSql = $@"DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = '{dbName}') THEN
        CREATE DATABASE {dbName} OWNER {dbUser};
    END IF;
END $$;";
            // Unlike the ALTER USER call, this command is wrapped in backslash-escaped double
            // quotes instead of ShellQuote, so any double quotes in the SQL are escaped to match.
            await BashExecutor.RunAsync($"su - postgres -c \"psql -c \\\"{createDbSql.Replace("\"", "\\\"")}\\\"\" 2>&1");

            // Grant privileges
            var grantSql = $"GRANT ALL PRIVILEGES ON DATABASE {dbName} TO {dbUser};";
            // Uses the same double-quote wrapping as the database creation above.
            await BashExecutor.RunAsync($"su - postgres -c \"psql -c \\\"{grantSql.Replace("\"", "\\\"")}\\\"\" 2>&1");

            // Allow remote connections with password auth
            await BashExecutor.RunAsync("su - postgres -c \"psql -c \\\"ALTER SYSTEM SET listen_addresses = '*'\\\"\" 2>&1");

            // Update pg_hba.conf to allow local connections with password
            var hbaPath = "/etc/postgresql/16/main/pg_hba.conf";
            // Only these two cluster paths are checked, with the first taking precedence. If
            // neither exists, both the pg_hba edit and the reload are skipped.
            if (!File.Exists(hbaPath))
                hbaPath = "/etc/postgresql/17/main/pg_hba.conf";

            if (File.Exists(hbaPath))
            {
                var hbaContent = await File.ReadAllTextAsync(hbaPath);
                // Add md5 auth for melnevex user on localhost if not already present
                if (!hbaContent.Contains($"melnevex"))
                {
                    // Appended only when the file does not yet contain the text melnevex anywhere,
                    // so a second run adds nothing. The lines allow md5 password login for the
                    // melnevex user on the IPv4 and IPv6 loopback addresses.
                    var authLine = $@"
# MelneVex local access
host    {dbName}    {dbUser}    127.0.0.1/32    md5
host    {dbName}    {dbUser}    ::1/128         md5
";
                    await File.AppendAllTextAsync(hbaPath, authLine);
                }

                // Reload PostgreSQL to apply changes
                await BashExecutor.RunAsync("systemctl reload postgresql 2>&1");
            }

            return (true, $"PostgreSQL installed and configured", null);
        }
        catch (Exception ex)
        {
            // Any exception from the shell runner or file access ends the run with its message.
            // Steps already completed are not undone.
            return (false, null, ex.Message);
        }
    }
}
