/*
 * Stores outgoing alert hook settings through the EF Core context and posts event notices to the
 * configured URL. GetActiveAsync returns the lowest-Id enabled row, which is the usual input to
 * SendAsync. SendAsync checks the enabled flag and the per-event triggers, then builds either a
 * full JSON payload or a short text body. When a secret is set it signs the exact bytes it sends,
 * and after posting it records the attempt on the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelneVex.Platform.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services
{
    public class WebhookService
    {
        private readonly MelneVexDbContext _db;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<WebhookService> _logger;

        public WebhookService(
            MelneVexDbContext db,
            IHttpClientFactory httpClientFactory,
            ILogger<WebhookService> logger)
        {
            _db = db;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        public async Task<List<WebhookConfig>> GetAllAsync()
        {
            return await _db.WebhookConfigs.AsNoTracking().OrderBy(w => w.Id).ToListAsync();
        }

        public async Task<WebhookConfig?> GetActiveAsync()
        {
            // Ordering by Id makes the pick deterministic when several rows are enabled;
            // AsNoTracking returns detached entities.
            return await _db.WebhookConfigs.AsNoTracking().Where(w => w.IsEnabled).OrderBy(w => w.Id).FirstOrDefaultAsync();
        }

        public async Task<WebhookConfig> UpsertAsync(WebhookConfig config)
        {
            // Any existing row is taken as the one to overwrite without matching config.Id, so
            // once a row exists this method never adds a second.
            var existing = await _db.WebhookConfigs.FirstOrDefaultAsync();
            if (existing == null)
            {
                config.CreatedAt = DateTime.UtcNow;
                _db.WebhookConfigs.Add(config);
            }
            else
            {
                existing.Url = config.Url;
                existing.Secret = config.Secret;
                existing.IsEnabled = config.IsEnabled;
                existing.TriggerOnError = config.TriggerOnError;
                existing.TriggerOnWarning = config.TriggerOnWarning;
                existing.TriggerOnBackupFailure = config.TriggerOnBackupFailure;
                existing.TriggerOnContainerDown = config.TriggerOnContainerDown;
                existing.TriggerOnSecurityEvent = config.TriggerOnSecurityEvent;
                existing.UpdatedAt = DateTime.UtcNow;
                // Returning the tracked entity hands the caller the stored Id and the original
                // CreatedAt rather than the passed-in object.
                config = existing;
            }
            await _db.SaveChangesAsync();
            return config;
        }

        public async Task DeleteAsync(int id)
        {
            var entity = await _db.WebhookConfigs.FindAsync(id);
            // An unknown id is a no-op, with no save and no error.
            if (entity != null)
            {
                _db.WebhookConfigs.Remove(entity);
                await _db.SaveChangesAsync();
            }
        }

        public bool ShouldTrigger(WebhookConfig config, WebhookEventKind kind)
        {
            // Test always fires regardless of the trigger flags, and any kind not listed here
            // never does.
            return kind switch
            {
                WebhookEventKind.Error => config.TriggerOnError,
                WebhookEventKind.Warning => config.TriggerOnWarning,
                WebhookEventKind.BackupFailure => config.TriggerOnBackupFailure,
                WebhookEventKind.ContainerDown => config.TriggerOnContainerDown,
                WebhookEventKind.SecurityEvent => config.TriggerOnSecurityEvent,
                WebhookEventKind.Test => true,
                _ => false
            };
        }

        public async Task<bool> SendAsync(
            WebhookConfig config,
            WebhookEventKind kind,
            string title,
            string message,
            IDictionary<string, object>? extra = null)
        {
            // These early returns make no network call and give the same false as a failed
            // delivery, so callers cannot tell them apart.
            if (!config.IsEnabled || string.IsNullOrWhiteSpace(config.Url))
                return false;

            if (!ShouldTrigger(config, kind))
                return false;

            try
            {
                var payload = new
                {
                    Event = kind.ToString(),
                    Title = title,
                    Message = message,
                    Source = "MelneVex",
                    Timestamp = DateTime.UtcNow,
                    Data = extra
                };

                // Chat services are detected by a substring match on the URL. For them the body is
                // a single text field, and the structured payload and extra data are not sent. For
                // example, title Backup failed with message disk full becomes *Backup failed*, a
                // newline, then disk full.
                var useSlack = config.Url.Contains("hooks.slack.com") ||
                               config.Url.Contains("discord.com/api/webhooks");

                // Slack/Discord-compatible format
                object body = useSlack
                    ? new { text = $"*{title}*\n{message}" }
                    : payload;
                var json = System.Text.Json.JsonSerializer.Serialize(body);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                using var http = _httpClientFactory.CreateClient("webhook");
                // Each call creates its own client, so the timeout and the headers added below
                // apply only to this one send.
                http.Timeout = TimeSpan.FromSeconds(10);

                // Add HMAC signature over the body actually sent if secret configured
                if (!string.IsNullOrEmpty(config.Secret))
                {
                    using var hmac = new System.Security.Cryptography.HMACSHA256(
                        System.Text.Encoding.UTF8.GetBytes(config.Secret));
                    // The signature is HMAC-SHA256 keyed with the UTF-8 secret, computed over the
                    // same UTF-8 JSON placed in the body. It is sent as sha256= followed by
                    // lowercase hex, so a receiver can recompute it from the raw body.
                    var sigBytes = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(json));
                    var sig = Convert.ToHexString(sigBytes).ToLowerInvariant();
                    http.DefaultRequestHeaders.Add("X-MelneVex-Signature", $"sha256={sig}");
                }

                // Set a User-Agent to avoid 403/405 on webhook receivers
                http.DefaultRequestHeaders.UserAgent.Add(
                    new System.Net.Http.Headers.ProductInfoHeaderValue("MelneVex", "1.0"));
                var response = await http.PostAsync(config.Url, content);

                // Update trigger stats
                config.LastTriggeredAt = DateTime.UtcNow;
                // Stats are recorded once the POST returns, whatever its status, so TriggerCount
                // includes non-success responses; an exception from PostAsync skips straight to
                // the catch.
                config.TriggerCount++;
                // A reloaded copy of a row that this context already tracks takes the tracked
                // one's place.
                var tracked = _db.WebhookConfigs.Local.FirstOrDefault(w => w.Id == config.Id);
                if (tracked != null && tracked != config) _db.Entry(tracked).State = EntityState.Detached;
                _db.WebhookConfigs.Update(config);
                await _db.SaveChangesAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Webhook returned non-success: {Status} for URL {Url}",
                        response.StatusCode, config.Url);
                    return false;
                }

                _logger.LogInformation("Webhook delivered to {Url} (event: {Event})", config.Url, kind);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout or a failed save, is logged and returned as
                // false rather than thrown.
                _logger.LogError(ex, "Failed to send webhook to {Url}", config.Url);
                return false;
            }
        }
    }
}
