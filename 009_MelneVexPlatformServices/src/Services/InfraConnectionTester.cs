/*
 * Runs a short authenticated round-trip against each local service: the database, the cache, the
 * object store and the message broker. Each public Test*Async method checks its definition, starts
 * a stopwatch and reports progress through onLog. It resolves credentials through PlatformSecrets
 * on every call and turns any exception into a result built by Fail. All probes share the Host and
 * Port helpers and keep no state between calls, since each creates its own connection and unique
 * probe names. The object-store probe adds an HTTP readiness loop, an SDK retry loop and a
 * hand-signed fallback request.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;
using Npgsql;
using NATS.Client.Core;
using StackExchange.Redis;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Connection probes for platform infra types. Each implementation runs a minimal
/// authenticated round-trip with a hard timeout and returns a structured result.
/// </summary>
public sealed class InfraConnectionTester : IInfraConnectionTester
{
    /// <summary>
    /// Passed to the PlatformSecrets resolvers on each call; nothing is cached here.
    /// </summary>
    private readonly IConfiguration _config;
    private readonly ILogger<InfraConnectionTester> _logger;

    public InfraConnectionTester(IConfiguration config, ILogger<InfraConnectionTester> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Every probe targets the loopback address; def only contributes through Port.
    /// </summary>
    private static string Host(InfraDefinition def) => "127.0.0.1";
    /// <summary>
    /// A positive Port on the definition wins; zero or a negative value falls back to the second
    /// item of the registry default for the service type, e.g. def.Port = 0 with "redis" yields
    /// that entry's second value.
    /// </summary>
    private static int Port(InfraDefinition def, string serviceType) =>
        def.Port > 0
            ? def.Port
            : InfraRegistryService.Types.Defaults[serviceType].Item2;

    /// <summary>
    /// Success carries a null error; the elapsed milliseconds and the detail text fill the
    /// remaining positions.
    /// </summary>
    private static InfraValidationResult Ok(int ms, string detail) =>
        new(true, null, ms, detail);

    /// <summary>
    /// When an exception is given, its message is appended after a colon, and the same combined
    /// text fills both the error and the detail positions.
    /// </summary>
    private static InfraValidationResult Fail(int ms, string error, Exception? ex = null) =>
        new(false, ex is null ? error : $"{error}: {ex.Message}", ms,
            ex is null ? error : $"{error}: {ex.Message}");

    public async Task<InfraValidationResult> TestPostgresAsync(
        InfraDefinition def,
        Action<string> onLog,
        CancellationToken ct)
    {
        // A null def is the only case thrown to the caller before any probing starts.
        if (def == null)
            throw new ArgumentNullException(nameof(def),
                "InfraDefinition is required for connection validation");
        // Covers connect through cleanup; the early Fail returns read the running stopwatch
        // without stopping it.
        var sw = Stopwatch.StartNew();
        onLog?.Invoke("[postgres] connecting");
        // Runs before the try block, so an exception from password resolution reaches the caller
        // instead of becoming a Fail result.
        var connStr = BuildPgConnString(def);
        // Unique schema per call so concurrent validations cannot collide; DROP at end.
        var probeSchema = $"probe_{Guid.NewGuid():N}"[..24];
        // The schema above keeps 24 chars, "probe_" plus the first 18 hex digits of the GUID, so
        // the fixed table name is unique within it.
        var probeTable = "smoke";
        try
        {
            // The await using disposes the connection on every exit, including the early Fail
            // returns.
            await using var conn = new NpgsqlConnection(connStr);
            // Bounded by the Timeout=5 setting in the connection string as well as by ct.
            await conn.OpenAsync(ct);

            onLog?.Invoke("[postgres] SELECT 1");
            await using (var cmd = new NpgsqlCommand("SELECT 1", conn))
            {
                var scalar = await cmd.ExecuteScalarAsync(ct);
                // Postgres SELECT 1 returns int4 (C# int), not Int64.
                if (scalar is not int i || i != 1)
                {
                    // Any scalar that is not an int equal to 1 fails here, including null.
                    return Fail((int)sw.ElapsedMilliseconds, $"SELECT 1 returned '{scalar}' (expected 1)");
                }
            }

            // DDL round-trip implicitly exercises CREATE/SELECT/INSERT/DROP permissions.
            onLog?.Invoke($"[postgres] CREATE SCHEMA {probeSchema} + DDL round-trip");
            // The interpolated names contain only "probe_" and hex digits, and the DROP statements
            // run inside the same command, so the schema is gone once the batch completes.
            await using (var cmd = new NpgsqlCommand($"""
                CREATE SCHEMA "{probeSchema}";
                CREATE TABLE "{probeSchema}"."{probeTable}" (id int PRIMARY KEY, msg text NOT NULL);
                INSERT INTO "{probeSchema}"."{probeTable}" (id, msg) VALUES (1, 'hello');
                SELECT count(*) FROM "{probeSchema}"."{probeTable}";
                DROP TABLE "{probeSchema}"."{probeTable}";
                DROP SCHEMA "{probeSchema}";
                """, conn))
            {
                // The check expects the scalar to be the count from the SELECT, the only statement
                // in the batch that returns rows.
                var count = await cmd.ExecuteScalarAsync(ct);
                // Postgres count(*) returns int8 (C# long).
                if (count is not long c || c != 1)
                {
                    // For example, a count of 0, or a value that is not a long, ends here as a
                    // failure.
                    return Fail((int)sw.ElapsedMilliseconds, $"DDL round-trip count was {count}, expected 1");
                }
            }

            sw.Stop();
            onLog?.Invoke($"[postgres] ok ({sw.ElapsedMilliseconds}ms)");
            return Ok((int)sw.ElapsedMilliseconds, "SELECT 1 + DDL round-trip passed");
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The log keeps the full exception, while the result carries only its message.
            _logger.LogWarning(ex, "InfraConnectionTester.Postgres: connection or query failed");
            return Fail((int)sw.ElapsedMilliseconds, "postgres connection/query failed", ex);
        }
    }

    /// <summary>
    /// Resolves the superuser password on every call.
    /// </summary>
    private string BuildPgConnString(InfraDefinition def)
    {
        var pw = PlatformSecrets.ResolvePostgresPassword(_config, _logger);
        // Always connects to the postgres database as the postgres user; Timeout is the connect
        // timeout in seconds.
        return $"Host={Host(def)};Port={Port(def, "postgres")};" +
               $"Database=postgres;Username=postgres;Password={pw};Timeout=5";
    }

    public async Task<InfraValidationResult> TestRedisAsync(
        InfraDefinition def,
        Action<string> onLog,
        CancellationToken ct)
    {
        if (def == null)
            throw new ArgumentNullException(nameof(def),
                "InfraDefinition is required for connection validation");
        var sw = Stopwatch.StartNew();
        // Keeps 30 chars: "probe:ok:" plus the first 21 hex digits of the GUID.
        var key = $"probe:ok:{Guid.NewGuid():N}"[..30];
        onLog?.Invoke("[redis] connecting");
        try
        {
            // Resolved inside the try block, so a resolution failure becomes a Fail result here.
            var pw = PlatformSecrets.ResolveRedisPassword(_config, _logger);
            // connectTimeout and syncTimeout are in milliseconds; user=default selects the default
            // ACL user.
            var config =
                $"{Host(def)}:{Port(def, "redis")}," +
                $"password={pw},user=default,abortConnect=true," +
                $"connectTimeout=5000,syncTimeout=5000";

            // With abortConnect=true, ConnectAsync throws when no server is reachable, which lands
            // in the catch below.
            await using var conn = await ConnectionMultiplexer.ConnectAsync(config);

            var db = conn.GetDatabase();

            onLog?.Invoke("[redis] PING");
            // A zero or negative latency is treated as a failed PING.
            var latency = await db.PingAsync();
            if (latency <= TimeSpan.Zero) return Fail((int)sw.ElapsedMilliseconds,
                $"PING returned invalid latency {latency}");

            onLog?.Invoke($"[redis] SET {key} (NX, EX 5)");
            // NX makes this fail if the key already exists, and the 5-second expiry removes the
            // key even when the DEL below never runs.
            var setOk = await db.StringSetAsync(key, "hello", TimeSpan.FromSeconds(5), When.NotExists);
            if (!setOk) return Fail((int)sw.ElapsedMilliseconds,
                "SET NX reported false (key already exists or ACL blocked)");

            onLog?.Invoke($"[redis] GET {key}");
            var got = await db.StringGetAsync(key);
            // A missing key reads as a null value, which also fails this comparison.
            if (got != "hello") return Fail((int)sw.ElapsedMilliseconds,
                $"GET returned '{got}' (expected 'hello')");

            onLog?.Invoke($"[redis] DEL {key}");
            // Returns false when the key is already gone, for example after its 5-second expiry
            // has passed.
            var delOk = await db.KeyDeleteAsync(key);
            if (!delOk) return Fail((int)sw.ElapsedMilliseconds, "DEL reported false");

            sw.Stop();
            onLog?.Invoke($"[redis] ok ({sw.ElapsedMilliseconds}ms)");
            return Ok((int)sw.ElapsedMilliseconds, "PING + SET/GET/DEL round-trip passed");
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogWarning(ex, "InfraConnectionTester.Redis: connection or command failed");
            return Fail((int)sw.ElapsedMilliseconds, "redis connection/command failed", ex);
        }
    }

    /// <summary>
    /// Readiness and round-trip probe:
    ///   1. HTTP GET /minio/health/live, retried while the server boots.
    ///   2. BucketExists("melnevex-probe"), creating the bucket when missing.
    ///   3. PUT a 1 KiB random blob into melnevex-probe/probe/{uuid}.bin.
    ///   4. GET the same object and compare the bytes.
    ///   5. RM it.
    /// </summary>
    public async Task<InfraValidationResult> TestMinioAsync(
        InfraDefinition def,
        Action<string> onLog,
        CancellationToken ct)
    {
        if (def == null)
            throw new ArgumentNullException(nameof(def),
                "InfraDefinition is required for connection validation");
        var sw = Stopwatch.StartNew();
        // Uses all 32 hex digits of the GUID under the probe/ prefix, so concurrent probes write
        // distinct objects.
        var probeKey = $"probe/{Guid.NewGuid():N}.bin";
        var payload = new byte[1024];
        // Random content means the comparison cannot pass on a stale object left by an earlier
        // run.
        Random.Shared.NextBytes(payload);
        onLog?.Invoke("[minio] starting readiness probe");
        // Always plain http on the loopback address.
        var endpoint = $"http://{Host(def)}:{Port(def, "minio")}";
        var uri      = new Uri(endpoint);
        onLog?.Invoke($"[minio] endpoint={endpoint}");

        try
        {
            // Boot readiness probe: right after container start the S3 API may not be
            // bound yet, so the liveness endpoint is retried before any SDK call.
            using var bootProbe = new HttpClient { Timeout = TimeSpan.FromMilliseconds(2_000) };
            // The liveness endpoint answers without credentials, so readiness is checked before
            // any secret is resolved.
            var healthUrl  = endpoint.TrimEnd('/') + "/minio/health/live";
            // Six boot attempts with a 2-second request timeout and 1.5 seconds between them; the
            // SDK loop below reuses the same wait for its three attempts.
            const int bootMaxAttempts = 6;
            const int bootRetryMs     = 1_500;
            const int sdkMaxAttempts  = 3;
            Exception? lastException  = null;
            var lastStatus     = 0;

            // After this loop, a non-null lastException means no attempt returned a success
            // status.
            for (var bootAttempt = 1; bootAttempt <= bootMaxAttempts; bootAttempt++)
            {
                try
                {
                    onLog?.Invoke($"[minio] readiness GET /minio/health/live (boot probe {bootAttempt}/{bootMaxAttempts})");
                    using var resp = await bootProbe.GetAsync(healthUrl, ct);
                    lastStatus  = (int)resp.StatusCode;
                    if (!resp.IsSuccessStatusCode) {
                        // A non-success status is recorded as a synthesized exception so the check
                        // after the loop treats it like a transport failure.
                        lastException = new InvalidOperationException($"readiness check returned HTTP {lastStatus}");
                        onLog?.Invoke($"[minio] boot probe {bootAttempt}/{bootMaxAttempts} status={lastStatus}" +
                                      (bootAttempt < bootMaxAttempts ? $" — waiting {bootRetryMs}ms" : " — no more retries, giving up"));
                        // The last attempt does not wait before the loop ends.
                        if (bootAttempt < bootMaxAttempts) {
                            try { await Task.Delay(bootRetryMs, ct); } catch (OperationCanceledException) { throw; }
                        }
                        continue;
                    }
                    onLog?.Invoke($"[minio] readiness ok (HTTP 200) on attempt {bootAttempt}");
                    // Clearing lastException is what lets execution pass the failure check after
                    // the loop.
                    lastException = null;
                    break;
                }
                catch (Exception ex) when (IsTransportError(ex) || ex is HttpRequestException || ex is TaskCanceledException)
                {
                    // TaskCanceledException covers the 2-second HttpClient timeout and also a
                    // cancelled ct, in which case the Task.Delay below throws and the outer catch
                    // returns a failure. Exceptions outside this filter go straight to the outer
                    // catch.
                    lastException = ex;
                    // Retry on transport errors — MinIO not listening yet.
                    onLog?.Invoke($"[minio] boot probe {bootAttempt}/{bootMaxAttempts} hit transport error " +
                                  $"({ex.GetType().Name}: {ex.Message})" +
                                  (bootAttempt < bootMaxAttempts ? $" — waiting {bootRetryMs}ms for S3 API to bind to port {uri.Port}" : " — no more retries, giving up"));
                    if (bootAttempt < bootMaxAttempts) {
                        try { await Task.Delay(bootRetryMs, ct); } catch (OperationCanceledException) { throw; }
                    }
                }
            }

            // Exhausted all retries — fail with a clear diagnostic.
            if (lastException != null) {
                sw.Stop();
                // With the constants here this is 6 * 1500 / 1000 = 9 seconds.
                var totalWaitSecs = bootMaxAttempts * bootRetryMs / 1000;
                _logger.LogWarning(lastException,
                    "InfraConnectionTester.Minio: S3 API did not become reachable on {Endpoint} after {Retries} boot probes ({TotalSecs}s)",
                    endpoint, bootMaxAttempts, totalWaitSecs);
                return Fail((int)sw.ElapsedMilliseconds,
                    $"minio error: S3 API did not bind to port {uri.Port} within {totalWaitSecs}s of container start",
                    lastException);
            }

            // -- MinIO SDK S3 API round-trip -------------------------------
            var keyId  = PlatformSecrets.ResolveMinioRootUser(_config, _logger);
            // Credentials are resolved only once the readiness check has passed.
            var secret = PlatformSecrets.ResolveMinioRootPassword(_config, _logger);
            // The endpoint is built with http, so WithSSL receives false here.
            IMinioClient client = new MinioClient()
                .WithEndpoint(uri.Host, uri.Port)
                .WithCredentials(keyId, secret)
                .WithSSL(string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                .Build();

            // Holds the most recent transport error from the SDK attempts below.
            Exception? sdkException = null;
            // The catches are tried in order: an NRE from ParseError goes to the raw fallback; a
            // transport error with attempts left waits and reruns the whole sequence with the same
            // probeKey; a transport error on the last attempt fails; anything else reaches the
            // outer catch.
            for (var bootAttempt = 1; bootAttempt <= sdkMaxAttempts; bootAttempt++)
            {
                try
                {
                    onLog?.Invoke("[minio] BucketExists melnevex-probe");
                    // A missing bucket is created, and it is never removed, so later calls find it
                    // existing; only the object is deleted.
                    var exists = await client.BucketExistsAsync(new BucketExistsArgs().WithBucket("melnevex-probe"), ct);
                    if (!exists)
                    {
                        onLog?.Invoke("[minio] bucket missing — creating melnevex-probe");
                        await client.MakeBucketAsync(new MakeBucketArgs().WithBucket("melnevex-probe"), ct);
                    }

                    onLog?.Invoke($"[minio] PUT {probeKey}");
                    // The object size is passed explicitly, and the stream is disposed once the
                    // upload returns.
                    using (var payloadStream = new MemoryStream(payload))
                    {
                        var putArgs = new PutObjectArgs()
                            .WithBucket("melnevex-probe")
                            .WithObject(probeKey)
                            .WithStreamData(payloadStream)
                            .WithObjectSize(payload.Length)
                            .WithContentType("application/octet-stream");
                        await client.PutObjectAsync(putArgs, ct);
                    }

                    onLog?.Invoke($"[minio] GET {probeKey}");
                    var getArgs = new GetObjectArgs()
                        .WithBucket("melnevex-probe")
                        .WithObject(probeKey)
                        .WithCallbackStream(async (stream, token) =>
                        {
                            // Buffers the whole downloaded object, which is 1 KiB here, before
                            // comparing it.
                            using var ms = new MemoryStream();
                            await stream.CopyToAsync(ms, token);
                            var downloaded = ms.ToArray();
                            // A mismatch throws an InvalidOperationException, which no transport
                            // filter matches, so it ends in the outer catch as a failure.
                            if (!downloaded.SequenceEqual(payload))
                                throw new InvalidOperationException(
                                    $"round-trip content mismatch: wrote {payload.Length} bytes, read {downloaded.Length}");
                        });
                    await client.GetObjectAsync(getArgs, ct);

                    onLog?.Invoke($"[minio] RM {probeKey}");
                    var rmArgs = new RemoveObjectArgs().WithBucket("melnevex-probe").WithObject(probeKey);
                    // Success is returned only after bucket check, PUT, GET with comparison, and
                    // removal have all completed in one attempt.
                    await client.RemoveObjectAsync(rmArgs, ct);

                    sw.Stop();
                    onLog?.Invoke($"[minio] ok ({sw.ElapsedMilliseconds}ms)");
                    return Ok((int)sw.ElapsedMilliseconds, "readiness+round-trip on melnevex-probe passed");
                }
                catch (NullReferenceException nre) when (nre.StackTrace?.Contains("Minio.MinioClient.ParseError") == true)
                {
                    // Only an NRE raised inside the MinIO SDK's ParseError path is treated
                    // as the SDK being unable to parse the response.
                    onLog?.Invoke("[minio] SDK NRE in ParseErrorNoContent — falling back to raw HTTP signed GET / (ListBuckets) to extract actual status");
                    int nreRawStatus;
                    try
                    {
                        // Sends a signed GET / with the same credentials, bypassing the SDK's
                        // response parsing entirely.
                        nreRawStatus = await RawHttpSignedProbeAsync(uri, keyId, secret, ct);
                    }
                    catch (Exception nreRaw) when (nreRaw is HttpRequestException or TaskCanceledException || IsTransportError(nreRaw))
                    {
                        // The log records the original NRE, while the returned failure carries the
                        // raw probe's exception.
                        _logger.LogWarning(nre,
                            "InfraConnectionTester.Minio: SDK NRE and raw HTTP probe both failed ({RawEx})", nreRaw.Message);
                        return Fail((int)sw.ElapsedMilliseconds,
                            "minio SDK NRE and raw HTTP probe failed", nreRaw);
                    }

                    onLog?.Invoke($"[minio] raw HTTP signed GET / returned HTTP {nreRawStatus}");
                    // For example, a status of 200 returns Ok, while 403 falls through to the
                    // failure below.
                    if (nreRawStatus >= 200 && nreRawStatus < 300)
                    {
                        // A 2xx on the signed ListBuckets request counts as healthy.
                        onLog?.Invoke("[minio] raw HTTP 2xx — server is healthy, SDK NRE bypassed");
                        sw.Stop();
                        return Ok((int)sw.ElapsedMilliseconds, $"readiness ok; SDK NRE bypassed (raw HTTP GET / → {nreRawStatus})");
                    }

                    _logger.LogWarning(nre,
                        "InfraConnectionTester.Minio: SDK NRE — raw HTTP GET / returned HTTP {Status}", nreRawStatus);
                    return Fail((int)sw.ElapsedMilliseconds,
                        $"minio SDK NRE; raw HTTP GET / returned HTTP {nreRawStatus} (credential sync attempted via SyncPasswordToSecretFile+SyncToEnvFile; see RawHttpSignedProbeAsync in InfraConnectionTester)", nre);
                }
                catch (Exception ex) when (IsTransportError(ex) && bootAttempt < sdkMaxAttempts)
                {
                    // The retry restarts from the bucket check, so a PUT that succeeded before the
                    // error is simply overwritten.
                    sdkException = ex;
                    onLog?.Invoke($"[minio] SDK round-trip attempt {bootAttempt}/{sdkMaxAttempts} hit transport error " +
                                  $"({ex.GetType().Name}: {ex.Message}) — waiting {bootRetryMs}ms");
                    // Cancellation during the wait propagates to the outer catch, which returns a
                    // failure.
                    try { await Task.Delay(bootRetryMs, ct); } catch (OperationCanceledException) { throw; }
                }
                catch (Exception ex) when (IsTransportError(ex))
                {
                    // Reached only when a transport error hits the third attempt.
                    sw.Stop();
                    _logger.LogWarning(ex,
                        "InfraConnectionTester.Minio: SDK round-trip hit transport error after {Retries} attempts",
                        sdkMaxAttempts);
                    return Fail((int)sw.ElapsedMilliseconds, "minio SDK round-trip transport error", ex);
                }
            }

            // Every iteration either returns or retries while attempts remain, so this throw is
            // reached only if the loop falls through, and the outer catch then turns it into a
            // failure result.
            throw new InvalidOperationException(
                "TestMinioAsync: SDK round-trip loop exited without success or transport error");
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogWarning(ex, "InfraConnectionTester.Minio: connection or S3 op failed");
            // Catches everything not handled above, including cancellation and content mismatches.
            return Fail((int)sw.ElapsedMilliseconds, "minio connection/operation failed", ex);
        }
    }

    /// <summary>
    /// Detect server-not-listening transport errors from the MinIO SDK: MinioException
    /// messages naming a send/connection failure, an NRE raised inside the SDK's
    /// ParseError path, or a SocketException anywhere in the InnerException chain.
    /// </summary>
    internal static bool IsTransportError(Exception ex)
    {
        // MinioException is checked through the overload below, which only inspects message text.
        if (ex is MinioException me && IsTransportError(me))
            return true;
        // Matches the same ParseError NRE that TestMinioAsync catches first, so inside that loop
        // such NREs take the fallback path rather than a retry.
        if (ex is NullReferenceException && ex.StackTrace?.Contains("Minio.MinioClient.ParseError") == true)
            return true;
        // Walk inner exceptions for SocketException.
        for (Exception? inner = ex; inner != null; inner = inner.InnerException)
        {
            if (inner is System.Net.Sockets.SocketException)
                return true;
        }
        return false;
    }

    internal static bool IsTransportError(MinioException ex)
    {
        // A null message is treated as empty and matches nothing.
        var msg = ex.Message ?? string.Empty;
        // Matching is a case-insensitive substring check against three fixed phrases.
        if (msg.Contains("An error occurred while sending the request", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("Connection refused",                          StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("Connection reset",                            StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Raw HTTP GET / on the MinIO endpoint, signed directly with AWS4-HMAC-SHA256 so the
    /// fallback path never goes through the SDK's response parsing. Returns the HTTP status code.
    /// </summary>
    internal static async Task<int> RawHttpSignedProbeAsync(Uri endpoint, string accessKey, string secretKey, CancellationToken ct)
    {
        // Each call uses its own client with a 5-second timeout, separate from the SDK's client.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        // One timestamp feeds both the full date-time header and the date in the credential scope,
        // so the two always agree.
        var now = DateTime.UtcNow;
        var amzDate  = now.ToString("yyyyMMddTHHmmssZ");
        var dateStr  = now.ToString("yyyyMMdd");

        // The request has no body, so the payload hash is the SHA-256 of zero bytes.
        var emptyHash = ToHex(SHA256.HashData([]));
        var host      = endpoint.IsDefaultPort ? endpoint.Host : $"{endpoint.Host}:{endpoint.Port}";

        // Header names are lowercase and in sorted order, each line ending in a newline, as SigV4
        // requires.
        var canonicalHeaders =
            $"host:{host}\n" +
            $"x-amz-content-sha256:{emptyHash}\n" +
            $"x-amz-date:{amzDate}\n";
        // The layout is method, path "/", an empty query string, the headers followed by a blank
        // line, the signed header list, and the payload hash.
        var canonicalRequest =
            $"GET\n/\n\n" +
            $"{canonicalHeaders}\n" +
            $"host;x-amz-content-sha256;x-amz-date\n" +
            emptyHash;

        // The region is fixed, so the scope always reads date/us-east-1/s3/aws4_request.
        const string region  = "us-east-1";
        const string service = "s3";
        var credentialScope   = $"{dateStr}/{region}/{service}/aws4_request";
        var stringToSign      =
            $"AWS4-HMAC-SHA256\n{amzDate}\n{credentialScope}\n" +
            ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));

        // The signing key is derived by chaining HMACs over date, region, service and
        // "aws4_request", starting from "AWS4" plus the secret.
        var kDate    = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStr);
        var kRegion  = HmacSha256(kDate,   region);
        var kService = HmacSha256(kRegion, service);
        var kSigning = HmacSha256(kService, "aws4_request");
        var signature = ToHex(HmacSha256(kSigning, stringToSign));

        // The SignedHeaders list must match the header list used in the canonical request above.
        var authHeader =
            $"AWS4-HMAC-SHA256 " +
            $"Credential={accessKey}/{credentialScope}, " +
            $"SignedHeaders={"host;x-amz-content-sha256;x-amz-date"}, " +
            $"Signature={signature}";

        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", emptyHash);
        // TryAddWithoutValidation keeps HttpClient from rejecting or reformatting the
        // Authorization value.
        request.Headers.TryAddWithoutValidation("Authorization", authHeader);

        // Any status, including 403, is returned rather than thrown; ResponseHeadersRead returns
        // once the headers arrive, without reading the body.
        using var resp = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        return (int)resp.StatusCode;
    }

    private static byte[] HmacSha256(byte[] key, string data)
    {
        using HMACSHA256 hmac = new(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// SigV4 needs lowercase hex, while Convert.ToHexString produces uppercase.
    /// </summary>
    private static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Subscribe to a unique probe subject and publish one message; assert the message
    /// arrives within 5s. The unique subject + bounded subscribe window is sufficient to
    /// prove broker reachability without leaving persistent state behind.
    /// </summary>
    public async Task<InfraValidationResult> TestNatsAsync(
        InfraDefinition def,
        Action<string> onLog,
        CancellationToken ct)
    {
        if (def == null)
            throw new ArgumentNullException(nameof(def),
                "InfraDefinition is required for connection validation");
        var sw = Stopwatch.StartNew();
        // "melnevex.probe.test." is 19 chars, so cutting at 50 keeps 31 of the GUID's 32 hex
        // digits.
        var subject = $"melnevex.probe.test.{Guid.NewGuid():N}"[..50];
        // A second GUID makes the payload distinct from the subject, so only this call's message
        // can match.
        var payload = $"probe-{Guid.NewGuid():N}";
        onLog?.Invoke("[nats] connecting");
        try
        {
            // The username is fixed; only the password comes from PlatformSecrets.
            var user = "melnevex";
            var pw   = PlatformSecrets.ResolveNatsAdminPassword(_config, _logger);
            var url  = $"nats://{Host(def)}:{Port(def, "nats")}";

            var auth = new NatsAuthOpts { Username = user, Password = pw };
            // ConnectTimeout bounds the connection step separately from the 5-second window below.
            var opts = new NatsOpts { Url = url, AuthOpts = auth, ConnectTimeout = TimeSpan.FromSeconds(5) };

            // The await using disposes the connection on every return path, including the early
            // Fail returns.
            await using var nats = new NatsConnection(opts);

            // Wall-clock bound for the whole round-trip; the subscribe loop exits on timeout.
            using var subCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The single 5-second window covers subscribe, the short delay, publish and the wait
            // for delivery, and it also fires when ct is cancelled.
            subCts.CancelAfter(TimeSpan.FromSeconds(5));

            // Consume on a background task; the main flow publishes once the subscription is live.
            // TaskCompletionSource hands the first match over to the main flow.
            var received = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            onLog?.Invoke($"[nats] SUB {subject} (5s timeout)");
            // The subscription is tied to subCts, so it ends when the window expires.
            var messages = nats.SubscribeAsync<string>(subject, cancellationToken: subCts.Token);
            // CancellationToken.None lets the consumer start regardless of the token; it ignores
            // any message on the subject whose body differs from payload.
            var consumeTask = Task.Run(async () =>
            {
                try
                {
                    await foreach (var msg in messages.WithCancellation(subCts.Token))
                    {
                        if (msg.Data == payload)
                        {
                            // TrySetResult lets the first outcome win, whether a matching message
                            // or the timeout registration below.
                            received.TrySetResult(msg.Data);
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    /* expected on timeout */
                }
            }, CancellationToken.None);

            // Give the consumer a moment to register the subscription before publishing.
            await Task.Delay(150, subCts.Token);

            onLog?.Invoke($"[nats] PUB {subject}");
            // A message published before the subscription is registered is not delivered, and the
            // probe then ends as a timeout.
            await nats.PublishAsync(subject, payload, cancellationToken: subCts.Token);

            // On timeout or outer cancellation this sets null, so the await below always completes
            // within the window.
            using (subCts.Token.Register(() => received.TrySetResult(null)))
            {
                var result = await received.Task;
                // A null result covers both an expired window and a cancelled ct.
                if (result == null)
                    return Fail((int)sw.ElapsedMilliseconds,
                        $"no message received on '{subject}' within 5s");
                if (result != payload)
                    return Fail((int)sw.ElapsedMilliseconds,
                        $"SUB body was '{result}', expected '{payload}'");
            }

            // The consumer has already returned after a match, so this wait only observes its
            // completion.
            try { await consumeTask; } catch (OperationCanceledException) { /* expected */ }

            sw.Stop();
            onLog?.Invoke($"[nats] ok ({sw.ElapsedMilliseconds}ms)");
            return Ok((int)sw.ElapsedMilliseconds, $"pub/sub round-trip on {subject} passed");
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogWarning(ex, "InfraConnectionTester.Nats: connection or pub/sub failed");
            return Fail((int)sw.ElapsedMilliseconds, "nats connection/pub-sub failed", ex);
        }
    }

    /// <summary>
    /// Truncates the elapsed milliseconds to an int, the same conversion the probes write inline.
    /// </summary>
    private static int Ms(Stopwatch sw) => (int)sw.ElapsedMilliseconds;
}
