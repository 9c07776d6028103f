/*
 * Maps the backup HTTP API under /api/backup. Status, manual trigger, restore and restore progress
 * go through BackupEngine, while snapshot listing, file trees, integrity checks, retention and
 * off-site copies call IResticService directly. Settings are flat string pairs in
 * SystemConfigService's extra properties, under keys prefixed "Backup:". /setup and PUT /config
 * write them, and GET /config, /replicate and /test-notification read them back with fixed
 * defaults. Numbers are stored with int.ToString and booleans as "true"/"false" so readers can
 * parse them. The enabled flag lives in BackupEngine, and GET /config reports it from the engine.
 */
using Microsoft.AspNetCore.Mvc;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MelneVex.Platform.Services.Endpoints;

public static class BackupEndpoints
{
    /// <summary>
    /// Extension method meant to be called at startup. It returns the same builder it received so
    /// further Map calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapBackupEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Each route below is relative to this group, so "/status" resolves to /api/backup/status.
        // The tag groups all of them in generated OpenAPI output.
        var group = endpoints.MapGroup("/api/backup")
            .WithTags("Backup");

        // Returns whatever BackupEngine.GetStatus reports, unchanged, as the JSON body. It takes
        // no parameters or body.
        group.MapGet("/status", (BackupEngine engine) =>
        {
            return Results.Ok(engine.GetStatus());
        });

