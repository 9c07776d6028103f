/*
 * Keeps a registry of open cache-server connections keyed by short ids and answers admin requests
 * against them. The constructor connects the configured local server under id "default", and
 * AddInstanceAsync adds more at runtime. Every public operation first resolves its connection from
 * the shared dictionary, and most then throw ArgumentException for an unknown id. Key browsing,
 * key details, edits and the read-only command console all go through the library's database and
 * server handles. ReconcileRequirepassAsync instead speaks raw RESP over its own socket to the
 * loopback server, so it works whatever password the shared connections were built with.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace MelneVex.Platform.Services.Services;

public class RedisService : IRedisService, IDisposable
{
    private readonly ILogger<RedisService> _logger;
    /// <summary>
    /// Kept so ReconcileRequirepassAsync re-resolves the password and re-reads the port at call
    /// time instead of reusing the values captured by the constructor.
    /// </summary>
    private readonly IConfiguration _config;
    private readonly string _defaultHost;
    private readonly int _defaultPort;
    private readonly string _defaultPassword;
    private readonly int _defaultDatabase;
    /// <summary>
    /// The single shared state; concurrent reads, adds and removals are allowed, and enumerating it
    /// during a change does not throw. Dispose and RemoveInstanceAsync dispose the multiplexers it
    /// holds.
    /// </summary>
    private readonly ConcurrentDictionary<string, RedisConnection> _connections = new();

    /// <summary>
    /// Reads the defaults once and connects synchronously, so construction can block for the
    /// connect timeout when the local server is slow or absent.
    /// </summary>
    public RedisService(ILogger<RedisService> logger, IConfiguration config)
    {
        _logger = logger;
        _config = config;
        _defaultHost = config["Redis:DefaultHost"] ?? "localhost";
        // int.Parse throws on a non-numeric setting, so a bad port or database value makes
        // construction fail rather than fall back.
        _defaultPort = int.Parse(config["Redis:DefaultPort"] ?? "6379");
        _defaultPassword = PlatformSecrets.ResolveRedisPassword(config, logger);
        _defaultDatabase = int.Parse(config["Redis:DefaultDatabase"] ?? "0");

        // Register default instance
        var id = "default";
        var def = new RedisInstance
        {
            Id = id,
            Name = "Local Redis",
            Host = _defaultHost,
            Port = _defaultPort,
            Password = _defaultPassword,
            Database = _defaultDatabase,
        };
        // The boolean result is ignored; on failure the warning is logged and no "default" entry
        // exists, so later calls with that id throw ArgumentException.
        TryConnect(id, def);
    }

    /// <summary>
    /// Builds options for one endpoint only, which is why callers can take GetEndPoints()[0] as the
    /// server.
    /// </summary>
    private ConfigurationOptions BuildOptions(RedisInstance instance)
    {
        var options = new ConfigurationOptions();
        options.EndPoints.Add(instance.Host, instance.Port);
        options.DefaultDatabase = instance.Database;
        options.ConnectTimeout = 5000;
        options.SyncTimeout = 5000;
        // INFO, CONFIG and the other server commands this admin service runs need admin mode.
        options.AllowAdmin = true;
        // With this off, Connect returns a multiplexer even when the server is down and keeps
        // retrying in the background instead of throwing.
        options.AbortOnConnectFail = false;
        options.ConnectRetry = 2;

        // An empty or null password sends no AUTH at all, so servers without a password accept the
        // connection.
        if (!string.IsNullOrEmpty(instance.Password))
        {
            options.Password = instance.Password;
        }

        if (instance.UseSsl)
        {
            options.Ssl = true;
        }

        return options;
    }

    /// <summary>
    /// Returns false only when building options or connecting throws; a reachable but refusing
    /// server can still be registered as disconnected.
    /// </summary>
    private bool TryConnect(string id, RedisInstance instance)
    {
        try
        {
            var opts = BuildOptions(instance);
            var multiplexer = ConnectionMultiplexer.Connect(opts);

            // The indexer replaces any entry already stored under the same id.
            _connections[id] = new RedisConnection(instance, multiplexer);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to connect to Redis {Host}:{Port}", instance.Host, instance.Port);
            return false;
        }
    }

    private RedisConnection? GetConnection(string instanceId)
    {
        return _connections.TryGetValue(instanceId, out var conn) ? conn : null;
    }

    /// <summary>
    /// Probes each registered server live, so every call costs two INFO round trips per instance.
    /// </summary>
    public async Task<List<RedisInstance>> GetInstancesAsync()
    {
        var results = new List<RedisInstance>();
        foreach (var (id, conn) in _connections)
        {
            var instance = conn.Instance;
            var mux = conn.Multiplexer;
            try
            {
                var server = mux.GetServer(mux.GetEndPoints()[0]);
                var infoGroups = await server.InfoAsync("server");
                var serverGroup = infoGroups.FirstOrDefault();
                // When the key is missing, FirstOrDefault yields a default pair whose Value is
                // null, so the fallback applies rather than an exception.
                var version = serverGroup?.FirstOrDefault(x => x.Key == "redis_version").Value ?? "Unknown";

                var replInfoGroups = await server.InfoAsync("replication");
                var replGroup = replInfoGroups.FirstOrDefault();
                var role = replGroup?.FirstOrDefault(x => x.Key == "role").Value ?? "unknown";

                // The with expression returns a copy; the record stored in the dictionary keeps
                // its registration-time status.
                results.Add(instance with { IsConnected = mux.IsConnected, Version = version, Role = role, LastChecked = DateTime.UtcNow });
            }
            catch (Exception ex)
            {
                // One failing server does not abort the listing; it is reported as disconnected
                // and the loop continues.
                _logger.LogWarning(ex, "Failed to query Redis instance {Id}", id);
                results.Add(instance with { IsConnected = false, LastChecked = DateTime.UtcNow });
            }
        }
        return results;
    }

    public async Task<RedisInstance> AddInstanceAsync(string name, string host, int port, string password, int database)
    {
        // Keeps the first 8 of the 32 hex digits of a new GUID, e.g. "3f2a9c1e".
        var id = Guid.NewGuid().ToString("N")[..8];
        var instance = new RedisInstance
        {
            Id = id,
            Name = name,
            Host = host,
            Port = port,
            Password = password,
            Database = database,
        };

        var opts = BuildOptions(instance);
        // A connect or INFO failure propagates to the caller and nothing is registered, because
        // storing happens only after both queries succeed; an INFO failure disposes the new
        // multiplexer first.
        var multiplexer = await ConnectionMultiplexer.ConnectAsync(opts);

        string version, role;
        try
        {
            var server = multiplexer.GetServer(multiplexer.GetEndPoints()[0]);
            var infoGroups = await server.InfoAsync("server");
            var serverGroup = infoGroups.FirstOrDefault();
            version = serverGroup?.FirstOrDefault(x => x.Key == "redis_version").Value ?? "Unknown";

            var replInfoGroups = await server.InfoAsync("replication");
            var replGroup = replInfoGroups.FirstOrDefault();
            role = replGroup?.FirstOrDefault(x => x.Key == "role").Value ?? "unknown";
        }
        catch
        {
            multiplexer.Dispose();
            throw;
        }

        var fullInstance = instance with { IsConnected = true, Version = version, Role = role, LastChecked = DateTime.UtcNow };
        // Stored as connected with the version and role read just above.
        _connections[id] = new RedisConnection(fullInstance, multiplexer);
        _logger.LogInformation("Added Redis instance {Name} at {Host}:{Port}", name, host, port);

        return fullInstance;
    }

    /// <summary>
    /// An unknown id is a no-op; removing before disposing keeps other callers from fetching a
    /// multiplexer that is being torn down.
    /// </summary>
    public Task RemoveInstanceAsync(string instanceId)
    {
        if (_connections.TryRemove(instanceId, out var conn))
        {
            conn.Multiplexer.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// False covers an unknown id, a thrown PING and a multiplexer that reports itself disconnected
    /// after the PING.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string instanceId)
    {
        var conn = GetConnection(instanceId);
        if (conn == null) return false;

        try
        {
            var db = conn.Multiplexer.GetDatabase();
            await db.PingAsync();
            return conn.Multiplexer.IsConnected;
        }
        catch
        {
            return false;
        }
    }

    public async Task<RedisServerInfo> GetServerInfoAsync(string instanceId)
    {
        var conn = GetConnection(instanceId) ?? throw new ArgumentException($"Instance {instanceId} not found");
        var mux = conn.Multiplexer;
        var server = mux.GetServer(mux.GetEndPoints()[0]);

        // Four separate INFO sections, each flattened to one case-insensitive map for GetInfo.
        var serverInfo = FlattenInfo(await server.InfoAsync("server"));
        var memoryInfo = FlattenInfo(await server.InfoAsync("memory"));
        var clientsInfo = FlattenInfo(await server.InfoAsync("clients"));
        var statsInfo = FlattenInfo(await server.InfoAsync("stats"));

        // Missing or unparsable counters become 0 instead of failing the whole request.
        long usedMemory = long.TryParse(GetInfo(memoryInfo, "used_memory", "0"), out var um) ? um : 0;
        long peakMemory = long.TryParse(GetInfo(memoryInfo, "used_memory_peak", "0"), out var pm) ? pm : 0;
        long hits = long.TryParse(GetInfo(statsInfo, "keyspace_hits", "0"), out var h) ? h : 0;
        long misses = long.TryParse(GetInfo(statsInfo, "keyspace_misses", "0"), out var m) ? m : 0;

        // Rounded percentage, e.g. 75 hits and 25 misses give 100*75/100 = 75.0; with no lookups
        // yet it is 0 to avoid dividing by zero.
        double hitRatio = hits + misses > 0 ? Math.Round(100d * hits / (hits + misses), 2) : 0;

        long totalKeys = 0;
        // Counts keys by enumerating them on every connected primary endpoint in pages of 1000, so
        // cost grows with key count; any error resets the total to 0.
        try
        {
            foreach (var endpoint in mux.GetEndPoints())
            {
                var s = mux.GetServer(endpoint);
                if (s.IsConnected && !s.IsReplica)
                {
                    await foreach (var _ in s.KeysAsync(pageSize: 1000))
                    {
                        totalKeys++;
                    }
                }
            }
        }
        catch { totalKeys = 0; }

        int uptimeSeconds = int.TryParse(GetInfo(serverInfo, "uptime_in_seconds", "0"), out var us) ? us : 0;

        // Role is filled from redis_mode with "standalone" as fallback, not from the replication
        // role used by GetInstancesAsync.
        return new RedisServerInfo
        {
            Version = GetInfo(serverInfo, "redis_version", "Unknown"),
            Role = GetInfo(serverInfo, "redis_mode", "standalone"),
            ConnectedClients = int.TryParse(GetInfo(clientsInfo, "connected_clients", "0"), out var cc) ? cc : 0,
            UsedMemoryBytes = usedMemory,
            UsedMemoryPeakBytes = peakMemory,
            UsedMemoryFormatted = FormatBytes(usedMemory),
            TotalKeys = totalKeys,
            UptimeSeconds = uptimeSeconds,
            UptimeFormatted = FormatUptime(uptimeSeconds),
            HitRatio = hitRatio,
            TotalCommandsProcessed = long.TryParse(GetInfo(statsInfo, "total_commands_processed", "0"), out var tcp) ? tcp : 0,
        };
    }

    /// <summary>
    /// Merges all INFO groups into one map; a key appearing in several groups keeps the last value
    /// seen.
    /// </summary>
    private static Dictionary<string, string> FlattenInfo(IGrouping<string, KeyValuePair<string, string>>[] groups)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            foreach (var kv in group)
            {
                result[kv.Key] = kv.Value;
            }
        }
        return result;
    }

    /// <summary>
    /// Parses the keyspace section, which lists only databases that currently hold keys, so empty
    /// databases are absent from the result.
    /// </summary>
    public async Task<List<RedisDatabaseStats>> GetDatabaseStatsAsync(string instanceId)
    {
        var conn = GetConnection(instanceId) ?? throw new ArgumentException($"Instance {instanceId} not found");
        var results = new List<RedisDatabaseStats>();
        var mux = conn.Multiplexer;
        var server = mux.GetServer(mux.GetEndPoints()[0]);

        var keyspaceInfo = FlattenInfo(await server.InfoAsync("keyspace"));
        foreach (var kv in keyspaceInfo.Where(kv => kv.Key.StartsWith("db")))
        {
            // A value such as "keys=12,expires=3,avg_ttl=0" yields keys 12 and expires 3; unknown
            // fields like avg_ttl are ignored.
            var parts = kv.Value.Split(',');
            long keys = 0, expires = 0;
            foreach (var p in parts)
            {
                var trimmed = p.Trim();
                if (trimmed.StartsWith("keys="))
                {
                    // The slice skips the 5 characters of "keys="; a failed parse leaves 0.
                    long.TryParse(trimmed[5..], out keys);
                }
                if (trimmed.StartsWith("expires="))
                {
                    long.TryParse(trimmed[8..], out expires);
                }
            }

            // Drops the "db" prefix, so "db0" becomes database 0; entries with a non-numeric
            // suffix are skipped.
            if (int.TryParse(kv.Key.AsSpan(2), out var dbNum))
            {
                results.Add(new RedisDatabaseStats { Database = dbNum, KeyCount = keys, KeysWithTtl = expires });
            }
        }

        return results.OrderBy(s => s.Database).ToList();
    }

    /// <summary>
    /// Collects one SCAN batch of matching keys and looks up each one's TTL, type and size
    /// individually.
    /// </summary>
    public async Task<RedisKeyPage> ScanKeysAsync(string instanceId, int database, string pattern, int cursor, int pageSize)
    {
        var conn = GetConnection(instanceId) ?? throw new ArgumentException($"Instance {instanceId} not found");
        var db = conn.Multiplexer.GetDatabase(database);
        var server = conn.Multiplexer.GetServer(conn.Multiplexer.GetEndPoints()[0]);

        var results = new List<RedisKeyInfo>();
        // One SCAN from the caller's cursor with pageSize as the server-side batch hint; every key
        // of the batch is kept and the server's next cursor is returned, 0 marking the end.
        var scan = (RedisResult[])(await db.ExecuteAsync("SCAN", cursor, "MATCH", pattern ?? "*", "COUNT", pageSize))!;
        var nextCursor = (long)scan[0];
        foreach (var key in (RedisKey[])scan[1]!)
        {
            // Three extra round trips per key, so a page of 100 keys costs about 300 calls beyond
            // the scan.
            var ttl = await db.KeyTimeToLiveAsync(key);
            var type = await db.KeyTypeAsync(key);
            long size = 0;
            try
            {
                var sizeResult = (string?)await db.DebugObjectAsync(key);
                var sizeField = sizeResult?.Split(' ').FirstOrDefault(p => p.StartsWith("serializedlength:"));
                if (sizeField != null) long.TryParse(sizeField["serializedlength:".Length..], out size);
            }
            catch { }

            results.Add(new RedisKeyInfo
            {
                Key = key.ToString(),
                Type = type.ToString(),
                Ttl = ttl,
                SizeBytes = size,
            });
        }

        return new RedisKeyPage { Cursor = (int)nextCursor, Finished = nextCursor == 0, Keys = results };
    }

    /// <summary>
    /// Reads the key's full contents, with the shape of the result chosen by its type.
    /// </summary>
    public async Task<RedisKeyDetails> GetKeyDetailsAsync(string instanceId, int database, string key)
    {
        var conn = GetConnection(instanceId) ?? throw new ArgumentException($"Instance {instanceId} not found");
        var db = conn.Multiplexer.GetDatabase(database);
        var redisKey = (RedisKey)key;

        var type = await db.KeyTypeAsync(redisKey);
        var ttl = await db.KeyTimeToLiveAsync(redisKey);

        // Ttl is null when the key has no expiry; other fields are filled per type below.
        var details = new RedisKeyDetails { Key = key, Type = type.ToString(), Ttl = ttl };

        // A missing key (type None) or any type not listed here returns only key, type and TTL.
        switch (type)
        {
            case RedisType.String:
                var strValue = await db.StringGetAsync(redisKey);
                // SizeBytes is set only for strings, as the byte length of the stored value.
                details = details with { Value = strValue.ToString(), SizeBytes = strValue.Length() };
                break;
            case RedisType.List:
                var listValues = await db.ListRangeAsync(redisKey);
                details = details with { ListValues = listValues.Select(v => v.ToString()).ToList() };
                break;
            case RedisType.Hash:
                var hashEntries = await db.HashGetAllAsync(redisKey);
                details = details with { HashValues = hashEntries.ToDictionary(h => h.Name.ToString(), h => h.Value.ToString()) };
                break;
            case RedisType.Set:
                var setValues = await db.SetMembersAsync(redisKey);
                details = details with { SetValues = setValues.Select(v => v.ToString()).ToList() };
                break;
            case RedisType.SortedSet:
                // Members arrive in ascending rank order with their scores.
                var sortedSetValues = await db.SortedSetRangeByRankWithScoresAsync(redisKey);
                details = details with { SortedSetValues = sortedSetValues.Select(e => new SortedSetEntryDto { Member = e.Element.ToString(), Score = e.Score }).ToList() };
                break;
        }

        return details;
    }

    public async Task<bool> DeleteKeyAsync(string instanceId, int database, string key)
    {
        var conn = GetConnection(instanceId) ?? throw new ArgumentException($"Instance {instanceId} not found");
        var db = conn.Multiplexer.GetDatabase(database);
        // False when the key did not exist.
        return await db.KeyDeleteAsync(key);
    }

    public async Task<bool> SetTtlAsync(string instanceId, int database, string key, TimeSpan? ttl)
    {
        var conn = GetConnection(instanceId) ?? throw new ArgumentException($"Instance {instanceId} not found");
        var db = conn.Multiplexer.GetDatabase(database);
        // A null ttl removes any expiry; false when the key does not exist.
        return await db.KeyExpireAsync(key, ttl);
    }

    public async Task<bool> SetValueAsync(string instanceId, int database, string key, string value, TimeSpan? ttl)
    {
        var conn = GetConnection(instanceId) ?? throw new ArgumentException($"Instance {instanceId} not found");
        var db = conn.Multiplexer.GetDatabase(database);
        // Overwrites any existing value; a null ttl stores the value with no expiry.
        return await db.StringSetAsync(key, value, ttl);
    }

    public async Task<RedisCommandResult> ExecuteCommandAsync(string instanceId, int database, string[] args)
    {
        // Thrown before the argument check, so an unknown instance fails even with empty args.
        var conn = GetConnection(instanceId) ?? throw new ArgumentException($"Instance {instanceId} not found");

        if (args == null || args.Length == 0)
        {
            return new RedisCommandResult { Success = false, Error = "No command provided" };
        }

        // Upper-casing makes the whitelist match case-insensitively, e.g. "hgetall" is accepted as
        // HGETALL.
        var command = args[0].ToUpperInvariant();
        var readOnlyCommands = new[]
        {
            "GET", "MGET", "EXISTS", "TTL", "PTTL", "STRLEN", "TYPE",
            "HGET", "HGETALL", "HLEN", "HKEYS", "HVALS",
            "LLEN", "LRANGE", "LINDEX",
            "SMEMBERS", "SISMEMBER", "SCARD",
            "ZCARD", "ZRANGE", "ZRANGEBYSCORE", "ZSCORE",
            "DBSIZE", "INFO", "PING", "ECHO", "KEYS"
        };

        // Rejected commands return a failed result without reaching the server.
        if (!readOnlyCommands.Contains(command))
        {
            return new RedisCommandResult { Success = false, Error = $"Command '{command}' is not allowed. Only read-only commands are permitted." };
        }

        // The timing covers only the server work after validation.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var db = conn.Multiplexer.GetDatabase(database);

            // Handle special commands that StackExchange.Redis needs direct methods for
            string? resultStr = null;
            List<string>? resultList = null;
            switch (command)
            {
                case "PING":
                    // PING reports the measured round-trip time as text, not the server's reply.
                    var pingTime = await db.PingAsync();
                    resultStr = pingTime.ToString();
                    break;
                case "ECHO":
                    // ECHO is answered locally from the second argument, or empty when none is
                    // given.
                    resultStr = args.Length > 1 ? args[1] : "";
                    break;
                case "DBSIZE":
                    var dbSizeResult = await db.ExecuteAsync("DBSIZE");
                    resultStr = dbSizeResult.ToString();
                    break;
                case "KEYS":
                    // KEYS goes through the scanning KeysAsync with pages of 1000 and returns
                    // every matching key as a list, defaulting to the "*" pattern.
                    var pattern = args.Length > 1 ? args[1] : "*";
                    var server = conn.Multiplexer.GetServer(conn.Multiplexer.GetEndPoints()[0]);
                    resultList = new List<string>();
                    await foreach (var key in server.KeysAsync(database, pattern, 1000))
                    {
                        resultList.Add(key.ToString());
                    }
                    break;
                default:
                    // Other whitelisted commands are sent with the caller's original spelling and
                    // the remaining arguments passed through unchanged; an array reply (HGETALL,
                    // LRANGE, SMEMBERS, ...) comes back as its elements in the list.
                    var result = await db.ExecuteAsync(args[0], args.Skip(1).Cast<object>().ToArray());
                    if (result.Length >= 0) resultList = ((RedisResult[])result!).Select(r => r.ToString()).ToList();
                    else resultStr = result.ToString();
                    break;
            }

            sw.Stop();
            return new RedisCommandResult
            {
                Success = true,
                Result = resultStr,
                ResultList = resultList ?? new List<string>(),
                ExecutionTime = sw.Elapsed,
            };
        }
        catch (Exception ex)
        {
            // Server errors come back as a failed result carrying the message and elapsed time
            // instead of throwing.
            sw.Stop();
            return new RedisCommandResult { Success = false, Error = ex.Message, ExecutionTime = sw.Elapsed };
        }
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at TB, e.g. 1536 gives "1.5 KB" and 0 gives "0 B";
    /// larger values stay in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        int i = 0;
        while (size >= 1024 && i < suffixes.Length - 1) { size /= 1024; i++; }
        return $"{size:0.##} {suffixes[i]}";
    }

    private static string FormatUptime(int seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // 90061 s gives "1d 1h 1m", 3700 s gives "1h 1m" and 59 s gives "0m 59s".
        if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}d {ts.Hours}h {ts.Minutes}m";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Reconcile the running Redis instance's `requirepass` value with
    // the canonical .redis-melnevex-password file.
    //
    // Strategy
    // --------
    // † No-auth Redis: `CONFIG SET requirepass <canonical>` then
    //                  `CONFIG REWRITE` (best-effort).
    // † Legacy auth (NOAUTH Authentication required): try
    //                  `AUTH <canonical>`. If that succeeds, password
    //                  already matches → no-op. Otherwise the password
    //                  file on disk doesn't match the running
    //                  requirepass — surface as a hard failure because
    //                  we cannot blind-reset without dropping the
    //                  existing password.
    //
    // Wire format: raw RESP over a separate TcpClient. The shared
    // ConnectionMultiplexer endpoint is bound to the requirepass
    // value the .NET app already knows about, so probing it cannot
    // discover what's actually set on the server.
    // ──────────────────────────────────────────────────────────────────────────
    public async Task<RedisRequirepassReconcileResult> ReconcileRequirepassAsync(
        CancellationToken cancellationToken = default)
    {
        // A failure here returns Failed, unlike an unreachable server, which is only Skipped.
        string canonicalPassword;
        try
        {
            canonicalPassword = PlatformSecrets.ResolveRedisPassword(_config, _logger);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[RedisService.ReconcileRequirepassAsync] Failed to resolve canonical password");
            return RedisRequirepassReconcileResult.Failed(
                "Failed to resolve canonical password: " + ex.Message);
        }

        // Always the loopback address, whatever host the default connection was configured with.
        var host = "127.0.0.1";
        // Unlike the constructor, an unparsable port falls back to 6379 instead of throwing.
        if (!int.TryParse(_config["Redis:DefaultPort"] ?? "6379", out var port))
        {
            port = 6379;
        }

        using var tcp = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One 5-second budget, linked to the caller's token, covers the connect and every later
        // write and read on this socket.
        cts.CancelAfter(TimeSpan.FromSeconds(5));

        try
        {
            await tcp.ConnectAsync(host, port, cts.Token);
        }
        catch (Exception ex)
        {
            // Redis not on this host or transient failure: report the
            // reconcile as skipped instead of failing.
            _logger.LogWarning(ex,
                "[RedisService.ReconcileRequirepassAsync] Redis not reachable at {Host}:{Port} — skipped",
                host, port);
            return RedisRequirepassReconcileResult.Skipped(
                $"Redis not reachable at {host}:{port}: {ex.Message}");
        }

        using var stream = tcp.GetStream();

        // PING comes first because its reply alone decides which branch runs.
        var pingResp = await SendRawRespAsync(stream, "PING", cts.Token);

        // "+PONG" means the connection is accepted without authentication.
        if (pingResp.Contains("+PONG", StringComparison.Ordinal))
        {
            // No-auth Redis. Push the canonical password.
            _logger.LogWarning(
                "[RedisService.ReconcileRequirepassAsync] Redis has no requirepass configured — pushing canonical password");

            var setResp = await SendRawRespAsync(
                stream,
                new[] { "CONFIG", "SET", "requirepass", canonicalPassword },
                cts.Token);

            // Either error marker fails the reconcile before CONFIG REWRITE is attempted.
            if (setResp.Contains("-ERR", StringComparison.Ordinal) ||
                setResp.Contains("NOAUTH", StringComparison.Ordinal))
            {
                var err = ExtractError(setResp);
                _logger.LogError(
                    "[RedisService.ReconcileRequirepassAsync] CONFIG SET requirepass failed: {Error}",
                    err);
                return RedisRequirepassReconcileResult.Failed(
                    "CONFIG SET requirepass failed: " + err);
            }

            var rewriteResp = await SendRawRespAsync(
                stream,
                new[] { "CONFIG", "REWRITE" },
                cts.Token);

            // A rewrite error is only logged; the result is still Set because the runtime value
            // already changed.
            if (rewriteResp.Contains("-ERR", StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "[RedisService.ReconcileRequirepassAsync] CONFIG REWRITE failed (password is set at runtime but may not survive a restart): {Error}",
                    ExtractError(rewriteResp));
            }

            _logger.LogInformation(
                "[RedisService.ReconcileRequirepassAsync] Set requirepass from canonical file");
            return RedisRequirepassReconcileResult.Set();
        }

        // NOAUTH means a password is set; AUTH is tried only here, never on the no-auth path.
        if (pingResp.Contains("NOAUTH", StringComparison.Ordinal))
        {
            // Legacy auth. Test whether canonical matches by trying AUTH.
            var authResp = await SendRawRespAsync(
                stream,
                new[] { "AUTH", canonicalPassword },
                cts.Token);

            if (authResp.Contains("+OK", StringComparison.Ordinal))
            {
                _logger.LogInformation(
                    "[RedisService.ReconcileRequirepassAsync] requirepass already set and matches canonical password");
                return RedisRequirepassReconcileResult.AlreadyMatched();
            }

            // Any reply other than "+OK", including an empty one, counts as a mismatch.
            var err = ExtractError(authResp);
            _logger.LogError(
                "[RedisService.ReconcileRequirepassAsync] Redis requirepass does not match canonical file: {Error}",
                err);
            return RedisRequirepassReconcileResult.Failed(
                "Redis requirepass does not match .redis-melnevex-password (" + err + "). " +
                "Fix: either run this as root to reset — sudo sed -i 's/^requirepass .*/requirepass <canonical>/' /etc/redis/redis.conf && sudo systemctl restart redis — " +
                "or update the canonical file to match the current requirepass.");
        }

        // Anything else, including an empty read, ends as Failed with the raw reply trimmed.
        _logger.LogError(
            "[RedisService.ReconcileRequirepassAsync] Unexpected PING response: {Response}",
            pingResp.Trim());
        return RedisRequirepassReconcileResult.Failed(
            "Unexpected PING response: " + pingResp.Trim());
    }

    private static async Task<string> SendRawRespAsync(
        Stream stream,
        string command,
        CancellationToken ct)
    {
        // Wraps one word as a one-element RESP array, e.g. "PING" becomes "*1\r\n$4\r\nPING\r\n".
        var bulk = $"*1\r\n${command.Length}\r\n{command}\r\n";
        var bytes = Encoding.ASCII.GetBytes(bulk);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
        return await ReadRespResponseAsync(stream, ct);
    }

    private static async Task<string> SendRawRespAsync(
        Stream stream,
        string[] args,
        CancellationToken ct)
    {
        var sb = new StringBuilder();
        // Each argument becomes a length-prefixed bulk string, e.g. CONFIG REWRITE becomes
        // "*2\r\n$6\r\nCONFIG\r\n$7\r\nREWRITE\r\n".
        sb.Append($"*{args.Length}\r\n");
        foreach (var a in args)
        {
            sb.Append($"${a.Length}\r\n{a}\r\n");
        }
        var bytes = Encoding.ASCII.GetBytes(sb.ToString());
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
        return await ReadRespResponseAsync(stream, ct);
    }

    private static async Task<string> ReadRespResponseAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[1024];
        // A single read of up to 1024 bytes, returned as whatever arrived; a closed stream gives
        // an empty string.
        var read = await stream.ReadAsync(buffer, ct);
        return Encoding.ASCII.GetString(buffer, 0, read);
    }

    private static string ExtractError(string response)
    {
        // Splitting on '\n' leaves a trailing '\r' that Trim removes, e.g. "-ERR bad\r\n" gives
        // "-ERR bad"; with no line starting '-', the whole reply is returned trimmed.
        var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var errLine = lines.FirstOrDefault(l => l.StartsWith('-'));
        return string.IsNullOrEmpty(errLine) ? response.Trim() : errLine.Trim();
    }

    public void Dispose()
    {
        foreach (var (_, conn) in _connections)
        {
            // Errors are swallowed per multiplexer so one failure does not stop the others from
            // being disposed.
            try { conn.Multiplexer.Dispose(); } catch { }
        }
        _connections.Clear();
    }

    /// <summary>
    /// Returns the default when the key is absent; callers then parse it, so the "0" default parses
    /// cleanly.
    /// </summary>
    internal static string GetInfo(Dictionary<string, string> info, string key, string defaultValue = "0")
    {
        return info.TryGetValue(key, out var val) ? val : defaultValue;
    }

    /// <summary>
    /// Pairs the metadata recorded at registration with the multiplexer that serves it.
    /// </summary>
    private record RedisConnection(RedisInstance Instance, ConnectionMultiplexer Multiplexer);
}
