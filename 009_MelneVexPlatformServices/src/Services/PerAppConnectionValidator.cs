/*
 * Runs short live connectivity probes against an app's PostgreSQL, Redis, MinIO and NATS resources
 * and returns one ConnectionValidationResult per probed resource. ValidateAsync chooses what to
 * probe from a ProvisionResult's outcome map, and turns failed provisioning into an immediate
 * failure with no network access. ValidateStoredAsync chooses from the fields present on a stored
 * AppSecretRecord. Both start every probe at once through RunProbeAsync, which bounds the probe by
 * ProbeTimeout, logs it and passes the outcome to RecordProbeResultAsync without awaiting it. The
 * Default* methods do the network work and rethrow cancellation so that RunProbeAsync can tell a
 * timeout from a caller cancel.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;
using Npgsql;

namespace MelneVex.Platform.Services.Services;

public sealed class PerAppConnectionValidator : IPerAppConnectionValidator
{
    private readonly ILogger<PerAppConnectionValidator> _logger;

    /// <summary>
    /// Stays null when the short constructor is called without a provider, and
    /// RecordProbeResultAsync then records nothing.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// One value drives every bound on a probe: the linked CancelAfter, the backup Task.Delay, the
    /// NATS ConnectTimeout, the "5s" in timeout messages and the 5000 ms latency reported on a
    /// timeout.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    // The probe delegates are injectable rather than concrete method calls so a
    // hung delegate can exercise the timeout sweep in tests. A null delegate
    // falls back to the real Default* probe.
    // The optional `serviceProvider` lets the validator persist its outcome into
    // the app's credential-health record (a fresh scope is created on demand).
    // A null provider keeps the validator stateless.
    public PerAppConnectionValidator(ILogger<PerAppConnectionValidator> logger, IServiceProvider? serviceProvider = null)
        : this(logger, serviceProvider, null, null, null, null)
    {
    }

    public PerAppConnectionValidator(
        ILogger<PerAppConnectionValidator> logger,
        IServiceProvider? serviceProvider,
        Func<string, CancellationToken, Task<(bool ok, string error, int latencyMs)>>? probePostgres,
        Func<string, int, string?, string, int, CancellationToken, Task<(bool ok, string error, int latencyMs)>>? probeRedis,
        Func<string, string, string, string, CancellationToken, Task<(bool ok, string error, int latencyMs)>>? probeMinio,
        Func<string, string, string?, string?, CancellationToken, Task<(bool ok, string error, int latencyMs)>>? probeNats)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _probePostgres = probePostgres;
        _probeRedis = probeRedis;
        _probeMinio = probeMinio;
        _probeNats = probeNats;
    }

    /// <summary>
    /// Each delegate is read inside the probe lambda through `?? Default*`, so any mix of injected
    /// and default probes works.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<(bool ok, string error, int latencyMs)>>? _probePostgres;
    private readonly Func<string, int, string?, string, int, CancellationToken, Task<(bool ok, string error, int latencyMs)>>? _probeRedis;
    private readonly Func<string, string, string, string, CancellationToken, Task<(bool ok, string error, int latencyMs)>>? _probeMinio;
    private readonly Func<string, string, string?, string?, CancellationToken, Task<(bool ok, string error, int latencyMs)>>? _probeNats;

    public async Task<IReadOnlyList<ConnectionValidationResult>> ValidateAsync(ProvisionResult provision, CancellationToken ct = default)
    {
        // Outcomes are keyed by resource name ("PostgreSQL", "PostgreSQL[slot]", "Redis", "MinIO",
        // "NATS"). A missing key or an outcome with Attempted false adds no result at all.
        var info = provision.Info;
        var outcomes = provision.Outcomes;

        // Task.WhenAll keeps this order, so results come back as PostgreSQL (slots in PgSlots
        // order), then Redis, then MinIO, then NATS.
        var tasks = new List<Task<ConnectionValidationResult>>();

        // ── PostgreSQL ──
        if (outcomes.GetValueOrDefault("PostgreSQL") is { Attempted: true, Created: true })
        {
            // Slots are only looked at when the top-level PostgreSQL outcome succeeded. Each slot
            // then needs its own "PostgreSQL[name]" outcome, and a slot without one, or one not
            // attempted, is skipped.
            if (info.PgSlots.Count > 0)
            {
                foreach (var (slotName, slotInfo) in info.PgSlots)
                {
                    var resourceKey = $"PostgreSQL[{slotName}]";
                    var pgOutcome = outcomes.GetValueOrDefault(resourceKey);
                    if (pgOutcome is { Attempted: true, Created: false })
                    {
                        // A failed slot produces an already completed result with latency 0 and
                        // makes no network call. The cached provisioning error is used when there
                        // is one.
                        tasks.Add(Task.FromResult(new ConnectionValidationResult
                        {
                            Resource = resourceKey,
                            Ok = false,
                            LatencyMs = 0,
                            Error = pgOutcome.Error ?? $"PostgreSQL slot '{slotName}' provisioning failed (no cached error)"
                        }));
                    }
                    else if (pgOutcome is { Attempted: true, Created: true })
                    {
                        // The connection string is captured per slot, and its Host is rewritten
                        // right before the probe runs.
                        tasks.Add(RunProbeAsync(resourceKey, innerCt => (_probePostgres ?? DefaultProbePostgres)(ResolvePgConnectionString(slotInfo.ConnectionString, slotInfo.Host), innerCt),
                            info.AppSlug, slotInfo.User, ct));
                    }
                }
            }
            else
            {
                tasks.Add(RunProbeAsync("PostgreSQL", innerCt => (_probePostgres ?? DefaultProbePostgres)(ResolvePgConnectionString(info.PgConnectionString, info.PgHost), innerCt),
                    info.AppSlug, info.PgUser, ct));
            }
        }
        else if (outcomes.GetValueOrDefault("PostgreSQL") is { Attempted: true, Created: false })
        {
            // Same shape as the slot failure: a completed Ok=false result carrying the
            // provisioning error, never a probe.
            tasks.Add(Task.FromResult(new ConnectionValidationResult
            {
                Resource = "PostgreSQL",
                Ok = false,
                LatencyMs = 0,
                Error = outcomes.GetValueOrDefault("PostgreSQL")!.Error ?? "PostgreSQL provisioning failed (no cached error)"
            }));
        }

        // ── Redis ──
        if (outcomes.GetValueOrDefault("Redis") is { Attempted: true, Created: true })
        {
            // An empty user becomes null so that DefaultProbeRedis sends AUTH with the password
            // alone.
            var redisUser = !string.IsNullOrEmpty(info.RedisUser) ? info.RedisUser : null;
            tasks.Add(RunProbeAsync("Redis", innerCt => (_probeRedis ?? DefaultProbeRedis)(
                    ResolveHost(info.RedisHost), info.RedisPort, redisUser, info.RedisPassword, info.RedisDb, innerCt),
                info.AppSlug, info.RedisUser, ct));
        }
        else if (outcomes.GetValueOrDefault("Redis") is { Attempted: true, Created: false })
        {
            tasks.Add(Task.FromResult(new ConnectionValidationResult
            {
                Resource = "Redis",
                Ok = false,
                LatencyMs = 0,
                Error = outcomes.GetValueOrDefault("Redis")!.Error ?? "Redis provisioning failed (no cached error)"
            }));
        }

        // ── MinIO ──
        if (outcomes.GetValueOrDefault("MinIO") is { Attempted: true, Created: true })
        {
            // The bucket name is passed as resourceName, so the credential-health record is keyed
            // by bucket rather than by user.
            tasks.Add(RunProbeAsync("MinIO", innerCt => (_probeMinio ?? DefaultProbeMinio)(ResolveUrlHost(info.MinioEndpoint), info.MinioBucket, info.MinioAccessKey, info.MinioSecretKey, innerCt),
                info.AppSlug, info.MinioBucket, ct));
        }
        else if (outcomes.GetValueOrDefault("MinIO") is { Attempted: true, Created: false })
        {
            tasks.Add(Task.FromResult(new ConnectionValidationResult
            {
                Resource = "MinIO",
                Ok = false,
                LatencyMs = 0,
                Error = outcomes.GetValueOrDefault("MinIO")!.Error ?? "MinIO provisioning failed (no cached error)"
            }));
        }

        // ── NATS ──
        if (outcomes.GetValueOrDefault("NATS") is { Attempted: true, Created: true })
        {
            var natsUser = !string.IsNullOrEmpty(info.NatsUser) ? info.NatsUser : null;
            // Without a per-app user, the token travels in the password slot, and DefaultProbeNats
            // then uses it as a token. For example, NatsUser "" with NatsToken "t" gives user null
            // and password "t".
            var natsPassword = !string.IsNullOrEmpty(info.NatsUser) ? info.NatsPassword : info.NatsToken;
            // The probe publishes to the app's own subject prefix plus "probe", so a prefix of
            // "orders." publishes to "orders.probe".
            tasks.Add(RunProbeAsync("NATS", innerCt => (_probeNats ?? DefaultProbeNats)(ResolveUrlHost(info.NatsUrl),
                    info.NatsSubjectPrefix + "probe", natsUser, natsPassword, innerCt),
                info.AppSlug, info.NatsUser, ct));
        }
        else if (outcomes.GetValueOrDefault("NATS") is { Attempted: true, Created: false })
        {
            tasks.Add(Task.FromResult(new ConnectionValidationResult
            {
                Resource = "NATS",
                Ok = false,
                LatencyMs = 0,
                Error = outcomes.GetValueOrDefault("NATS")!.Error ?? "NATS provisioning failed (no cached error)"
            }));
        }

        // Nothing was attempted for any resource, so an empty list is returned without logging any
        // probe.
        if (tasks.Count == 0)
        {
            _logger.LogDebug("PerAppConnectionValidator: no per-app infra to validate");
            return [];
        }

        // Each probe already bounds itself with ProbeTimeout inside RunProbeAsync
        // and converts a timeout into a structured OK=false result.
        var results = await Task.WhenAll(tasks);
        return results;
    }

    /// <summary>
    /// A null record yields an empty list, so callers can pass a lookup result straight in. AppId
    /// stands in for the app slug when results are recorded.
    /// </summary>
    public async Task<IReadOnlyList<ConnectionValidationResult>> ValidateStoredAsync(AppSecretRecord? record, CancellationToken ct = default)
    {
        if (record is null) return [];
        var tasks = new List<Task<ConnectionValidationResult>>();

        // Each resource is probed only when its identifying fields are present. PostgreSQL needs
        // host and user, Redis needs host and password, MinIO needs endpoint and access key, and
        // NATS needs only the URL.
        if (!string.IsNullOrEmpty(record.PgHost) && !string.IsNullOrEmpty(record.PgUser))
        {
            // The builder quotes the stored values correctly. A port of 0 or less falls back to
            // 5432, and Timeout is in seconds, so at 3 s a connect failure reaches Npgsql's own
            // error before the 5 s probe bound.
            var cs = new NpgsqlConnectionStringBuilder
            {
                Host = ResolveHost(record.PgHost),
                Port = record.PgPort > 0 ? record.PgPort : 5432,
                Database = record.PgDatabase,
                Username = record.PgUser,
                Password = record.PgPassword,
                Timeout = 3
            }.ConnectionString;
            tasks.Add(RunProbeAsync("PostgreSQL", innerCt => (_probePostgres ?? DefaultProbePostgres)(cs, innerCt),
                record.AppId, record.PgUser, ct));
        }
        if (!string.IsNullOrEmpty(record.RedisHost) && !string.IsNullOrEmpty(record.RedisPassword))
        {
            var redisUser = string.IsNullOrEmpty(record.RedisUser) ? null : record.RedisUser;
            tasks.Add(RunProbeAsync("Redis", innerCt => (_probeRedis ?? DefaultProbeRedis)(
                    ResolveHost(record.RedisHost), record.RedisPort, redisUser, record.RedisPassword,
                    record.RedisDb, innerCt),
                record.AppId, record.RedisUser, ct));
        }
        if (!string.IsNullOrEmpty(record.MinioEndpoint) && !string.IsNullOrEmpty(record.MinioAccessKey))
        {
            tasks.Add(RunProbeAsync("MinIO", innerCt => (_probeMinio ?? DefaultProbeMinio)(
                    ResolveUrlHost(record.MinioEndpoint), record.MinioBucket, record.MinioAccessKey,
                    record.MinioSecretKey, innerCt),
                record.AppId, record.MinioBucket, ct));
        }
        if (!string.IsNullOrEmpty(record.NatsUrl))
        {
            var natsUser = string.IsNullOrEmpty(record.NatsUser) ? null : record.NatsUser;
            var natsPassword = string.IsNullOrEmpty(record.NatsUser) ? record.NatsToken : record.NatsPassword;
            // Stored validation publishes to the fixed subject "credential-probe" rather than to
            // an app prefix.
            tasks.Add(RunProbeAsync("NATS", innerCt => (_probeNats ?? DefaultProbeNats)(
                    ResolveUrlHost(record.NatsUrl), "credential-probe", natsUser, natsPassword, innerCt),
                record.AppId, record.NatsUser, ct));
        }

        if (tasks.Count == 0) return [];
        return await Task.WhenAll(tasks);
    }

    private static string ResolveHost(string? host)
        => InfraEndpointRewriter.RewriteHost(host);

    /// <summary>
    /// Does a case-insensitive text swap of "Host=&lt;pgHost&gt;" for the rewritten host. For
    /// example, "Host=pg;Port=5432" with pgHost "pg" keeps its other keys. If that exact text is
    /// absent, the string is returned unchanged.
    /// </summary>
    private static string ResolvePgConnectionString(string connectionString, string pgHost)
    {
        return connectionString.Replace($"Host={pgHost}", $"Host={ResolveHost(pgHost)}", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveUrlHost(string? url)
        => InfraEndpointRewriter.Rewrite(url);

    /// <summary>
    /// Never returns a failure as an exception: a probe error or a probe timeout becomes an
    /// Ok=false result. Only cancellation of the caller's ct propagates.
    /// </summary>
    private async Task<ConnectionValidationResult> RunProbeAsync(
        string resource,
        Func<CancellationToken, Task<(bool ok, string error, int latencyMs)>> probe,
        string? appSlug,
        string? resourceName,
        CancellationToken ct)
    {
        // The linked source cancels either when the caller cancels or when ProbeTimeout elapses,
        // and the probe receives its token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProbeTimeout);
        var probeTask = probe(cts.Token);
        // Sweep past a hung probe: Task.WhenAny returns as soon as the probe
        // finishes OR the timeout fires. `delayTask` is a backup timer rather
        // than relying on cts.CancelAfter alone because some network libraries
        // don't honor a cancellation token all the way through their
        // connect/await chain.
        var delayTask = Task.Delay(ProbeTimeout, cts.Token);
        try
        {
            // WhenAny does not throw when delayTask ends canceled after CancelAfter fires, so a
            // timed-out probe falls through to the timeout result below.
            var done = await Task.WhenAny(probeTask, delayTask);
            if (done == probeTask)
            {
                // Awaiting here rethrows any OperationCanceledException the probe raised after
                // honouring the token. The catch clauses below handle it.
                var (ok, error, latencyMs) = await probeTask;
                if (ok)
                    _logger.LogInformation("PerAppConnectionValidator: {Resource} OK ({Latency}ms)", resource, latencyMs);
                else
                    _logger.LogWarning("PerAppConnectionValidator: {Resource} FAILED: {Error} ({Latency}ms)", resource, error, latencyMs);

                // Persist the outcome into the app's credential-health
                // record so the admin UI can render per-resource status.
                _ = RecordProbeResultAsync(appSlug, resource, resourceName, ok, error, ct);

                return new ConnectionValidationResult { Resource = resource, Ok = ok, LatencyMs = latencyMs, Error = ok ? null : error };
            }

            // Reached when the backup delay won. The probe task is left running, and its later
            // result is ignored.
            var timeoutError = $"probe timed out after {(int)ProbeTimeout.TotalSeconds}s — the service is reachable on the host but not responding";
            _ = RecordProbeResultAsync(appSlug, resource, resourceName, false, timeoutError, ct);
            return new ConnectionValidationResult { Resource = resource, Ok = false, LatencyMs = (int)ProbeTimeout.TotalMilliseconds, Error = timeoutError };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller asked to stop, so cancellation propagates instead of being reported as a
            // timeout.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Inner cts.CancelAfter(ProbeTimeout) fired — treat as a probe
            // timeout, persist + return a structured OK=false instead of
            // letting the cancellation bubble up.
            var timeoutError = $"probe timed out after {(int)ProbeTimeout.TotalSeconds}s — the service is reachable on the host but not responding";
            _ = RecordProbeResultAsync(appSlug, resource, resourceName, false, timeoutError, ct);
            return new ConnectionValidationResult { Resource = resource, Ok = false, LatencyMs = (int)ProbeTimeout.TotalMilliseconds, Error = timeoutError };
        }
    }

    /// <summary>
    /// Persist a probe outcome to the app's credential-health record.
    /// Always creates a fresh DI scope so the validator can stay otherwise
    /// stateless and scope-local services aren't shared between calls.
    ///
    /// NEVER throws: a failed write to the credential-health record is
    /// logged and the caller continues.
    /// </summary>
    private async Task RecordProbeResultAsync(string? appSlug, string resourceDisplay, string? resourceName, bool ok, string? error, CancellationToken ct)
    {
        if (_serviceProvider is null) return;
        // A blank slug means there is no record to attach the outcome to, so it is dropped
        // silently.
        if (string.IsNullOrWhiteSpace(appSlug)) return;
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var svc = scope.ServiceProvider.GetService<ICredentialHealthService>();
            // GetService returns null when the health service is not registered, and recording is
            // then skipped rather than failing.
            if (svc is null) return;
            var resourceTail = resourceDisplay.ToLowerInvariant();
            var canonicalFile = CredentialHealthService.ResolveCanonicalFileName(resourceTail, appSlug);
            if (ok)
            {
                await svc.RecordSuccessfulProbeAsync(appSlug, resourceTail, resourceName, canonicalFile, null, true, ct);
            }
            else
            {
                var classified = ClassifyProbeError(error);
                await svc.RecordFailedProbeAsync(appSlug, resourceTail, resourceName, canonicalFile,
                    classified, error ?? "(no error message)", false, ct);
            }
        }
        catch (Exception ex)
        {
            // Because the caller discards the task, this catch is the only place where a failed
            // write becomes visible.
            _logger.LogWarning(ex,
                "PerAppConnectionValidator: failed to record probe result for {AppSlug}/{Resource} — install will continue, but the credential-health table may be stale",
                appSlug, resourceDisplay);
        }
    }

    /// <summary>
    /// Best-effort classification of the probe error string into
    /// timeout / auth_failed / connection_refused / not_found / unknown,
    /// checked in that order.
    /// </summary>
    private static string ClassifyProbeError(string? error)
    {
        if (string.IsNullOrEmpty(error)) return "unknown";
        var lower = error.ToLowerInvariant();
        if (lower.Contains("timed out") || lower.Contains("timeout")) return "timeout";
        // 28P01 is the standard PostgreSQL SQLSTATE for a rejected password. It matches because
        // DefaultProbePostgres prefixes messages with the SqlState.
        if (lower.Contains("auth") || lower.Contains("password") || lower.Contains("noauth")
            || lower.Contains("wrongpass") || lower.Contains("28p01") || lower.Contains("permission denied"))
            return "auth_failed";
        // A message such as "PostgreSQL connection failed: …" lands here unless its text also
        // mentions auth or password.
        if (lower.Contains("refused") || lower.Contains("could not reach") || lower.Contains("unreachable")
            || lower.Contains("connection failed") || lower.Contains("connection refused"))
            return "connection_refused";
        // 3D000 is the standard PostgreSQL SQLSTATE for a missing database.
        if (lower.Contains("does not exist") || lower.Contains("not found") || lower.Contains("3d000")
            || lower.Contains("unknown database"))
            return "not_found";
        return "unknown";
    }

    /// <summary>
    /// Succeeds only if the connection opens and SELECT 1 comes back as the int 1. Every failure
    /// except cancellation becomes a message prefixed with "PostgreSQL", and latency covers both
    /// open and query.
    /// </summary>
    private static async Task<(bool ok, string error, int latencyMs)> DefaultProbePostgres(string connectionString, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            await using var conn = new NpgsqlConnection(connectionString);
            await conn.OpenAsync(ct);
            await using var cmd = new NpgsqlCommand("SELECT 1", conn);
            var result = await cmd.ExecuteScalarAsync(ct);
            sw.Stop();
            if (result is int n && n == 1)
                return (true, "", (int)sw.ElapsedMilliseconds);
            return (false, "SELECT 1 returned an unexpected value", (int)sw.ElapsedMilliseconds);
        }
        catch (PostgresException pex)
        {
            sw.Stop();
            var msg = $"PostgreSQL {pex.SqlState}: {pex.MessageText}";
            return (false, msg, (int)sw.ElapsedMilliseconds);
        }
        catch (NpgsqlException nex)
        {
            sw.Stop();
            return (false, $"PostgreSQL connection failed: {nex.Message}", (int)sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            throw;
        }
        catch (Exception ex)
        {
            // Catch-all so an unexpected driver/network error returns a clean
            // OK=false result with a useful diagnostic.
            sw.Stop();
            return (false, $"PostgreSQL probe threw: {ex.GetType().Name}: {ex.Message}", (int)sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Speaks raw RESP over TCP rather than using a client library. It pipelines AUTH (optional),
    /// SELECT, PING and QUIT in one write, then scans the replies for an error line or +PONG.
    /// </summary>
    private static async Task<(bool ok, string error, int latencyMs)> DefaultProbeRedis(
        string host, int port, string? username, string password, int db, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        TcpClient? tcp = null;
        try
        {
            tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, ct);

            await using var stream = tcp.GetStream();
            var sb = new StringBuilder();
            // AUTH with user + password when a per-app user is present,
            // otherwise with the password alone.
            if (!string.IsNullOrEmpty(username))
                sb.Append($"*3\r\n$4\r\nAUTH\r\n${username.Length}\r\n{username}\r\n${password.Length}\r\n{password}\r\n");
            else if (!string.IsNullOrEmpty(password))
                sb.Append($"*2\r\n$4\r\nAUTH\r\n${password.Length}\r\n{password}\r\n");
            // The header carries the decimal length of the db number. For db 12 the segment is
            // "$2\r\n12\r\n".
            sb.Append($"*2\r\n$6\r\nSELECT\r\n${db.ToString().Length}\r\n{db}\r\n");
            sb.Append("*1\r\n$4\r\nPING\r\n");
            sb.Append("*1\r\n$4\r\nQUIT\r\n");
            var payload = Encoding.ASCII.GetBytes(sb.ToString());

            await stream.WriteAsync(payload, ct);
            await stream.FlushAsync(ct);

            // At most 256 bytes are read, which is enough for the short status replies to these
            // four commands.
            var buf = new byte[256];
            var total = 0;
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 100 ms bound covers the whole read loop, not each read. When it fires, the loop
            // simply stops with whatever bytes have arrived.
            readCts.CancelAfter(TimeSpan.FromMilliseconds(100));
            while (total < buf.Length)
            {
                int n;
                try { n = await stream.ReadAsync(buf.AsMemory(total, buf.Length - total), readCts.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
                if (n == 0) break;
                total += n;
                var crlfCount = 0;
                for (var i = 0; i < total - 1; i++)
                    if (buf[i] == 13 && buf[i + 1] == 10) crlfCount++;
                // With AUTH there are four single-line replies, so four CRLFs means all are in.
                // Without AUTH only three arrive, and the loop ends on server close or on the 100
                // ms bound.
                if (crlfCount >= 4) break;
            }
            sw.Stop();
            if (total == 0)
                return (false, "Redis probe: no response from server (connection closed before reply)", (int)sw.ElapsedMilliseconds);
            var response = Encoding.ASCII.GetString(buf, 0, total);
            // The first line starting with "-" is a RESP error, for example "-WRONGPASS invalid
            // username-password pair". It is reported with the dash dropped.
            var firstErrorLine = response.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.TrimEnd('\r'))
                .FirstOrDefault(l => l.StartsWith('-'));
            if (firstErrorLine is not null)
            {
                // Strip the leading RESP type marker (`-`) for a cleaner message.
                var cleaned = firstErrorLine.Length > 0 && firstErrorLine[0] == '-'
                    ? firstErrorLine[1..]
                    : firstErrorLine;
                return (false, $"Redis: {cleaned}", (int)sw.ElapsedMilliseconds);
            }
            // A reply with no error line still fails unless PING was answered with +PONG.
            if (!response.Contains("+PONG", StringComparison.Ordinal))
                return (false, $"Redis probe: expected +PONG reply, got: {response.Trim()}", (int)sw.ElapsedMilliseconds);
            return (true, "", (int)sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            sw.Stop();
            throw;
        }
        catch (OperationCanceledException ex)
        {
            sw.Stop();
            return (false, $"Redis: {ex.GetType().Name}: {ex.Message}", (int)sw.ElapsedMilliseconds);
        }
        catch (SocketException ex)
        {
            sw.Stop();
            return (false, $"Redis: {ex.SocketErrorCode}: {ex.Message}", (int)sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // Same rationale as DefaultProbePostgres: return the actual
            // exception type as a clean OK=false result.
            sw.Stop();
            return (false, $"Redis probe threw: {ex.GetType().Name}: {ex.Message}", (int)sw.ElapsedMilliseconds);
        }
        finally
        {
            // The finally block disposes the client on every path, including rethrown
            // cancellation.
            tcp?.Dispose();
        }
    }

    /// <summary>
    /// The bucket existence check proves the endpoint, credentials and bucket together. Credentials
    /// that are accepted for a missing bucket yield a "does not exist" failure, which is classified
    /// not_found.
    /// </summary>
    private static async Task<(bool ok, string error, int latencyMs)> DefaultProbeMinio(
        string endpoint, string bucket, string accessKey, string secretKey, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Parse host + port + SSL mode out of the endpoint URL. EndpointBuilder
            // accepts a bare hostname only (no scheme, no path).
            var uri = new Uri(endpoint);

            var host = uri.Host;
            // When the URL has no explicit port, Uri fills in the scheme default, 80 for http or
            // 443 for https.
            var port = uri.Port;
            var useTls = string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);

            var client = new MinioClient()
                .WithEndpoint(host, port)
                .WithCredentials(accessKey, secretKey)
                .WithSSL(useTls)
                .Build();
            var exists = await client.BucketExistsAsync(new BucketExistsArgs().WithBucket(bucket), ct);
            sw.Stop();
            if (exists)
                return (true, "", (int)sw.ElapsedMilliseconds);
            return (false, $"MinIO: bucket '{bucket}' does not exist (credentials accepted)", (int)sw.ElapsedMilliseconds);
        }
        catch (MinioException ex)
        {
            sw.Stop();
            var code = ex.Response?.Code;
            // The message prefers the server's error code and message, falling back to the
            // exception type and message.
            return (false, $"MinIO {code ?? ex.GetType().Name}: {ex.ServerMessage ?? ex.Message}", (int)sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            return (false, $"MinIO probe threw: {ex.GetType().Name}: {ex.Message}", (int)sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Connects with the chosen auth, publishes one empty message to the subject, and disposes the
    /// connection. Success means the server accepted both connect and publish.
    /// </summary>
    private static async Task<(bool ok, string error, int latencyMs)> DefaultProbeNats(string natsUrl, string subject, string? natsUser, string? natsPassword, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // With a per-app user, auth with username+password; otherwise
            // fall back to token mode.
            NATS.Client.Core.NatsAuthOpts auth;
            // A username selects user/password auth (with a null password sent as empty).
            // Otherwise a non-empty password is used as a token, and with neither the connection
            // is anonymous.
            if (!string.IsNullOrEmpty(natsUser))
                auth = new NATS.Client.Core.NatsAuthOpts { Username = natsUser, Password = natsPassword ?? "" };
            else if (!string.IsNullOrEmpty(natsPassword))
                auth = new NATS.Client.Core.NatsAuthOpts { Token = natsPassword };
            else
                auth = new NATS.Client.Core.NatsAuthOpts();
            // ConnectTimeout is bounded by ProbeTimeout so an unreachable
            // server or bad credentials can't hang the probe; this gives a
            // cancel path inside the NATS client in addition to the outer
            // Task.WhenAny in RunProbeAsync.
            var opts = new NATS.Client.Core.NatsOpts { Url = natsUrl, ConnectTimeout = ProbeTimeout, AuthOpts = auth };
            await using var nats = new NATS.Client.Core.NatsConnection(opts);
            await nats.ConnectAsync();
            await nats.PublishAsync(subject, null, string.Empty, null, ct);
            // Disposing before the stopwatch stops includes connection teardown in the reported
            // latency.
            await nats.DisposeAsync();
            sw.Stop();
            return (true, "", (int)sw.ElapsedMilliseconds);
        }
        catch (NATS.Client.Core.NatsConnectionFailedException ex)
        {
            sw.Stop();
            // Connect failures get the "connection failed" wording, which ClassifyProbeError maps
            // to connection_refused unless the text mentions auth.
            return (false, $"NATS: connection failed: {ex.Message}", (int)sw.ElapsedMilliseconds);
        }
        catch (NATS.Client.Core.NatsException ex)
        {
            sw.Stop();
            return (false, $"NATS: {ex.GetType().Name}: {ex.Message}", (int)sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            return (false, $"NATS probe threw: {ex.GetType().Name}: {ex.Message}", (int)sw.ElapsedMilliseconds);
        }
    }
}
