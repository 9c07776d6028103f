/*
 * Stores licence request tasks in the database and moves each one from Pending to Completed,
 * Failed or Cancelled. PollOnceAsync asks the licence authority client for the vendor status and
 * records it as text. It then fails the task, fetches and activates the full licence, activates a
 * provisional one, or leaves the task Pending. Its boolean result tells the poller whether the
 * vendor status changed, which drives the poller's backoff. Every write goes through SaveAsync, so
 * tasks passed in untracked are still saved.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Services;
using Microsoft.EntityFrameworkCore;

namespace BradeTro.Web.Services.Licensing;

/// <summary>
/// Persisted license-request task queue per design 067.
/// </summary>
public class LicenseRequestTaskService
{
    private readonly MelneVexDbContext _db;
    private readonly LicenseAuthorityClientService _licenseAuthority;
    private readonly LicenseService _licenseService;
    private readonly ILogger<LicenseRequestTaskService> _logger;

    public LicenseRequestTaskService(
        MelneVexDbContext db,
        LicenseAuthorityClientService licenseAuthority,
        LicenseService licenseService,
        ILogger<LicenseRequestTaskService> logger)
    {
        _db = db;
        _licenseAuthority = licenseAuthority;
        _licenseService = licenseService;
        _logger = logger;
    }

    public async Task<LicenseRequestTask> CreateTaskAsync(
        string requestId,
        string customerEmail,
        string displayName,
        IReadOnlyList<RequestedProductSelection> selections,
        CancellationToken ct = default)
    {
        // A null email or display name becomes an empty string, and selections are stored as a
        // JSON array such as [{"ProductCode":"X","edition":2}], with the edition enum written as
        // its number.
        var task = new LicenseRequestTask
        {
            RequestId = requestId,
            CustomerEmail = customerEmail ?? "",
            DisplayName = displayName ?? "",
            RequestedProductsJson = System.Text.Json.JsonSerializer.Serialize(
                selections.Select(s => new { s.ProductCode, edition = (int)s.Edition })),
            Status = LicenseRequestTaskStatus.Pending,
            CreatedAt = DateTime.UtcNow,
        };

        _db.LicenseRequestTasks.Add(task);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("[LicenseRequestTask] Created task #{Id} for request {RequestId}", task.Id, requestId);
        return task;
    }

    public async Task<List<LicenseRequestTask>> ListAsync(bool includeTerminal = false, CancellationToken ct = default)
    {
        // Rows are read untracked, so edits to them are saved only if the entity is attached
        // again, as SaveAsync does.
        var query = _db.LicenseRequestTasks.AsNoTracking();
        // By default only Pending tasks are returned, newest first.
        if (!includeTerminal)
            query = query.Where(t => t.Status == LicenseRequestTaskStatus.Pending);

        return await query.OrderByDescending(t => t.CreatedAt).ToListAsync(ct);
    }

    public async Task<LicenseRequestTask?> FindByRequestIdAsync(string requestId, CancellationToken ct = default)
    {
        // Returns the first task with this request id, or null; the row is untracked and meant for
        // reading.
        return await _db.LicenseRequestTasks.AsNoTracking()
            .FirstOrDefaultAsync(t => t.RequestId == requestId, ct);
    }

    /// <summary>
    /// Tracked entity for poller / cancel flows.
    /// </summary>
    public async Task<LicenseRequestTask?> FindTrackedByRequestIdAsync(string requestId, CancellationToken ct = default)
        => await _db.LicenseRequestTasks.FirstOrDefaultAsync(t => t.RequestId == requestId, ct);

    public async Task<bool> CancelAsync(int id, CancellationToken ct = default)
    {
        // FindAsync returns an entity this context already tracks when there is one; otherwise it
        // loads the row by key.
        var task = await _db.LicenseRequestTasks.FindAsync([id], ct);
        // Only Pending tasks can be cancelled; a missing id or an already finished task returns
        // false without any write.
        if (task is null || task.Status != LicenseRequestTaskStatus.Pending)
            return false;

        task.Status = LicenseRequestTaskStatus.Cancelled;
        task.ErrorMessage = "Cancelled by operator.";
        task.CompletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("[LicenseRequestTask] Cancelled task #{Id} for request {RequestId}", id, task.RequestId);
        return true;
    }

    public async Task<bool> PollOnceAsync(LicenseRequestTask task, CancellationToken ct = default)
    {
        // The previous vendor status text is kept so the result can report whether this poll moved
        // it.
        var previousStatus = task.LastVendorStatus;
        var status = await _licenseAuthority.GetRequestStatusAsync(task.RequestId, ct);
        task.LastPolledAt = DateTime.UtcNow;

        // A null status means no answer; repeated unreachable polls return false after the first
        // one, so the poller keeps backing off.
        if (status is null)
        {
            // Vendor unreachable. Non-terminal: the task stays Pending and the poller retries.
            task.LastVendorStatus = "unreachable";
            await SaveAsync(task, ct);
            return previousStatus != task.LastVendorStatus;
        }

        // Numeric vendor codes become the stored text, and any value outside 0 to 5 is stored as
        // Unknown.
        task.LastVendorStatus = status.StatusValue switch
        {
            0 => "Pending",
            1 => "Issued",
            2 => "Activated",
            3 => "Expired",
            4 => "Revoked",
            5 => "Suspended",
            _ => "Unknown",
        };

        if (status.IsTerminalFailure)
        {
            task.Status = LicenseRequestTaskStatus.Failed;
            // The message reuses the mapped text in lower case; for example, if code 4 is a
            // terminal failure, it reads "License request was revoked by the vendor."
            task.ErrorMessage = $"License request was {task.LastVendorStatus.ToLowerInvariant()} by the vendor.";
            task.CompletedAt = DateTime.UtcNow;
            await SaveAsync(task, ct);
            _logger.LogWarning("[LicenseRequestTask] Task #{Id} for {RequestId} terminal: {Status}",
                task.Id, task.RequestId, task.LastVendorStatus);
            // 'task' may be a detached entity (cancel flow) — do not rely on nav state.
            return false;
        }

        // Design 071: a provisional license lets the request go live early. Activate it the
        // moment it's issued (exactly once) so the app works while the human decision is
        // pending.
        if (status.IsActivated)
        {
            // Returns false because CompleteAsync always moves the task out of Pending, whatever
            // the outcome, so the poller stops tracking it.
            await CompleteAsync(task, ct);
            return false;
        }

        if (status.IsProvisional && task.Status != LicenseRequestTaskStatus.Cancelled)
        {
            // Activate ONCE: marking the task Cancelled stops further polling of this request.
            await ActivateProvisionalAsync(task, ct);
            task.Status = LicenseRequestTaskStatus.Cancelled;
            await SaveAsync(task, ct);
            // Returns true so the caller treats this poll as a change; with the task no longer
            // Pending, the poller drops its timer.
            return true;
        }
        // No automatic completion on 'issued' — that is NOT a license; keep polling until
        // activated. Automatic completion only happens on an explicit wire activation (above).

        await SaveAsync(task, ct);
        // Same change check as the unreachable branch: Pending followed by Issued returns true,
        // while Issued followed by Issued returns false.
        return previousStatus != task.LastVendorStatus;
    }

    /// <summary>
    /// Fetch + verify + activate a provisional license. Best-effort: if the file is not
    /// yet available or verification fails, nothing is activated.
    /// </summary>
    private async Task ActivateProvisionalAsync(LicenseRequestTask task, CancellationToken ct = default)
    {
        // A blank or missing file returns without activating anything and without touching the
        // task.
        var licence = await _licenseAuthority.GetLicenseFileAsync(task.RequestId, ct);
        if (string.IsNullOrWhiteSpace(licence))
            return;

        var ok = await _licenseService.ActivateLicenseAsync(licence);
        if (ok)
            _logger.LogInformation("[LicenseRequestTask] Task #{Id} for {RequestId}: provisional 7-day license activated", task.Id, task.RequestId);
        else
            _logger.LogWarning("[LicenseRequestTask] Task #{Id} for {RequestId}: provisional license failed verification — will retry", task.Id, task.RequestId);
    }

    private async Task CompleteAsync(LicenseRequestTask task, CancellationToken ct = default)
    {
        // Three outcomes, each saved: a missing licence file, or one that fails activation, marks
        // the task Failed with a reason, while a successful activation marks it Completed;
        // CompletedAt is set in every case.
        var licence = await _licenseAuthority.GetLicenseFileAsync(task.RequestId, ct);
        if (string.IsNullOrWhiteSpace(licence))
        {
            task.Status = LicenseRequestTaskStatus.Failed;
            task.ErrorMessage = "License was approved but the signed license file could not be fetched.";
            task.CompletedAt = DateTime.UtcNow;
            await SaveAsync(task, ct);
            return;
        }

        var activated = await _licenseService.ActivateLicenseAsync(licence);
        if (!activated)
        {
            task.Status = LicenseRequestTaskStatus.Failed;
            task.ErrorMessage = "The delivered license failed verification and was not activated.";
            task.CompletedAt = DateTime.UtcNow;
            await SaveAsync(task, ct);
            return;
        }

        task.Status = LicenseRequestTaskStatus.Completed;
        task.CompletedAt = DateTime.UtcNow;
        await SaveAsync(task, ct);
        _logger.LogInformation("[LicenseRequestTask] Task #{Id} for {RequestId} completed and activated", task.Id, task.RequestId);
    }

    private async Task SaveAsync(LicenseRequestTask task, CancellationToken ct = default)
    {
        // Update attaches a detached entity and marks it modified, so tasks tracked by the poller
        // and untracked ones from other flows are both written.
        _db.LicenseRequestTasks.Update(task);
        await _db.SaveChangesAsync(ct);
    }
}
