/*
 * Registers the /api/setup HTTP endpoints that configure the control-plane database, most of them
 * handing the work to DatabaseSetupService and reading state from SystemConfigService. The
 * test-connection, apply-database, install-database and init-database routes answer 404 once
 * configService reports setup complete, so they only work before first-run setup finishes. The
 * dump-sqlite and promote routes instead require the AdminOnly policy and act on the live backend.
 * One downloads the SQLite file; the other checks a PostgreSQL target, writes its connection
 * string into the .env file, requests a service restart and records the new backend.
 */
using Npgsql;
using System;
using System.Data;
using System.IO;
using System.Linq;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MelneVex.Platform.Services.Endpoints;

public static class SetupEndpoints
{
    /// <summary>
    /// Extension that maps every route onto one group and returns the same builder, so calls can
    /// chain during startup.
    /// </summary>
    public static IEndpointRouteBuilder MapSetupEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/api/setup").WithTags("Setup");

        group.MapPost("/test-connection", async (TestConnectionRequest request, DatabaseSetupService dbSetup, SystemConfigService configService) =>
        {
            // Each pre-setup route starts with this check and answers 404 rather than 403, so
            // after setup the route looks absent.
            if (configService.IsSetupComplete())
            {
                return Results.NotFound();
            }
            
            var (success, error, serverVersion) = await dbSetup.TestConnectionAsync(request);
            return Results.Ok(new { Success = success, Error = error, ServerVersion = serverVersion });
        });

        group.MapPost("/apply-database", async (ApplyDatabaseRequest request, DatabaseSetupService dbSetup, SystemConfigService configService) =>
        {
            if (configService.IsSetupComplete())
            {
                return Results.NotFound();
            }
            
            // ApplyDatabaseAsync reports which mode it took, and both outcomes echo it. A failure
            // becomes HTTP 500 carrying the error text.
            var (success, mode, error) = await dbSetup.ApplyDatabaseAsync(request);
            if (success)
            {
                return Results.Ok(new { Success = true, Mode = mode, Message = $"Database configuration applied ({mode}). The service is restarting." });
            }
            return Results.Json(new { Success = false, Mode = mode, Error = error }, statusCode: 500);
        });

        group.MapPost("/install-database", async (DatabaseSetupService dbSetup, SystemConfigService configService) =>
        {
            if (configService.IsSetupComplete())
            {
                return Results.NotFound();
            }
            
            // A failed install maps to HTTP 500 with a fixed message plus the returned error text.
            var (success, message, error) = await dbSetup.InstallPostgresAsync();
            return success
                ? Results.Ok(new { Message = message, Success = true })
                : Results.Json(new { Message = "Failed to install PostgreSQL", Error = error }, statusCode: 500);
        });

        group.MapPost("/init-database", async (IServiceProvider serviceProvider, DatabaseSetupService dbSetup, SystemConfigService configService) =>
        {
            if (configService.IsSetupComplete())
            {
                return Results.NotFound();
            }

            // Capture the generated admin password before initializing the database.
            string? capturedAdminPassword = null;
            // The type is resolved by reflection from its assembly-qualified name, so Type.GetType
            // yields null and the block is skipped when that assembly is not loaded.
            // GetLocalAdminCredentials is tried first, and CreateLocalAdmin runs only if that
            // method is missing or returned null. Both are invoked with no arguments. Any
            // exception, including a signature mismatch, is swallowed, so initialization goes
            // ahead with a null password.
            try
            {
                var adminType = Type.GetType("BradeTro.Web.Services.Setup.FirstRunService, BradeTro.Web");
                if (adminType != null)
                {
                    var svc = serviceProvider.GetService(adminType);
                    if (svc != null)
                    {
                        var getCreds = adminType.GetMethod("GetLocalAdminCredentials");
                        var createLocal = adminType.GetMethod("CreateLocalAdmin");
                        var result = getCreds?.Invoke(svc, null) ?? createLocal?.Invoke(svc, null);
                        if (result != null)
                        {
                            // The password is read from a PlainPassword property on whatever
                            // object came back. A missing property or a null value leaves
                            // capturedAdminPassword null.
                            var pwdProp = result.GetType().GetProperty("PlainPassword");
                            capturedAdminPassword = pwdProp?.GetValue(result)?.ToString();
                        }
                    }
                }
            }
            catch { }

            // The captured password, possibly null, is handed to InitDatabaseAsync. The response
            // carries the password that call returns.
            var (success, adminPassword, error) = await dbSetup.InitDatabaseAsync(serviceProvider, capturedAdminPassword);
            return success
                ? Results.Ok(new { Message = "Database initialized successfully", AdminPassword = adminPassword })
                : Results.Json(new { Message = "Failed to initialize database", Error = error }, statusCode: 500);
        });