        group.MapPost("/trigger", async (BackupEngine engine) =>
        {
            // An InvalidOperationException from the engine becomes 409 Conflict carrying its
            // message. Any other exception type propagates to the host's error handling.
            try
            {
                await engine.TriggerBackupAsync();
                return Results.Ok(new { message = "Backup triggered" });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
        }).RequireAuthorization();

        group.MapPost("/setup", (
            [FromBody] BackupSetupRequest req,
            IResticService restic,
            SystemConfigService configService,
            BackupEngine engine) =>
        {
            // Type and Path are written on every call, unlike the optional S3 fields below, which
            // depend on what the request carries.
            configService.SetAsync("Backup:Type", req.Type);
            configService.SetAsync("Backup:Path", req.Path);

            // Optional S3 settings are written only when non-empty. A setup call that omits them
            // therefore keeps previously stored values instead of clearing them.
            if (!string.IsNullOrEmpty(req.S3Endpoint))
                configService.SetAsync("Backup:S3Endpoint", req.S3Endpoint!);
            if (!string.IsNullOrEmpty(req.S3AccessKey))
                configService.SetAsync("Backup:S3AccessKey", req.S3AccessKey!);
            if (!string.IsNullOrEmpty(req.S3SecretKey))
                configService.SetAsync("Backup:S3SecretKey", req.S3SecretKey!);
            if (!string.IsNullOrEmpty(req.S3Region))
                configService.SetAsync("Backup:S3Region", req.S3Region!);
            // Setup can only set path-style to "true". Sending false leaves an earlier "true" in
            // place; only PUT /config can store "false".
            if (req.UsePathStyle)
                configService.SetAsync("Backup:UsePathStyle", "true");
            if (!string.IsNullOrEmpty(req.CaCertPath))
                configService.SetAsync("Backup:CaCertPath", req.CaCertPath!);

            // Missing schedule fields fall back to 02:00. For example, ScheduleHour null is stored
            // as "2" and ScheduleMinute null as "0", the same defaults GET /config reports.
            configService.SetAsync("Backup:Schedule:Hour", (req.ScheduleHour ?? 2).ToString());
            configService.SetAsync("Backup:Schedule:Minute", (req.ScheduleMinute ?? 0).ToString());

            // Retention counts are stored only when supplied. Absent ones are reported by GET
            // /config as 7 daily, 4 weekly and 6 monthly. This handler writes no yearly count.
            if (req.KeepDaily.HasValue)
                configService.SetAsync("Backup:KeepDaily", req.KeepDaily.Value.ToString());
            if (req.KeepWeekly.HasValue)
                configService.SetAsync("Backup:KeepWeekly", req.KeepWeekly.Value.ToString());
            if (req.KeepMonthly.HasValue)
                configService.SetAsync("Backup:KeepMonthly", req.KeepMonthly.Value.ToString());

            // Both the stored key and the engine's own flag are set, because GET /config reads
            // Enabled from engine.IsEnabled, not from this key.
            configService.SetAsync("Backup:Enabled", "true");
            engine.SetEnabled(true);

            return Results.Ok(new { message = "Backup configured successfully" });
        }).RequireAuthorization();

        // Returns the snapshot list exactly as IResticService produces it.
        group.MapGet("/snapshots", async (IResticService restic) =>
        {
            var snapshots = await restic.GetSnapshotsAsync();
            return Results.Ok(snapshots);
        }).RequireAuthorization();

        group.MapPost("/restore", async (
            [FromBody] RestoreJobRequest req,
            BackupEngine engine) =>
        {
            // InvalidOperationException maps to 409 and ArgumentException to 400, including
            // derived types such as ArgumentNullException. Other exceptions propagate.
            try
            {
                var result = await engine.RestoreAsync(req);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { error = ex.Message });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).RequireAuthorization();

        // Polling endpoint for restores started through /restore. It returns engine.CurrentRestore
        // unchanged as the body.
        group.MapGet("/restore/progress", (BackupEngine engine) =>
        {
            return Results.Ok(engine.CurrentRestore);
        }).RequireAuthorization();

        // Flat file listing of one snapshot. The route segment id is passed to restic as-is.
        group.MapGet("/snapshots/{id}/files", async (string id, IResticService restic) =>
        {
            var files = await restic.ListFilesAsync(id);
            return Results.Ok(files);
        }).RequireAuthorization();

        // path is not part of the route, so minimal APIs bind it from the query string. As a
        // non-nullable string it is required, and a request without ?path= is rejected with 400
        // before the handler runs.
        group.MapGet("/snapshots/{id}/tree", async (string id, string path, IResticService restic) =>
        {
            var files = await restic.ListFilesStructuredAsync(id, path);
            // The structured listing for that path is nested into a tree by
            // BackupEndpointHelpers.BuildFileTree before it is returned.
            var tree = BackupEndpointHelpers.BuildFileTree(files);
            return Results.Ok(tree);
        }).RequireAuthorization();

        group.MapPost("/check", async (IResticService restic) =>
        {
            // Every exception from the check, not just integrity failures, is reported as 200 with
            // healthy=false and the exception message. Clients must read the healthy field rather
            // than the status code.
            try
            {
                await restic.CheckRepositoryAsync();
                return Results.Ok(new { healthy = true, message = "Repository integrity check passed" });
            }
            catch (Exception ex)
            {
                return Results.Ok(new { healthy = false, message = ex.Message });
            }
        }).RequireAuthorization();

        group.MapPost("/forget", async (
            [FromBody] BackupForgetRequest req,
            IResticService restic) =>
        {
            // The Keep* fields go into RetentionPolicy positionally, in the order last, daily,
            // weekly, monthly, yearly. Reordering either side would swap counts without any error.
            var policy = new RetentionPolicy(req.KeepLast, req.KeepDaily, req.KeepWeekly, req.KeepMonthly, req.KeepYearly);
            // The policy is applied right away and not stored, so the saved Backup:Keep* settings
            // stay unchanged.
            await restic.ForgetAsync(policy);
            return Results.Ok(new { message = "Retention policy applied" });
        }).RequireAuthorization();

        group.MapGet("/config", (SystemConfigService configService, BackupEngine engine) =>
        {
            var config = configService.GetConfig();
            var props = config.ExtraProperties;

            // Each setting falls back to a fixed default when its key is absent: type "local",
            // path "/data/backups/restic", schedule 2:00, retention 7/4/6/1 and SMTP port 587.
            // Numeric values go through int.Parse, which expects the integer strings the writers
            // store; a stored non-number would throw. Boolean keys count as true only for the
            // exact lowercase string "true".
            var result = new BackupConfigResponse(
                Type: props.TryGetValue("Backup:Type", out var t) ? t : "local",
                Path: props.TryGetValue("Backup:Path", out var p) ? p : "/data/backups/restic",
                S3Endpoint: props.TryGetValue("Backup:S3Endpoint", out var s3e) ? s3e : null,
                S3AccessKey: props.TryGetValue("Backup:S3AccessKey", out var s3ak) ? s3ak : null,
                // The secret key, the replication secret key and the SMTP password are write-only:
                // they are left out (null), which the update endpoint reads as "keep the stored value".
                S3SecretKey: null,
                S3Region: props.TryGetValue("Backup:S3Region", out var s3r) ? s3r : null,
                UsePathStyle: props.TryGetValue("Backup:UsePathStyle", out var ups) && ups == "true",
                CaCertPath: props.TryGetValue("Backup:CaCertPath", out var ca) ? ca : null,
                ScheduleHour: props.TryGetValue("Backup:Schedule:Hour", out var sh) ? int.Parse(sh) : 2,
                ScheduleMinute: props.TryGetValue("Backup:Schedule:Minute", out var sm) ? int.Parse(sm) : 0,
                KeepDaily: props.TryGetValue("Backup:KeepDaily", out var kd) ? int.Parse(kd) : 7,
                KeepWeekly: props.TryGetValue("Backup:KeepWeekly", out var kw) ? int.Parse(kw) : 4,
                KeepMonthly: props.TryGetValue("Backup:KeepMonthly", out var km) ? int.Parse(km) : 6,
                KeepYearly: props.TryGetValue("Backup:KeepYearly", out var ky) ? int.Parse(ky) : 1,
                Enabled: engine.IsEnabled,
                CustomPaths: props.TryGetValue("Backup:CustomPaths", out var cp) ? cp : null,
                PreBackupHook: props.TryGetValue("Backup:PreBackupHook", out var pre) ? pre : null,
                PostBackupHook: props.TryGetValue("Backup:PostBackupHook", out var post) ? post : null,
                ReplicationEnabled: props.TryGetValue("Backup:Replication:Enabled", out var re) && re == "true",
                ReplicationS3Endpoint: props.TryGetValue("Backup:Replication:S3Endpoint", out var rs3e) ? rs3e : null,
                ReplicationPath: props.TryGetValue("Backup:Replication:Path", out var rp) ? rp : null,
                ReplicationS3AccessKey: props.TryGetValue("Backup:Replication:S3AccessKey", out var rs3ak) ? rs3ak : null,
                ReplicationS3SecretKey: null,
                ReplicationS3Region: props.TryGetValue("Backup:Replication:S3Region", out var rs3r) ? rs3r : null,
                ReplicationUsePathStyle: props.TryGetValue("Backup:Replication:UsePathStyle", out var rups) && rups == "true",
                NotificationsEnabled: props.TryGetValue("Backup:Notifications:Enabled", out var ne) && ne == "true",
                NotificationSmtpHost: props.TryGetValue("Backup:Notifications:SmtpHost", out var nsh) ? nsh : null,
                NotificationSmtpPort: props.TryGetValue("Backup:Notifications:SmtpPort", out var nsp) ? int.Parse(nsp) : 587,
                NotificationSmtpUser: props.TryGetValue("Backup:Notifications:SmtpUser", out var nsu) ? nsu : null,
                NotificationSmtpPass: null,
                NotificationFromEmail: props.TryGetValue("Backup:Notifications:FromEmail", out var nfe) ? nfe : null,
                NotificationToEmail: props.TryGetValue("Backup:Notifications:ToEmail", out var nte) ? nte : null
            );

            return Results.Ok(result);
        }).RequireAuthorization();

        // Partial update: each field is written only when present, so omitted fields keep their
        // stored values. Type and Path are skipped when empty. The other string fields are checked
        // only against null, so sending "" stores an empty string.
        group.MapPut("/config", (
            [FromBody] BackupConfigUpdateRequest req,
            SystemConfigService configService,
            BackupEngine engine) =>
        {
            if (!string.IsNullOrEmpty(req.Type))
                configService.SetAsync("Backup:Type", req.Type);
            if (!string.IsNullOrEmpty(req.Path))
                configService.SetAsync("Backup:Path", req.Path);
            if (req.S3Endpoint != null)
                configService.SetAsync("Backup:S3Endpoint", req.S3Endpoint);
            if (req.S3AccessKey != null)
                configService.SetAsync("Backup:S3AccessKey", req.S3AccessKey);
            if (req.S3SecretKey != null)
                configService.SetAsync("Backup:S3SecretKey", req.S3SecretKey);
            if (req.S3Region != null)
                configService.SetAsync("Backup:S3Region", req.S3Region);
            // Nullable booleans are stored as lowercase "true"/"false", the exact form GET /config
            // compares against.
            if (req.UsePathStyle.HasValue)
                configService.SetAsync("Backup:UsePathStyle", req.UsePathStyle.Value ? "true" : "false");
            if (req.CaCertPath != null)
                configService.SetAsync("Backup:CaCertPath", req.CaCertPath);
            if (req.ScheduleHour.HasValue)
                configService.SetAsync("Backup:Schedule:Hour", req.ScheduleHour.Value.ToString());
            if (req.ScheduleMinute.HasValue)
                configService.SetAsync("Backup:Schedule:Minute", req.ScheduleMinute.Value.ToString());
            if (req.KeepDaily.HasValue)
                configService.SetAsync("Backup:KeepDaily", req.KeepDaily.Value.ToString());
            if (req.KeepWeekly.HasValue)
                configService.SetAsync("Backup:KeepWeekly", req.KeepWeekly.Value.ToString());
            if (req.KeepMonthly.HasValue)
                configService.SetAsync("Backup:KeepMonthly", req.KeepMonthly.Value.ToString());
            if (req.KeepYearly.HasValue)
                configService.SetAsync("Backup:KeepYearly", req.KeepYearly.Value.ToString());
            // Enabled goes only to the engine here. Backup:Enabled is not rewritten, unlike in
            // /setup.
            if (req.Enabled.HasValue)
                engine.SetEnabled(req.Enabled.Value);
            if (req.CustomPaths != null)
                configService.SetAsync("Backup:CustomPaths", req.CustomPaths);
            if (req.PreBackupHook != null)
                configService.SetAsync("Backup:PreBackupHook", req.PreBackupHook);
            if (req.PostBackupHook != null)
                configService.SetAsync("Backup:PostBackupHook", req.PostBackupHook);
            // Replication and notification settings are only stored by this endpoint. /replicate
            // and /test-notification read them back later from the same keys.
            if (req.ReplicationEnabled.HasValue)
                configService.SetAsync("Backup:Replication:Enabled", req.ReplicationEnabled.Value ? "true" : "false");
            if (req.ReplicationS3Endpoint != null)
                configService.SetAsync("Backup:Replication:S3Endpoint", req.ReplicationS3Endpoint);
            if (req.ReplicationPath != null)
                configService.SetAsync("Backup:Replication:Path", req.ReplicationPath);
            if (req.ReplicationS3AccessKey != null)
                configService.SetAsync("Backup:Replication:S3AccessKey", req.ReplicationS3AccessKey);
            if (req.ReplicationS3SecretKey != null)
                configService.SetAsync("Backup:Replication:S3SecretKey", req.ReplicationS3SecretKey);
            if (req.ReplicationS3Region != null)
                configService.SetAsync("Backup:Replication:S3Region", req.ReplicationS3Region);
            if (req.ReplicationUsePathStyle.HasValue)
                configService.SetAsync("Backup:Replication:UsePathStyle", req.ReplicationUsePathStyle.Value ? "true" : "false");
            if (req.NotificationsEnabled.HasValue)
                configService.SetAsync("Backup:Notifications:Enabled", req.NotificationsEnabled.Value ? "true" : "false");
            if (req.NotificationSmtpHost != null)
                configService.SetAsync("Backup:Notifications:SmtpHost", req.NotificationSmtpHost);
            if (req.NotificationSmtpPort.HasValue)
                configService.SetAsync("Backup:Notifications:SmtpPort", req.NotificationSmtpPort.Value.ToString());
            if (req.NotificationSmtpUser != null)
                configService.SetAsync("Backup:Notifications:SmtpUser", req.NotificationSmtpUser);
            if (req.NotificationSmtpPass != null)
                configService.SetAsync("Backup:Notifications:SmtpPass", req.NotificationSmtpPass);
            if (req.NotificationFromEmail != null)
                configService.SetAsync("Backup:Notifications:FromEmail", req.NotificationFromEmail);
            if (req.NotificationToEmail != null)
                configService.SetAsync("Backup:Notifications:ToEmail", req.NotificationToEmail);

            return Results.Ok(new { message = "Backup config updated" });
        }).RequireAuthorization();

        // Has the same effect as Enabled in PUT /config. The response echoes the requested value
        // rather than re-reading the engine.
        group.MapPost("/toggle", (
            [FromBody] BackupToggleRequest req,
            BackupEngine engine) =>
        {
            engine.SetEnabled(req.Enabled);
            return Results.Ok(new { enabled = req.Enabled });
        }).RequireAuthorization();

        group.MapPost("/replicate", async (
            IResticService restic,
            SystemConfigService configService) =>
        {
            try
            {
                var config = configService.GetConfig();
                var props = config.ExtraProperties;

                // Replication must be switched on first. This check compares case-insensitively,
                // while GET /config accepts only exact lowercase "true".
                var enabled = props.TryGetValue("Backup:Replication:Enabled", out var ev) && ev.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (!enabled)
                {
                    return Results.BadRequest(new { error = "Off-site replication is not configured" });
                }

                var s3Endpoint = props.TryGetValue("Backup:Replication:S3Endpoint", out var repEndpoint) ? repEndpoint : null!;
                var repPath = props.TryGetValue("Backup:Replication:Path", out var repPath2) ? repPath2 : null!;

                // An endpoint and a path are both required because together they form the
                // destination. Credentials and region may be absent.
                if (string.IsNullOrEmpty(s3Endpoint) || string.IsNullOrEmpty(repPath))
                {
                    return Results.BadRequest(new { error = "Replication target not fully configured" });
                }

                // The target is always treated as S3, whatever Backup:Type says. Its settings come
                // only from the Replication:* keys, so the primary repository's S3 credentials are
                // not reused.
                var replicationConfig = new BackupRepositoryConfig(
                    Type: "s3",
                    Path: repPath,
                    S3Endpoint: s3Endpoint,
                    S3AccessKey: props.TryGetValue("Backup:Replication:S3AccessKey", out var rak) ? rak : null,
                    S3SecretKey: props.TryGetValue("Backup:Replication:S3SecretKey", out var rsk) ? rsk : null,
                    S3Region: props.TryGetValue("Backup:Replication:S3Region", out var rr) ? rr : null,
                    UsePathStyle: props.TryGetValue("Backup:Replication:UsePathStyle", out var rpp) && rpp == "true",
                    CaCertPath: props.TryGetValue("Backup:Replication:CaCertPath", out var rcp) ? rcp : null);

                // With endpoint "minio.local:9000" and path "offsite", the destination becomes
                // "s3:minio.local:9000/offsite".
                var destination = $"s3:{s3Endpoint}/{repPath}";
                await restic.CopyAsync(destination, replicationConfig);
                return Results.Ok(new { message = "Off-site replication completed" });
            }
            catch (Exception ex)
            {
                // A thrown copy error still returns 200. Only the "Replication failed:" prefix in
                // the message distinguishes it from success, while the missing-settings cases
                // above return 400.
                return Results.Ok(new { message = $"Replication failed: {ex.Message}" });
            }
        }).RequireAuthorization();

        // Checks only that an SMTP host and a recipient are stored. Nothing is sent, and the port,
        // user, password and sender are not checked.
        group.MapPost("/test-notification", async (
            SystemConfigService configService) =>
        {
            try
            {
                var config = configService.GetConfig();
                var props = config.ExtraProperties;

                var smtpHost = props.TryGetValue("Backup:Notifications:SmtpHost", out var nsh) ? nsh : null;
                if (string.IsNullOrEmpty(smtpHost))
                {
                    return Results.BadRequest(new { error = "SMTP not configured" });
                }

                var toEmail = props.TryGetValue("Backup:Notifications:ToEmail", out var nte) ? nte : null;
                if (string.IsNullOrEmpty(toEmail))
                {
                    return Results.BadRequest(new { error = "Notification email not configured" });
                }

                return Results.Ok(new { message = "Notification settings are configured" });
            }
            catch (Exception ex)
            {
                // Any exception while reading the configuration is reported as 200 with a
                // "Notification test failed:" message rather than as an error status.
                return Results.Ok(new { message = $"Notification test failed: {ex.Message}" });
            }
        }).RequireAuthorization();

        return endpoints;
    }
}
