using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Text;
using Npgsql;
using MelneVex.Platform.Services.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public class PostgresService : IPostgresService
{
    private readonly ILogger<PostgresService> _logger;
    private readonly IConfiguration _config;
    private readonly string _backupBasePath;
    public const string MelnevexRoleName = "melnevex";
    private readonly ConcurrentDictionary<string, PostgresInstance> _instances = new();

    public PostgresService(ILogger<PostgresService> logger, IConfiguration config)
    {
        _logger = logger;
        _config = config;
        _backupBasePath = config["Postgres:BackupPath"] ?? "/data/backups/postgres";
        Directory.CreateDirectory(_backupBasePath);

        // Register the default instance from config only when
        // Postgres__DefaultUser is present. If it is missing, the service
        // boots with no instances so the web app can still start.
        var user = config["Postgres:DefaultUser"];
        if (string.IsNullOrEmpty(user))
        {
            _logger.LogInformation(
                "[PostgresService] Postgres__DefaultUser not set in config — " +
                "PostgreSQL not installed yet. The web app will boot without " +
                "it. Click 'Start install' on /native/infrastructure to " +
                "install it.");
            return;
        }

        var host = config["Postgres:DefaultHost"] ?? "127.0.0.1";
        var port = int.Parse(config["Postgres:DefaultPort"] ?? "5432");
        var password = ResolveDefaultPassword(config);

        _instances.TryAdd("default", new PostgresInstance
        {
            Id = "default",
            Name = "Local PostgreSQL",
            Host = host,
            Port = port,
            AdminUser = user,
            AdminPassword = password
        });
    }

    /// <summary>
    /// Reads the platform-owned Postgres admin password via the unified
    /// <see cref="PlatformSecrets"/> resolver.
    /// </summary>
    public static string ResolveDefaultPassword(IConfiguration config, ILogger? logger = null)
        => PlatformSecrets.ResolvePostgresPassword(config, logger);

    /// <summary>
    /// Rewrite the cached "default" instance to use the supplied user +
    /// password. If no default instance is cached yet, one is registered
    /// at 127.0.0.1:5432.
    /// </summary>
    public void UpdateDefaultCredentials(string user, string password)
    {
        if (string.IsNullOrWhiteSpace(user)) throw new ArgumentException("user required", nameof(user));
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("password required", nameof(password));

        if (_instances.TryGetValue("default", out var existing))
        {
            // Keep the existing host+port; only the credentials change.
            _instances["default"] = existing with
            {
                AdminUser = user,
                AdminPassword = password
            };
            _logger.LogInformation(
                "[PostgresService] Updated default instance credentials: user={User}",
                user);
        }
        else
        {
            // The constructor left the cache empty (Postgres user was not
            // set at boot), so register the default instance now.
            _instances["default"] = new PostgresInstance
            {
                Id = "default",
                Name = "Local PostgreSQL",
                Host = "127.0.0.1",
                Port = 5432,
                AdminUser = user,
                AdminPassword = password
            };
            _logger.LogInformation(
                "[PostgresService] Created default instance with credentials: user={User}",
                user);
        }
    }

    /// <summary>
    /// Refresh the "default" instance from the supplied host/port/user/password
    /// so the running platform switches to the new PG without a process
    /// restart.
    /// </summary>
    public void RefreshDefaultInstance(string host, int port, string user, string password)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("host required", nameof(host));
        if (port <= 0 || port > 65535) throw new ArgumentException("port must be 1-65535", nameof(port));
        if (string.IsNullOrWhiteSpace(user)) throw new ArgumentException("user required", nameof(user));
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("password required", nameof(password));

        _instances["default"] = new PostgresInstance
        {
            Id = "default",
            Name = "Local PostgreSQL",
            Host = host,
            Port = port,
            AdminUser = user,
            AdminPassword = password
        };

        _logger.LogInformation(
            "[PostgresService] Refreshed default instance from .env: host={Host}, port={Port}, user={User}",
            host, port, user);
    }

    private string GetConnectionString(PostgresInstance instance, string? database = null)
    {
        // The default instance always uses the canonical resolver; other
        // instances use the password they were registered with.
        var password = instance.Id == "default"
            ? PlatformSecrets.ResolvePostgresPassword(_config, _logger)
            : instance.AdminPassword;

        return new NpgsqlConnectionStringBuilder
        {
            Host = instance.Host,
            Port = instance.Port,
            Username = instance.AdminUser,
            Password = password,
            Database = database ?? "postgres",
            CommandTimeout = 30,
            Timeout = 10
        }.ConnectionString;
    }

    private string BuildAppConnectionString(PostgresInstance instance, string databaseName, string roleName, PostgresPassword password)
    {
        return new NpgsqlConnectionStringBuilder
        {
            Host = instance.Host,
            Port = instance.Port,
            Database = databaseName,
            Username = roleName,
            Password = password.Value,
            CommandTimeout = 30,
            Timeout = 15,
            IncludeErrorDetail = true
        }.ConnectionString;
    }

    private static string QuoteIdentifier(string name)
        => "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";

    private async Task<int> CountTablesAsync(PostgresInstance instance, string databaseName)
    {
        try
        {
            using var tcConn = new NpgsqlConnection(GetConnectionString(instance, databaseName));
            await tcConn.OpenAsync();
            using var tcCmd = tcConn.CreateCommand();
            tcCmd.CommandText = "SELECT count(*) FROM pg_tables WHERE schemaname NOT IN ('pg_catalog', 'information_schema') AND tablename NOT LIKE 'pg_%'";
            return Convert.ToInt32(await tcCmd.ExecuteScalarAsync());
        }
        catch (NpgsqlException)
        {
            return 0;
        }
    }

    private static bool IsSafePrivilege(string privilege)
        => !string.IsNullOrWhiteSpace(privilege) && privilege.All(ch => char.IsLetter(ch) || ch == ' ' || ch == ',');

    public async Task<List<PostgresInstance>> GetInstancesAsync()
    {
        var results = new List<PostgresInstance>();
        
        foreach (var instance in _instances.Values)
        {
            try
            {
                using var conn = new NpgsqlConnection(GetConnectionString(instance));
                await conn.OpenAsync();
                var version = conn.ServerVersion ?? "Unknown";
                results.Add(instance with { IsConnected = true, Version = version, LastChecked = DateTime.UtcNow });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to connect to PostgreSQL instance {Name}", instance.Name);
                results.Add(instance with { IsConnected = false, LastChecked = DateTime.UtcNow });
            }
        }

        return results;
    }

    public async Task<PostgresInstance> AddInstanceAsync(string name, string host, int port, string adminUser, string adminPassword)
    {
        var id = Guid.NewGuid().ToString("N")[..8];
        var instance = new PostgresInstance
        {
            Id = id,
            Name = name,
            Host = host,
            Port = port,
            AdminUser = adminUser,
            AdminPassword = adminPassword
        };

        // Test connection
        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();
        var version = conn.ServerVersion ?? "Unknown";
        var result = instance with { IsConnected = true, Version = version, LastChecked = DateTime.UtcNow };

        _instances.TryAdd(id, result);
        _logger.LogInformation("Added PostgreSQL instance {Name} at {Host}:{Port}", name, host, port);

        return result;
    }

    public Task RemoveInstanceAsync(string instanceId)
    {
        _instances.TryRemove(instanceId, out _);
        return Task.CompletedTask;
    }

    public async Task<bool> TestConnectionAsync(string instanceId)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            return false;

        try
        {
            using var conn = new NpgsqlConnection(GetConnectionString(instance));
            await conn.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Open a connection to the instance and classify the result into a
    /// PostgresConnectionProbe — including the 28P01 / 3D000 / connection-
    /// refused paths that the bare TestConnectionAsync swallows.
    /// </summary>
    public async Task<PostgresConnectionProbe> ProbeConnectionAsync(
        string instanceId,
        CancellationToken cancellationToken = default)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
        {
            return PostgresConnectionProbe.Fail(
                $"No PostgreSQL instance registered with id '{instanceId}'.",
                "Open /native/infrastructure and click 'Start install'. The worker will install postgresql, generate passwords, write them to /opt/melnevex/.env, and grant the melnevex role CREATEDB + CREATEROLE. No shell commands required.");
        }

        // Five-second timeout for the probe itself; we want a fast answer even
        // if PG is in some weird half-up state.
        var probeBuilder = new NpgsqlConnectionStringBuilder(GetConnectionString(instance))
        {
            Timeout = 5,
            CommandTimeout = 5
        };

        try
        {
            await using var conn = new NpgsqlConnection(probeBuilder.ToString());
            await conn.OpenAsync(cancellationToken);
            return PostgresConnectionProbe.Ok(conn.ServerVersion);
        }
        catch (NpgsqlException ex) when (ex.SqlState == "28P01")
        {
            // Wrong password for the configured admin user.
            return PostgresConnectionProbe.Fail(
                $"password authentication failed for user \"{instance.AdminUser}\" " +
                $"at {instance.Host}:{instance.Port}.",
                "Open the Shared Infrastructure wizard at /native/infrastructure and click 'Install packages' (or 'Re-run install' if already done). The script auto-provisions the melnevex PG role with CREATEDB + password and writes the credentials to .env — no manual editing required.");
        }
        catch (NpgsqlException ex) when (ex.SqlState == "3D000")
        {
            // Database / cluster name does not exist.
            return PostgresConnectionProbe.Fail(
                $"database \"{probeBuilder.Database}\" does not exist on " +
                $"{instance.Host}:{instance.Port}.",
                "Open the Shared Infrastructure wizard at /native/infrastructure and click 'Install packages' (or 'Re-run install') to create the default database.");
        }
        catch (NpgsqlException ex) when (
            ex.InnerException is System.Net.Sockets.SocketException ||
            ex.Message.Contains("could not translate host name", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("Connection refused", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase))
        {
            return PostgresConnectionProbe.Fail(
                $"PostgreSQL is not reachable at {instance.Host}:{instance.Port}.",
                "If using the bundled container: docker ps | grep melnevex-postgres. If using apt-installed PG: systemctl status postgresql. Then update Postgres__DefaultHost in .env if it is on a different host.");
        }
        catch (NpgsqlException ex)
        {
            return PostgresConnectionProbe.Fail(
                $"PostgreSQL connection failed: {ex.Message}",
                "Check the server logs and the .env file's Postgres__Default* settings.");
        }
        catch (Exception ex)
        {
            return PostgresConnectionProbe.Fail(
                $"Unexpected error talking to PostgreSQL: {ex.Message}",
                "Check the platform logs for the full stack trace.");
        }
    }

    /// <summary>
    /// Does the admin server role have CREATEDB + CREATEROLE? Returns false
    /// when the instance is unknown or the check fails.
    /// </summary>
    public async Task<bool> CanCreateDatabasesAsync(string instanceId, CancellationToken cancellationToken = default)
    {
        if (!_instances.TryGetValue(instanceId, out var instance)) return false;

        try
        {
            await using var conn = new NpgsqlConnection(GetConnectionString(instance));
            await conn.OpenAsync(cancellationToken);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT rolcreatedb AND rolcreaterole FROM pg_roles WHERE rolname = @u";
            cmd.Parameters.AddWithValue("@u", instance.AdminUser);
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            return result is bool b && b;
        }
        catch
        {
            return false;
        }
    }

    #region Database Management

    public async Task<List<PostgresDatabase>> GetDatabasesAsync(string instanceId)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var databases = new List<PostgresDatabase>();

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT d.datname, pg_catalog.pg_get_userbyid(d.datdba) as owner,
                   pg_catalog.pg_encoding_to_char(d.encoding) as encoding,
                   COALESCE(pg_database_size(d.datname), 0) as size,
                   (SELECT count(*) FROM pg_tables WHERE schemaname NOT IN ('pg_catalog', 'information_schema') AND tablename NOT LIKE 'pg_%') as table_count
            FROM pg_database d
            WHERE d.datistemplate = false
            ORDER BY d.datname";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            databases.Add(new PostgresDatabase
            {
                Name = reader.GetString(0),
                Owner = reader.GetString(1),
                Encoding = reader.GetString(2),
                SizeBytes = reader.GetInt64(3),
                TableCount = await CountTablesAsync(instance, reader.GetString(0))
            });
        }

        return databases;
    }

    public async Task CreateDatabaseAsync(string instanceId, string databaseName, string owner)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"CREATE DATABASE {QuoteIdentifier(databaseName)} OWNER {QuoteIdentifier(owner)}";
        await cmd.ExecuteNonQueryAsync();

        _logger.LogInformation("Created database {DatabaseName} with owner {Owner}", databaseName, owner);
    }

    public async Task DropDatabaseAsync(string instanceId, string databaseName)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        // Terminate all connections first
        using var termCmd = conn.CreateCommand();
        termCmd.CommandText = @"
            SELECT pg_terminate_backend(pid) 
            FROM pg_stat_activity 
            WHERE datname = $1 AND pid <> pg_backend_pid()";
        termCmd.Parameters.AddWithValue(databaseName);
        await termCmd.ExecuteNonQueryAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"DROP DATABASE IF EXISTS {QuoteIdentifier(databaseName)}";
        await cmd.ExecuteNonQueryAsync();

        _logger.LogWarning("Dropped database {DatabaseName}", databaseName);
    }

    public async Task<PostgresDatabaseSize> GetDatabaseSizeAsync(string instanceId, string databaseName)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        using var conn = new NpgsqlConnection(GetConnectionString(instance, databaseName));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT 
                pg_database_size(current_database()) as total,
                SUM(pg_total_relation_size(schemaname || '.' || tablename)) as tables,
                SUM(pg_indexes_size(schemaname || '.' || tablename)) as indexes,
                SUM(pg_total_relation_size(schemaname || '.' || tablename) - pg_relation_size(schemaname || '.' || tablename)) as toast
            FROM pg_tables 
            WHERE schemaname NOT IN ('pg_catalog', 'information_schema')";

        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return new PostgresDatabaseSize
            {
                DatabaseName = databaseName,
                TotalBytes = reader.GetInt64(0),
                TotalFormatted = PostgresDatabase.FormatSize(reader.GetInt64(0)),
                TableBytes = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                IndexBytes = reader.IsDBNull(2) ? 0 : reader.GetInt64(2),
                ToastBytes = reader.IsDBNull(3) ? 0 : reader.GetInt64(3)
            };
        }

        return new PostgresDatabaseSize { DatabaseName = databaseName };
    }

    #endregion

    #region User Management

    public async Task<List<PostgresUser>> GetUsersAsync(string instanceId)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var users = new List<PostgresUser>();

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT r.rolname, r.rolsuper, r.rolcanlogin,
                   r.rolvaliduntil,
                   ARRAY(SELECT b.rolname FROM pg_auth_members m JOIN pg_roles b ON m.roleid = b.oid WHERE m.member = r.oid) as roles
            FROM pg_roles r
            WHERE r.rolname NOT LIKE 'pg_%'
            ORDER BY r.rolname";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var userName = reader.GetString(0);
            var rolesArray = reader.GetValue(4) as string[] ?? Array.Empty<string>();

            var databases = new List<string>();
            
            // Get databases user has access to - use a new connection to avoid reader conflict
            using var dbConn = new NpgsqlConnection(GetConnectionString(instance));
            await dbConn.OpenAsync();
            using var dbCmd = dbConn.CreateCommand();
            dbCmd.CommandText = @"
                SELECT datname FROM pg_database 
                WHERE datistemplate = false AND has_database_privilege($1, datname, 'CONNECT')";
            dbCmd.Parameters.AddWithValue(userName);
            
            using var dbReader = await dbCmd.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                databases.Add(dbReader.GetString(0));
            }

            users.Add(new PostgresUser
            {
                Username = userName,
                Superuser = reader.GetBoolean(1),
                CanLogin = reader.GetBoolean(2),
                PasswordExpiry = reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                Roles = rolesArray.ToList(),
                Databases = databases
            });
        }

        return users;
    }

    public async Task CreateUserAsync(string instanceId, string username, string password, string[] roles)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"CREATE USER {QuoteIdentifier(username)} WITH LOGIN PASSWORD '{password.Replace("'", "''")}'";
        await cmd.ExecuteNonQueryAsync();

        if (roles?.Length > 0)
        {
            foreach (var role in roles)
            {
                using var roleCmd = conn.CreateCommand();
                roleCmd.CommandText = $"GRANT \"{role.Replace("\"", "\"\"")}\" TO {QuoteIdentifier(username)}";
                await roleCmd.ExecuteNonQueryAsync();
            }
        }

        _logger.LogInformation("Created PostgreSQL user {Username}", username);
    }

    public async Task DropUserAsync(string instanceId, string username)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"DROP USER IF EXISTS {QuoteIdentifier(username)}";
        await cmd.ExecuteNonQueryAsync();

        _logger.LogWarning("Dropped PostgreSQL user {Username}", username);
    }

    public async Task UpdateUserPasswordAsync(string instanceId, string username, string newPassword)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"ALTER USER {QuoteIdentifier(username)} WITH PASSWORD '{newPassword.Replace("'", "''")}'";
        await cmd.ExecuteNonQueryAsync();

        _logger.LogInformation("Updated password for PostgreSQL user {Username}", username);
    }

    public async Task GrantDatabaseAccessAsync(string instanceId, string username, string databaseName, string privilege)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");
        if (!IsSafePrivilege(privilege))
            throw new ArgumentException($"Privilege '{privilege}' is not valid", nameof(privilege));

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        // Grant on database
        using var dbCmd = conn.CreateCommand();
        dbCmd.CommandText = $"GRANT {privilege} ON DATABASE {QuoteIdentifier(databaseName)} TO {QuoteIdentifier(username)}";
        await dbCmd.ExecuteNonQueryAsync();

        // Grant on tables in that database
        using var schemaConn = new NpgsqlConnection(GetConnectionString(instance, databaseName));
        await schemaConn.OpenAsync();
        using var schemaCmd = schemaConn.CreateCommand();
        schemaCmd.CommandText = $"GRANT USAGE ON SCHEMA public TO {QuoteIdentifier(username)}; GRANT {privilege} ON ALL TABLES IN SCHEMA public TO {QuoteIdentifier(username)}";
        await schemaCmd.ExecuteNonQueryAsync();
    }

    public async Task RevokeDatabaseAccessAsync(string instanceId, string username, string databaseName, string privilege)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");
        if (!IsSafePrivilege(privilege))
            throw new ArgumentException($"Privilege '{privilege}' is not valid", nameof(privilege));

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"REVOKE {privilege} ON DATABASE {QuoteIdentifier(databaseName)} FROM {QuoteIdentifier(username)}";
        await cmd.ExecuteNonQueryAsync();
    }

    #endregion

    #region Query/DML

    public async Task<List<PostgresTable>> GetTablesAsync(string instanceId, string databaseName)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var tables = new List<PostgresTable>();

        using var conn = new NpgsqlConnection(GetConnectionString(instance, databaseName));
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT schemaname, tablename, tableowner,
                   COALESCE(pg_total_relation_size(schemaname || '.' || tablename), 0) as size,
                   COALESCE((SELECT reltuples::bigint FROM pg_class WHERE oid = (schemaname || '.' || tablename)::regclass), 0) as rows
            FROM pg_tables
            WHERE schemaname NOT IN ('pg_catalog', 'information_schema')
            ORDER BY schemaname, tablename";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            tables.Add(new PostgresTable
            {
                Schema = reader.GetString(0),
                Name = reader.GetString(1),
                Owner = reader.GetString(2),
                SizeBytes = reader.GetInt64(3),
                RowCount = reader.GetInt64(4)
            });
        }

        return tables;
    }

    public async Task<PostgresTableSchema> GetTableSchemaAsync(string instanceId, string databaseName, string tableName)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        using var conn = new NpgsqlConnection(GetConnectionString(instance, databaseName));
        await conn.OpenAsync();

        var columns = new List<PostgresColumn>();
        var indexes = new List<PostgresIndex>();

        // Get columns
        using var colCmd = conn.CreateCommand();
        colCmd.CommandText = @"
            SELECT c.column_name, c.data_type, c.is_nullable, c.column_default, 
                   c.character_maximum_length,
                   CASE WHEN pk.column_name IS NOT NULL THEN true ELSE false END as is_pk
            FROM information_schema.columns c
            LEFT JOIN (SELECT ku.column_name 
                       FROM information_schema.table_constraints tc 
                       JOIN information_schema.key_column_usage ku ON tc.constraint_name = ku.constraint_name
                       WHERE tc.constraint_type = 'PRIMARY KEY' AND tc.table_name = $1) pk ON c.column_name = pk.column_name
            WHERE c.table_name = $1 AND c.table_schema = 'public'
            ORDER BY c.ordinal_position";
        colCmd.Parameters.AddWithValue(tableName);
        
        using (var colReader = await colCmd.ExecuteReaderAsync())
        {
            while (await colReader.ReadAsync())
            {
                columns.Add(new PostgresColumn
                {
                    Name = colReader.GetString(0),
                    DataType = colReader.GetString(1),
                    IsNullable = colReader.GetString(2) == "YES",
                    DefaultValue = colReader.IsDBNull(3) ? null : colReader.GetString(3),
                    MaxLength = colReader.IsDBNull(4) ? null : colReader.GetInt32(4),
                    IsPrimaryKey = !colReader.IsDBNull(5) && colReader.GetBoolean(5)
                });
            }
        }

        // Get indexes - use a new command to avoid reader conflict
        using var idxCmd = conn.CreateCommand();
        idxCmd.CommandText = @"
            SELECT i.relname as index_name, 
                   array_agg(a.attname) as columns,
                   ix.indisunique as is_unique,
                   am.amname as index_type
            FROM pg_class t
            JOIN pg_index ix ON t.oid = ix.indrelid
            JOIN pg_class i ON i.oid = ix.indexrelid
            JOIN pg_am am ON i.relam = am.oid
            JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = ANY(ix.indkey)
            WHERE t.relname = $1
            GROUP BY i.relname, ix.indisunique, am.amname";
        idxCmd.Parameters.AddWithValue(tableName);

        using (var idxReader = await idxCmd.ExecuteReaderAsync())
        {
            while (await idxReader.ReadAsync())
            {
                indexes.Add(new PostgresIndex
                {
                    Name = idxReader.GetString(0),
                    Columns = (string[])idxReader.GetValue(1),
                    IsUnique = idxReader.GetBoolean(2),
                    IndexType = idxReader.GetString(3)
                });
            }
        }

        // Foreign keys of the table, one row per constrained column.
        var foreignKeys = new List<PostgresForeignKey>();
        using var fkCmd = conn.CreateCommand();
        fkCmd.CommandText = @"
            SELECT tc.constraint_name, kcu.column_name, ccu.table_name, ccu.column_name
            FROM information_schema.table_constraints tc
            JOIN information_schema.key_column_usage kcu
              ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
            JOIN information_schema.constraint_column_usage ccu
              ON tc.constraint_name = ccu.constraint_name AND tc.table_schema = ccu.table_schema
            WHERE tc.constraint_type = 'FOREIGN KEY' AND tc.table_name = $1 AND tc.table_schema = 'public'
            ORDER BY tc.constraint_name, kcu.ordinal_position";
        fkCmd.Parameters.AddWithValue(tableName);

        using (var fkReader = await fkCmd.ExecuteReaderAsync())
        {
            while (await fkReader.ReadAsync())
            {
                foreignKeys.Add(new PostgresForeignKey
                {
                    Name = fkReader.GetString(0),
                    Column = fkReader.GetString(1),
                    ReferencedTable = fkReader.GetString(2),
                    ReferencedColumn = fkReader.GetString(3)
                });
            }
        }

        return new PostgresTableSchema
        {
            TableName = tableName,
            Columns = columns,
            Indexes = indexes,
            ForeignKeys = foreignKeys
        };
    }

    public async Task<PostgresQueryResult> QueryAsync(string instanceId, string databaseName, string sql, int maxRows = 100)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var sw = Stopwatch.StartNew();

        try
        {
            // Security: only allow SELECT, EXPLAIN, and SHOW queries
            var sqlUpper = sql.TrimStart().ToUpperInvariant();
            if (!sqlUpper.StartsWith("SELECT") && !sqlUpper.StartsWith("EXPLAIN") && !sqlUpper.StartsWith("SHOW"))
            {
                return new PostgresQueryResult
                {
                    Success = false,
                    Error = "Only SELECT, EXPLAIN, and SHOW queries are allowed for security."
                };
            }

            using var conn = new NpgsqlConnection(GetConnectionString(instance, databaseName));
            await conn.OpenAsync();

            // The query runs inside a read-only transaction that is rolled
            // back when it is disposed.
            await using var tx = await conn.BeginTransactionAsync();
            using (var readOnlyCmd = conn.CreateCommand())
            {
                readOnlyCmd.Transaction = tx;
                readOnlyCmd.CommandText = "SET TRANSACTION READ ONLY";
                await readOnlyCmd.ExecuteNonQueryAsync();
            }

            // A batch command carries exactly one statement; the server
            // rejects several statements in a single batch command.
            using var batch = new NpgsqlBatch(conn, tx) { Timeout = 30 };
            batch.BatchCommands.Add(new NpgsqlBatchCommand(sql));

            var columns = new List<string>();
            var rows = new List<Dictionary<string, object?>>();

            using var reader = await batch.ExecuteReaderAsync();
            
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns.Add(reader.GetName(i));
            }

            int count = 0;
            while (count < maxRows && await reader.ReadAsync())
            {
                var row = new Dictionary<string, object?>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[columns[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
                count++;
            }

            var truncated = count == maxRows && await reader.ReadAsync();

            sw.Stop();
            return new PostgresQueryResult
            {
                Success = true,
                Columns = columns,
                Rows = rows,
                TotalRows = count,
                Truncated = truncated,
                ExecutionTime = sw.Elapsed
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PostgresQueryResult
            {
                Success = false,
                Error = ex.Message,
                ExecutionTime = sw.Elapsed
            };
        }
    }

    #endregion

    #region Backup/Restore

    public async Task<string> BackupDatabaseAsync(string instanceId, string databaseName)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var fileName = $"{databaseName}-{timestamp}.sql";
        var filePath = Path.Combine(_backupBasePath, databaseName, fileName);

        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        var pgDumpPath = "pg_dump"; // Assumes pg_dump is in PATH

        var startInfo = new ProcessStartInfo
        {
            FileName = pgDumpPath,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in new[] { "-h", instance.Host, "-p", instance.Port.ToString(), "-U", instance.AdminUser, "-F", "p", "-f", filePath, databaseName })
            startInfo.ArgumentList.Add(arg);
        startInfo.Environment["PGPASSWORD"] = instance.AdminPassword;

        using var process = Process.Start(startInfo)!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"pg_dump failed: {error}");
        }

        _logger.LogInformation("Backed up database {DatabaseName} to {FilePath}", databaseName, filePath);
        return filePath;
    }

    public async Task RestoreDatabaseAsync(string instanceId, string databaseName, string backupFilePath)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var psqlPath = "psql"; // Assumes psql is in PATH

        var startInfo = new ProcessStartInfo
        {
            FileName = psqlPath,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in new[] { "-h", instance.Host, "-p", instance.Port.ToString(), "-U", instance.AdminUser, "-d", databaseName, "-f", backupFilePath })
            startInfo.ArgumentList.Add(arg);
        startInfo.Environment["PGPASSWORD"] = instance.AdminPassword;

        using var process = Process.Start(startInfo)!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"psql restore failed: {error}");
        }

        _logger.LogInformation("Restored database {DatabaseName} from {FilePath}", databaseName, backupFilePath);
    }

    public Task<List<PostgresBackup>> GetBackupsAsync(string instanceId, string databaseName)
    {
        var backupDir = Path.Combine(_backupBasePath, databaseName);
        
        if (!Directory.Exists(backupDir))
            return Task.FromResult(new List<PostgresBackup>());

        var backups = Directory.GetFiles(backupDir, "*.sql")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.CreationTimeUtc)
            .Select(f => new PostgresBackup
            {
                FileName = f.Name,
                FilePath = f.FullName,
                SizeBytes = f.Length,
                CreatedAt = f.CreationTimeUtc,
                DatabaseName = databaseName
            })
            .ToList();

        return Task.FromResult(backups);
    }

    #endregion

    #region App Database Management

    public async Task<AppDatabaseInfo> CreateAppDatabaseAsync(string instanceId, string appName, string appSlug)
    {
        return await CreateAppDatabaseAsync(instanceId, appName, appSlug, null);
    }

    public async Task<AppDatabaseInfo> CreateAppDatabaseAsync(string instanceId, string appName, string appSlug, string? slot)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        // The canonical slug produces the database and role names.
        var slug = new CanonicalSlug(appSlug);
        var safeSlug = slug.Value;

        // Database and role names are namespaced by the deploy slot when one
        // is given; otherwise the default (no-slot) naming is used.
        var databaseName = CanonicalSlug.DatabaseNameFor(safeSlug, slot);
        var roleName = CanonicalSlug.RoleNameFor(safeSlug, slot);

        // Resolve the canonical per-app password, so repeated calls always
        // apply the same password to the role.
        var password = (string)PlatformSecrets.ResolvePostgresAppPassword(
            _config ?? throw new InvalidOperationException(
                "PostgresService.CreateAppDatabaseAsync requires IConfiguration to resolve the canonical " +
                "per-app password file. The DI container is misconfigured."),
            safeSlug,
            slot,
            _logger);

        using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        // Step 1: Create or update role with canonical password.
        await using (var probeRoleCmd = conn.CreateCommand())
        {
            probeRoleCmd.CommandText = "SELECT 1 FROM pg_roles WHERE rolname = @r";
            probeRoleCmd.Parameters.AddWithValue("@r", roleName);
            var roleExists = (await probeRoleCmd.ExecuteScalarAsync()) != null;

            if (!roleExists)
            {
                // Role doesn't exist — CREATE ROLE with the canonical password.
                await using var roleCmd = conn.CreateCommand();
                roleCmd.CommandText = $@"
                        CREATE ROLE ""{roleName}""
                            WITH LOGIN
                                 PASSWORD '{password.Replace("'", "''")}'
                                 NOSUPERUSER
                                 NOCREATEDB
                                 NOCREATEROLE
                            CONNECTION LIMIT -1";
                await roleCmd.ExecuteNonQueryAsync();

                _logger.LogInformation(
                    "PostgresService: created role {Role} for app {App} (password resolved from canonical file at {File})",
                    roleName, appName,
                    System.IO.Path.Combine(_config["MelneVex:DataPath"] ?? "/data", "config",
                        slug.PostgresPasswordFileName));
            }
            else
            {
                // Role exists: re-apply the canonical password so the role
                // and the password file stay in sync.
                await using var alterRoleCmd = conn.CreateCommand();
                alterRoleCmd.CommandText = $@"
                        ALTER ROLE ""{roleName}""
                            WITH PASSWORD '{password.Replace("'", "''")}'";
                await alterRoleCmd.ExecuteNonQueryAsync();

                _logger.LogInformation(
                    "PostgresService: re-applied canonical password to existing role {Role} for app {App} (idempotent path)",
                    roleName, appName);
            }
        }

        // Make the admin user a member of the app role so it can manage the
        // app's objects.
        await using (var grantRoleCmd = conn.CreateCommand())
        {
            grantRoleCmd.CommandText = $@"GRANT ""{roleName}"" TO ""{instance.AdminUser}""";
            await grantRoleCmd.ExecuteNonQueryAsync();
        }

        // Step 2: Create database if it doesn't exist (idempotent).
        await using (var probeRoleCmd = conn.CreateCommand())
        {
            probeRoleCmd.CommandText = "SELECT 1 FROM pg_database WHERE datname = @db";
            probeRoleCmd.Parameters.AddWithValue("@db", databaseName);
            var databaseExists = (await probeRoleCmd.ExecuteScalarAsync()) != null;

            if (!databaseExists)
            {
                await using var dbCmd = conn.CreateCommand();
                dbCmd.CommandText = $@"CREATE DATABASE ""{databaseName}"" OWNER ""{roleName}"" ENCODING 'UTF8'";
                await dbCmd.ExecuteNonQueryAsync();

                _logger.LogInformation(
                    "PostgresService: created database {Database} owned by {Role}",
                    databaseName, roleName);
            }
            else
            {
                _logger.LogInformation(
                    "PostgresService: database {Database} already exists — leaving it alone (idempotent path preserves user data)",
                    databaseName);
            }
        }

        // Grant privileges. GRANT CONNECT is idempotent (re-grant just re-asserts).
        await using (var probeRoleCmd = conn.CreateCommand())
        {
            probeRoleCmd.CommandText = $@"GRANT CONNECT ON DATABASE ""{databaseName}"" TO ""{roleName}""";
            await probeRoleCmd.ExecuteNonQueryAsync();
        }

        // Open a connection to the app database to set the schema grants.
        await using var dbConn = new NpgsqlConnection(GetConnectionString(instance, databaseName));
        await dbConn.OpenAsync();

        // Remove PUBLIC privileges before granting to the role.
        await using (var probeRoleCmd = dbConn.CreateCommand())
        {
            probeRoleCmd.CommandText = "REVOKE ALL ON SCHEMA public FROM PUBLIC;";
            await probeRoleCmd.ExecuteNonQueryAsync();
        }

        // Grant schema privileges. Both are idempotent (re-grant just
        // re-asserts the same privileges).
        await using (var schemaCmd = dbConn.CreateCommand())
        {
            schemaCmd.CommandText = $@"
                        GRANT USAGE ON SCHEMA public TO ""{roleName}"";
                        GRANT CREATE ON SCHEMA public TO ""{roleName}""";
            await schemaCmd.ExecuteNonQueryAsync();
        }

        // Transfer ownership of the public schema to the app role so it can
        // DROP/ALTER its own tables. Idempotent (re-set to same role).
        await using (var probeRoleCmd = dbConn.CreateCommand())
        {
            probeRoleCmd.CommandText = $@"ALTER SCHEMA public OWNER TO ""{roleName}""";
            await probeRoleCmd.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Provisioned app database {Database} with least-privilege role {Role}", databaseName, roleName);

        var connectionString = $"Host={instance.Host};Port={instance.Port};Database={databaseName};Username={roleName};Password={password};Include Error Detail=true";

        return new AppDatabaseInfo
        {
            AppName = appName,
            AppSlug = safeSlug,
            Slot = slot,
            DatabaseName = databaseName,
            RoleName = roleName,
            Password = password,
            ConnectionString = connectionString,
            Host = instance.Host,
            Port = instance.Port,
            CreatedAt = DateTime.UtcNow,
            GrantedPrivileges = new()
            {
                "CONNECT on database",
                "USAGE on schema public",
                "CREATE on schema public",
                "OWNER of schema public",
                "ALL on future tables (default privileges)"
            }
        };
    }

    public async Task<List<AppDatabaseInfo>> ListAppDatabasesAsync(string instanceId)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var results = new List<AppDatabaseInfo>();

        await using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        // List databases named {slug}_db that are owned by {slug}_app roles.
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT d.datname, pg_catalog.pg_get_userbyid(d.datdba) as owner, NULL::text as created
            FROM pg_database d
            WHERE d.datistemplate = false
              AND d.datname LIKE '%_db'
              AND pg_catalog.pg_get_userbyid(d.datdba) LIKE '%_app'
            ORDER BY d.datname";

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var dbName = reader.GetString(0);
            var owner  = reader.GetString(1);

            // Slug = the database name without its _db suffix.
            var appSlug = dbName.EndsWith("_db") ? dbName[..^3] : dbName;

            // Re-resolve the canonical password from the per-slug secret file.
            var password = PlatformSecrets.ResolvePostgresAppPassword(_config, appSlug, _logger);

            results.Add(new AppDatabaseInfo
            {
                AppName = appSlug, // Best-effort; the app name is not stored in the database
                AppSlug = appSlug,
                DatabaseName = dbName,
                RoleName = owner,
                Password = (string)password,
                ConnectionString = BuildAppConnectionString(instance, dbName, owner, password),
                Host = instance.Host,
                Port = instance.Port,
                CreatedAt = !reader.IsDBNull(2) && DateTime.TryParse(reader.GetString(2), out var d) ? d : DateTime.UtcNow,
                GrantedPrivileges = new() { "CONNECT on database", "USAGE + CREATE on schema public", "OWNER of schema public" }
            });
        }

        return results;
    }

    public async Task DropAppDatabaseAsync(string instanceId, string databaseName, string roleName)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        await DropAppDatabaseCoreAsync(instance, databaseName, roleName);
    }

    /// <summary>
    /// Drop by (slug, slot) pair, not by explicit names. Equivalent to
    /// <c>DropAppDatabaseAsync(instanceId, CanonicalSlug.DatabaseNameFor(slug, slot),
    /// CanonicalSlug.RoleNameFor(slug, slot))</c>, followed by deleting the
    /// per-app password file.
    /// </summary>
    public async Task DropAppDatabaseForSlotAsync(string instanceId, string appSlug, string? slot)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var safeSlug = new CanonicalSlug(appSlug).Value;
        var dbName = CanonicalSlug.DatabaseNameFor(safeSlug, slot);
        var roleName = CanonicalSlug.RoleNameFor(safeSlug, slot);

        await DropAppDatabaseCoreAsync(instance, dbName, roleName);

        // Also delete the per-app password file. A stale password file is
        // worse than none once the role has been dropped.
        if (_config != null)
        {
            try
            {
                PlatformSecrets.DeletePostgresAppPassword(_config, safeSlug, slot, _logger);
            }
            catch (Exception ex)
            {
                // This is cleanup, not a task failure; warn and go on.
                _logger.LogWarning(
                    ex,
                    "PostgresService: failed to delete canonical password file for slug={Slug} slot={Slot} during drop. The database+role are gone; the stale file will be regenerated on the next install.",
                    safeSlug, slot ?? "(legacy)");
            }
        }
    }

    private async Task DropAppDatabaseCoreAsync(PostgresInstance instance, string databaseName, string roleName)
    {
        await using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync();

        // Terminate all backend connections connected to the database
        await using var termCmd = conn.CreateCommand();
        termCmd.CommandText = @"
                SELECT pg_terminate_backend(pid)
                FROM pg_stat_activity
                WHERE datname = $1 AND pid <> pg_backend_pid()";
        termCmd.Parameters.AddWithValue(databaseName);
        await termCmd.ExecuteNonQueryAsync();

        // Drop the database (OWNER = role, so ownership is released first).
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"DROP DATABASE IF EXISTS {QuoteIdentifier(databaseName)}";
            await cmd.ExecuteNonQueryAsync();
        }

        // Revoke the admin user's membership of the app role, then drop the
        // role. A missing membership or a missing role is ignored.
        try
        {
            await using var revokeCmd = conn.CreateCommand();
            revokeCmd.CommandText = $@"REVOKE {QuoteIdentifier(roleName)} FROM ""{instance.AdminUser}""";
            await revokeCmd.ExecuteNonQueryAsync();
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState is "0LP01" or "42704")
        {
            // 0LP01: no membership to revoke.
            // 42704: the role does not exist.
        }

        await using (var roleCmd = conn.CreateCommand())
        {
            roleCmd.CommandText = $"DROP ROLE IF EXISTS {QuoteIdentifier(roleName)}";
            await roleCmd.ExecuteNonQueryAsync();
        }

        _logger.LogWarning("Dropped app database {Database} and role {Role}", databaseName, roleName);
    }

    /// <summary>
    /// Grant <c>CREATEDB + CREATEROLE</c> to <paramref name="roleName"/> on the
    /// given instance. Idempotent — safe to call when the role already has
    /// the attributes.
    /// </summary>
    public async Task GrantCreatedbAsync(string instanceId, string roleName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(roleName))
            throw new ArgumentException("roleName required", nameof(roleName));

        // Only allow alphanumeric + underscore to prevent SQL injection through
        // the role name.
        if (!IsSafeIdentifier(roleName))
            throw new ArgumentException(
                $"Role name '{roleName}' contains characters that are not safe in SQL. " +
                "Only letters, digits, and underscores are allowed.",
                nameof(roleName));

        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        await using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"ALTER ROLE ""{roleName}"" CREATEDB CREATEROLE";
        await cmd.ExecuteNonQueryAsync(cancellationToken);

        _logger.LogInformation(
            "[PostgresService] Granted CREATEDB + CREATEROLE to role {Role} on {Host}",
            roleName, instance.Host);
    }

    /// <summary>
    /// Revoke <c>CREATEDB + CREATEROLE</c>. Counterpart to
    /// <see cref="GrantCreatedbAsync"/>.
    /// </summary>
    public async Task RevokeCreatedbAsync(string instanceId, string roleName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(roleName))
            throw new ArgumentException("roleName required", nameof(roleName));
        if (!IsSafeIdentifier(roleName))
            throw new ArgumentException(
                $"Role name '{roleName}' contains characters that are not safe in SQL.",
                nameof(roleName));

        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        await using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"ALTER ROLE ""{roleName}"" NOCREATEDB NOCREATEROLE";
        await cmd.ExecuteNonQueryAsync(cancellationToken);

        _logger.LogInformation(
            "[PostgresService] Revoked CREATEDB + CREATEROLE from role {Role} on {Host}",
            roleName, instance.Host);
    }

    /// <summary>
    /// Read the attributes (LOGIN, SUPERUSER, CREATEDB, CREATEROLE, etc.) of
    /// <paramref name="roleName"/> from <c>pg_roles</c> on the given instance.
    /// Returns <c>null</c> if the role name is empty, the instance is unknown,
    /// or the role does not exist.
    /// </summary>
    public async Task<PostgresRolePrivileges?> GetRolePrivilegesAsync(
        string instanceId,
        string roleName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(roleName))
            return null;

        if (!_instances.TryGetValue(instanceId, out var instance))
            return null;

        await using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT rolname, rolcanlogin, rolsuper, rolcreatedb, rolcreaterole,
                   rolreplication, rolconnlimit, rolvaliduntil
            FROM pg_roles
            WHERE rolname = @name";
        cmd.Parameters.AddWithValue("@name", roleName);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        var result = new PostgresRolePrivileges
        {
            RoleName = reader.GetString(0),
            CanLogin = reader.GetBoolean(1),
            IsSuperuser = reader.GetBoolean(2),
            CanCreateDatabase = reader.GetBoolean(3),
            CanCreateRole = reader.GetBoolean(4),
            CanReplicate = reader.GetBoolean(5),
            ConnectionLimit = reader.GetInt64(6),
        };

        if (!reader.IsDBNull(7))
        {
            result = result with { PasswordExpiry = reader.GetDateTime(7) };
        }

        return result;
    }

    /// <summary>
    /// Returns a connection string to the given host/port as the
    /// <c>postgres</c> superuser, with the password from the canonical
    /// resolver.
    /// </summary>
    private string BuildSuperUserConnectionString(string host, int port)
    {
        var password = PlatformSecrets.ResolvePostgresPassword(_config, _logger);

        return new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Database = "postgres",
            Username = "postgres",
            Password = password,
            CommandTimeout = 15,
            Timeout = 5,
        }.ConnectionString;
    }

    /// <summary>
    /// Ensure the shared <c>melnevex</c> PG role exists with the canonical
    /// password and CREATEDB + CREATEROLE. Creates the role when missing,
    /// otherwise re-applies the password and attributes. Skips when the
    /// server cannot be reached as the <c>postgres</c> superuser.
    /// </summary>
    public async Task<MelnevexRoleReconcileResult> ReconcileMelnevexRoleAsync(
        CancellationToken cancellationToken = default)
    {
        // Resolve host/port from the cached default instance, falling back to
        // Postgres:Default* / 127.0.0.1:5432.
        string host;
        int port;
        if (_instances.TryGetValue("default", out var defaultInstance))
        {
            host = defaultInstance.Host;
            port = defaultInstance.Port;
        }
        else
        {
            host = _config["Postgres:DefaultHost"] ?? "127.0.0.1";
            port = int.TryParse(_config["Postgres:DefaultPort"], out var p) ? p : 5432;
        }

        string canonicalPassword;
        try
        {
            canonicalPassword = PlatformSecrets.ResolvePostgresPassword(_config, _logger);
        }
        catch (Exception resolveEx)
        {
            _logger.LogError(resolveEx,
                "[PostgresService.ReconcileMelnevexRoleAsync] Failed to resolve canonical password");
            return MelnevexRoleReconcileResult.Failed(
                "Failed to resolve canonical password: " + resolveEx.Message);
        }

        var superuserConnStr = BuildSuperUserConnectionString(host, port);

        NpgsqlConnection conn;
        try
        {
            conn = new NpgsqlConnection(superuserConnStr);
            await conn.OpenAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[PostgresService.ReconcileMelnevexRoleAsync] Could not connect as postgres superuser " +
                "at {Host}:{Port}. PostgreSQL may not be installed yet, or the postgres superuser " +
                "password does not match the canonical file (.pg-melnevex-password). Reconcile skipped.",
                host, port);
            return MelnevexRoleReconcileResult.Skipped(
                $"PostgreSQL not reachable at {host}:{port} as postgres superuser: {ex.Message}");
        }

        await using (conn)
        {
            try
            {
                // Check whether the role exists
                await using var probeCmd = conn.CreateCommand();
                probeCmd.CommandText = "SELECT 1 FROM pg_roles WHERE rolname = @r";
                probeCmd.Parameters.AddWithValue("@r", MelnevexRoleName);
                var roleExists = (await probeCmd.ExecuteScalarAsync(cancellationToken)) != null;

                if (!roleExists)
                {
                    // CREATE when missing
                    await using var createCmd = conn.CreateCommand();
                    createCmd.CommandText = $@"
                        CREATE ROLE ""{MelnevexRoleName}""
                            WITH LOGIN
                                 PASSWORD '{canonicalPassword.Replace("'", "''")}'
                                 NOSUPERUSER
                                 CREATEDB
                                 CREATEROLE
                            CONNECTION LIMIT -1";
                    await createCmd.ExecuteNonQueryAsync(cancellationToken);

                    _logger.LogInformation(
                        "[PostgresService.ReconcileMelnevexRoleAsync] Created role {Role} with CREATEDB + CREATEROLE (password from canonical file).",
                        MelnevexRoleName);

                    return MelnevexRoleReconcileResult.Created();
                }

                // ALTER when present, keeping the role in step with the
                // canonical password.
                await using var alterCmd = conn.CreateCommand();
                alterCmd.CommandText = $@"
                    ALTER ROLE ""{MelnevexRoleName}""
                        WITH LOGIN
                             PASSWORD '{canonicalPassword.Replace("'", "''")}'
                             NOSUPERUSER
                             CREATEDB
                             CREATEROLE";
                await alterCmd.ExecuteNonQueryAsync(cancellationToken);

                _logger.LogInformation(
                    "[PostgresService.ReconcileMelnevexRoleAsync] Re-applied canonical password + CREATEDB + CREATEROLE to existing role {Role} (idempotent path).",
                    MelnevexRoleName);

                return MelnevexRoleReconcileResult.PasswordUpdated();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[PostgresService.ReconcileMelnevexRoleAsync] Failed to reconcile role {Role} at {Host}:{Port}",
                    MelnevexRoleName, host, port);
                return MelnevexRoleReconcileResult.Failed(ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns the active PostgreSQL sessions for this instance, read from
    /// <c>pg_stat_activity</c> filtered to rows with a non-null
    /// <c>datname</c>, or to the given database.
    /// </summary>
    public async Task<List<PostgresConnection>> GetActiveConnectionsAsync(
        string instanceId,
        string? databaseName = null,
        CancellationToken cancellationToken = default)
    {
        if (!_instances.TryGetValue(instanceId, out var instance))
            throw new ArgumentException($"Instance {instanceId} not found");

        var result = new List<PostgresConnection>();

        await using var conn = new NpgsqlConnection(GetConnectionString(instance));
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        if (string.IsNullOrEmpty(databaseName))
        {
            cmd.CommandText = @"
                SELECT pid, datname, usename, application_name,
                       client_addr::text, state, query, query_start
                FROM pg_stat_activity
                WHERE datname IS NOT NULL
                ORDER BY query_start DESC NULLS LAST";
        }
        else
        {
            cmd.CommandText = @"
                SELECT pid, datname, usename, application_name,
                       client_addr::text, state, query, query_start
                FROM pg_stat_activity
                WHERE datname = @db
                ORDER BY query_start DESC NULLS LAST";
            cmd.Parameters.AddWithValue("@db", databaseName);
        }

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(new PostgresConnection
            {
                Pid = reader.GetInt32(0),
                Database = reader.IsDBNull(1) ? "" : reader.GetString(1),
                UserName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                ApplicationName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                ClientAddress = reader.IsDBNull(4) ? "" : reader.GetString(4),
                State = reader.IsDBNull(5) ? "" : reader.GetString(5),
                Query = reader.IsDBNull(6) ? "" : reader.GetString(6),
                QueryStart = reader.IsDBNull(7)
                    ? DateTimeOffset.MinValue
                    : new DateTimeOffset(
                        DateTime.SpecifyKind(reader.GetDateTime(7), DateTimeKind.Utc),
                        TimeSpan.Zero)
            });
        }

        return result;
    }

    /// <summary>
    /// Returns true if the SQL identifier is non-empty and contains only
    /// letters, digits, and underscores.  Used to reject role / database
    /// names that would be unsafe to embed in a raw SQL statement.
    /// </summary>
    private static bool IsSafeIdentifier(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;

        foreach (var ch in name)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '_')
                return false;
        }

        return true;
    }

    #endregion
}