        group.MapGet("/dump-sqlite", async (SystemConfigService configService) =>
        {
            var backend = configService.GetControlPlaneBackend();
            // Falls back to the fixed path when no backend record exists or the record has no
            // SqlitePath.
            var path = backend?.SqlitePath ?? "/data/melnevex-controlplane.db";
            if (!File.Exists(path))
            {
                return Results.NotFound(new { Success = false, Error = $"SQLite file not found at '{path}'. The control plane may not be running on SQLite." });
            }

            // Best-effort WAL checkpoint before copying the database file.
            try
            {
                // The TRUNCATE checkpoint writes pending WAL pages into the main file and empties
                // the log, so copying only the .db file still captures committed data.
                // busy_timeout lets the checkpoint wait up to 2000 ms for locks. ReadWrite mode
                // does not create a missing file, and if this step fails the copy may simply lack
                // WAL contents.
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path}");
                var csb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(conn.ConnectionString)
                {
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite,
                    Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Shared,
                };
                conn.ConnectionString = csb.ToString();
                await conn.OpenAsync();
                using var cmd = new Microsoft.Data.Sqlite.SqliteCommand("PRAGMA busy_timeout=2000; PRAGMA wal_checkpoint(TRUNCATE);", conn);
                await cmd.ExecuteNonQueryAsync();
            }
            catch { /* best effort */ }

            // The whole file is loaded into memory and sent under a name stamped with UTC time in
            // yyyyMMdd-HHmmss form, with range requests turned off.
            var bytes = await File.ReadAllBytesAsync(path);
            var fileName = $"melnevex-controlplane-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db";
            return Results.File(fileContents: bytes, contentType: "application/x-sqlite3", fileDownloadName: fileName, enableRangeProcessing: false, entityTag: null);
        }).RequireAuthorization("AdminOnly");

        group.MapPost("/promote", async (PromoteRequest request, SystemConfigService configService, Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        {
            // Fail-fast guard: only valid when the live backend is currently SQLite.
            // Otherwise the operator might accidentally overwrite a healthy PostgreSQL
            // control plane connection with one to a different server.
            var current = configService.GetControlPlaneBackend();
            // A null backend record passes this guard, so promote proceeds when no backend has
            // ever been recorded.
            if (current != null && !string.Equals(current.BackendType, "sqlite", StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(new { Success = false, Error = $"The control plane is already on '{current.BackendType}'. Promote is only valid when starting from SQLite. Use the setup wizard's 'Connect to existing' path to reconfigure to a different PostgreSQL server." });
            }

            // Required fields.
            if (string.IsNullOrWhiteSpace(request.Host) || string.IsNullOrWhiteSpace(request.Database) || string.IsNullOrWhiteSpace(request.Username))
            {
                return Results.BadRequest(new { Success = false, Error = "Host, database name, and username are required." });
            }

            // A port of 0, as from an omitted JSON field, becomes 5432, PostgreSQL's default.
            // Timeout and CommandTimeout of 5 seconds keep the probe below from hanging on an
            // unreachable host, and a null password becomes empty.
            var port = request.Port == 0 ? 5432 : request.Port;
            var csb = new NpgsqlConnectionStringBuilder
            {
                Host = request.Host.Trim(),
                Port = port,
                Database = request.Database.Trim(),
                Username = request.Username.Trim(),
                Password = request.Password ?? string.Empty,
                SslMode = request.UseSsl ? SslMode.Require : SslMode.Disable,
                Timeout = 5,
                CommandTimeout = 5,
            };
            if (request.UseSsl)
            {
                // With SSL on, the CA path must name an existing file. Otherwise the request stops
                // here with HTTP 200 and Success false, before any connection is tried.
                if (string.IsNullOrEmpty(request.RootCaPath) || !File.Exists(request.RootCaPath))
                {
                    return Results.Ok(new { Success = false, Error = "SSL is enabled but no Root CA certificate path was provided." });
                }
                csb.RootCertificate = request.RootCaPath;
            }

            // Probe round-trip connectivity.
            try
            {
                // Opening the connection and running SELECT version() proves both login and a
                // query round trip before anything is written. The result itself is discarded.
                await using var conn = new NpgsqlConnection(csb.ConnectionString);
                await conn.OpenAsync();
                await using var versionCmd = new Npgsql.NpgsqlCommand("SELECT version();", conn);
                _ = await versionCmd.ExecuteScalarAsync();
            }
            catch (NpgsqlException ex) when (ex.SqlState == "3D000")
            {
                // SQLSTATE 3D000 is PostgreSQL's invalid catalog name, raised when the named
                // database does not exist, and it gets a specific hint. Every other failure
                // reports the raw exception message.
                return Results.Ok(new { Success = false, Error = $"Database '{request.Database}' does not exist on the target. Create it first (e.g. via CREATE DATABASE \"{request.Database}\";)." });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { Success = false, Error = $"Cannot reach target PostgreSQL: {ex.Message}" });
            }

            // Persist the connection string to the .env file.
            try
            {
                // Existing lines with the ConnectionStrings__DefaultConnection= prefix are dropped
                // and one new line is appended. For a file holding A, the old connection line and
                // B, the result is A, B, then the new line. The double underscore is how ASP.NET
                // Core environment configuration spells ConnectionStrings:DefaultConnection.
                var envPath = DatabaseSetupService.ResolveEnvPath(configuration);
                var envLine = $"ConnectionStrings__DefaultConnection={csb.ConnectionString}";
                if (File.Exists(envPath))
                {
                    var lines = (await File.ReadAllLinesAsync(envPath))
                        .Where(l => !l.StartsWith("ConnectionStrings__DefaultConnection=", StringComparison.Ordinal))
                        .ToList();
                    lines.Add(envLine);
                    await File.WriteAllLinesAsync(envPath, lines);
                }
                else
                {
                    await File.WriteAllTextAsync(envPath, envLine + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                return Results.Json(new { Success = false, Error = $"Failed to write .env: {ex.Message}" }, statusCode: 500);
            }

            // Trigger a best-effort restart so the host picks up the new connection.
            string? restartOutput = null;
            // The shell command falls back to an echo when systemctl fails, so restartOutput
            // usually holds text either way. An exception from the executor is ignored and leaves
            // it null. The restart is requested before the backend record below is written.
            try { restartOutput = await Services.BashExecutor.RunAsync("systemctl restart melnevex-admin 2>&1 || echo 'systemctl restart not available in this environment'"); }
            catch { /* swallow */ }

            // Record the new backend.
            try
            {
                // Host, port, database, user and SSL settings are recorded, but the password is
                // not. A failure here does not change the success response.
                configService.SetControlPlaneBackend(new ControlPlaneBackendInfo
                {
                    BackendType = "postgresql",
                    Source = "promote",
                    Host = csb.Host,
                    Port = csb.Port,
                    Database = csb.Database,
                    Username = csb.Username,
                    UseSsl = request.UseSsl,
                    SslMode = csb.SslMode.ToString(),
                    AppliedAt = DateTime.UtcNow,
                });
            }
            catch { /* best effort */ }

            return Results.Ok(new
            {
                Success = true,
                Message = "Control plane promoted to PostgreSQL. The service is restarting. To restore your existing SQLite data, download a SQLite backup before this step (or use the open Promote wizard button on the Infrastructure page), convert to .sql, and apply with psql -f backup.sql.",
                Source = current?.SqlitePath ?? "(unknown)",
                Target = $"{csb.Host}:{csb.Port}/{csb.Database}",
                RestartOutput = restartOutput,
            });
        }).RequireAuthorization("AdminOnly");

        return endpoints;
    }
}

public record HostnameRequest(string Hostname);
public record DataDiskRequest(string MountPoint);
public record NetworkRequest(string Domain, string ServerIp);
/// <summary>
/// Port is an int, so a missing value binds as 0, and RootCaPath is the only nullable field.
/// </summary>
public record TestConnectionRequest(string Host, int Port, string Database, string Username, string Password, bool UseSsl, string? RootCaPath);
