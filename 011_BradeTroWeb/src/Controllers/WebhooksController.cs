/*
 * Admin-only endpoints for managing alert webhook configurations and sending alerts through the
 * active one. Save checks the URL, copies the payload into a new WebhookConfig and hands it to
 * WebhookService.UpsertAsync. Test and Trigger both fetch the single active configuration with
 * GetActiveAsync and pass it to SendAsync. When no webhook is active, Test answers 400, while
 * Trigger answers 200 with sent false and a reason, so callers firing events need not treat a
 * missing webhook as an error.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BradeTro.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "AdminOnly")]
public class WebhooksController : ControllerBase
{
    private readonly WebhookService _webhooks;

    public WebhooksController(WebhookService webhooks)
    {
        _webhooks = webhooks;
    }

    [HttpGet]
    public async Task<ActionResult<List<WebhookConfig>>> List()
        => Ok(await _webhooks.GetAllAsync());

    public class TriggerPayload
    {
        /// <summary>
        /// Parsed case-insensitively into WebhookEventKind in Trigger; a name that does not parse
        /// falls back to Error.
        /// </summary>
        public string Event { get; set; } = "Error";
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public Dictionary<string, object?>? Extra { get; set; }
    }

    public class WebhookPayload
    {
        public string Url { get; set; } = string.Empty;
        public string? Secret { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool TriggerOnError { get; set; } = true;
        /// <summary>
        /// Warning is the only trigger flag off by default; properties missing from the JSON body
        /// keep these defaults.
        /// </summary>
        public bool TriggerOnWarning { get; set; } = false;
        public bool TriggerOnBackupFailure { get; set; } = true;
        public bool TriggerOnContainerDown { get; set; } = true;
        public bool TriggerOnSecurityEvent { get; set; } = true;
    }

    [HttpPost]
    public async Task<ActionResult<WebhookConfig>> Save([FromBody] WebhookPayload payload)
    {
        // Requires an absolute URI, so a relative path such as /hook gets 400; the check runs on
        // the untrimmed string, while the stored Url is trimmed.
        if (string.IsNullOrWhiteSpace(payload.Url) || !Uri.TryCreate(payload.Url, UriKind.Absolute, out _))
            return BadRequest("Invalid URL");

        var config = new WebhookConfig
        {
            Url = payload.Url.Trim(),
            Secret = string.IsNullOrEmpty(payload.Secret) ? null : payload.Secret.Trim(),
            IsEnabled = payload.IsEnabled,
            TriggerOnError = payload.TriggerOnError,
            TriggerOnWarning = payload.TriggerOnWarning,
            TriggerOnBackupFailure = payload.TriggerOnBackupFailure,
            TriggerOnContainerDown = payload.TriggerOnContainerDown,
            TriggerOnSecurityEvent = payload.TriggerOnSecurityEvent,
        };

        var result = await _webhooks.UpsertAsync(config);
        return Ok(result);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        // Returns 204 whether or not a webhook with that id existed, since nothing from
        // DeleteAsync is checked.
        await _webhooks.DeleteAsync(id);
        return NoContent();
    }

    [HttpPost("test")]
    public async Task<ActionResult<bool>> Test()
    {
        var active = await _webhooks.GetActiveAsync();
        if (active is null) return BadRequest("No active webhook configured");

        // Sends the Test kind with a fixed title and message and no extra data, and reports the
        // SendAsync result as success.
        var ok = await _webhooks.SendAsync(active, WebhookEventKind.Test,
            "MelneVex Test Alert", "This is a test alert from MelneVex Control Center.", null);
        return Ok(new { success = ok });
    }

    [HttpPost("trigger")]
    public async Task<IActionResult> Trigger([FromBody] TriggerPayload payload)
    {
        var active = await _webhooks.GetActiveAsync();
        if (active is null) return Ok(new { sent = false, reason = "No active webhook" });

        // Ignores case when matching a member name; an unknown name such as "bogus" becomes Error.
        var kind = Enum.TryParse<WebhookEventKind>(payload.Event, true, out var k) ? k : WebhookEventKind.Error;
        var ok = await _webhooks.SendAsync(active, kind, payload.Title, payload.Message, payload.Extra);
        return Ok(new { sent = ok });
    }
}
