/*
 * Keeps deployment jobs durable in the DeploymentJobs table of MelneVexDbContext, with an in-memory
 * map from job id to entity that serves quick reads for the UI. Each write opens its own DI scope
 * and context and saves to the database first. It then copies the changed fields into the cached
 * entity under _gate and raises Changed. Producers enqueue Pending rows, and workers claim the
 * oldest Pending row of a type, turning it Running, then append output and set a terminal status.
 * At construction it loads recent active rows and fails any left Running by an earlier process,
 * and kept failures can later be torn down or reinstalled at an archived version.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public sealed class InstallJobService
{
  /// <summary>
  /// MelneVexDbContext is resolved from a fresh scope per operation, and the scope is disposed at the
  /// end of it, so the cached entities are detached objects that no live context tracks.
  /// </summary>
  private readonly IServiceScopeFactory _scopeFactory;
  private readonly ILogger<InstallJobService> _logger;
  /// <summary>
  /// Job id to entity, filled by loading, enqueueing, claiming and GetFromDbAsync; nothing in this
  /// class removes entries, so finished jobs stay cached.
  /// </summary>
  private readonly ConcurrentDictionary<long, DeploymentJob> _jobs = new();
  /// <summary>
  /// The dictionary alone only makes single operations atomic; taking _gate around reads and
  /// multi-field copies keeps readers from seeing a job with only some fields updated.
  /// </summary>
  private readonly object _gate = new();

  /// <summary>
  /// A signal with no arguments, raised after each successful write; subscribers re-read state
  /// through the getters.
  /// </summary>
  public event Action? Changed;

  public InstallJobService(IServiceScopeFactory scopeFactory, ILogger<InstallJobService> logger)
  {
    _scopeFactory = scopeFactory;
    _logger = logger;
    // Fire-and-forget: the constructor returns before loading finishes, so GetAllActive can
    // briefly return nothing; InitializeAsync catches its own exceptions, so the discarded task
    // never faults.
    _ = InitializeAsync();
  }

  private async Task InitializeAsync()
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      // Only the 20 newest Pending or Running rows are loaded; with 25 Running rows at startup,
      // the 5 oldest stay Running and uncached.
      var recent = await db.DeploymentJobs
        .Where(j => j.Status == "Pending" || j.Status == "Running")
        .OrderByDescending(j => j.CreatedAt)
        .Take(20)
        .ToListAsync();
      // Promote zombies from a previous process life: a Running row seen by a fresh process has no
      // worker driving it any more, so it can never complete; mark it Failed so the UI stops polling.
      var zombies = recent.Where(j => j.Status == "Running").ToList();
      foreach (var z in zombies)
      {
        z.Status = "Failed";
        z.ErrorMessage = "The MelneVex platform restarted while this install was running, so the install did not " +
          "complete. The app's data is unaffected — re-run the install from the Apps page.";
        _logger.LogWarning("[InstallJob] zombie RUNNING job {JobId} from a previous process life promoted to Failed", z.Id);
      }
      // The database is written only when at least one row was promoted.
      if (zombies.Count > 0)
        await db.SaveChangesAsync();
      // Pending rows are cached as loaded, and promoted rows are cached with their new Failed
      // status.
      lock (_gate) { foreach (var j in recent) _jobs[j.Id] = j; }
      // Notify subscribers that zombie promotions happened, so they surface in the UI without waiting
      // on a per-job poll. Only fire when something actually changed.
      if (zombies.Count > 0) RaiseChanged();
    }
    catch (Exception ex)
    {
      // A failed load leaves the cache empty; it refills as jobs are enqueued, claimed or fetched
      // through GetFromDbAsync.
      _logger.LogWarning(ex, "[InstallJob] failed to load active jobs from DB (will load lazily)");
    }
  }

  /// <summary>
  /// Returns a snapshot list, newest first, of the live cached objects, so finished jobs are
  /// included and later updates to them show through.
  /// </summary>
  public IReadOnlyList<DeploymentJob> GetAllActive()
  {
    lock (_gate)
      return _jobs.Values.OrderByDescending(j => j.CreatedAt).ToList();
  }

  /// <summary>
  /// Reads the database rather than the cache and covers install jobs in any status; an error
  /// yields an empty list, the same as having no jobs.
  /// </summary>
  public async Task<List<DeploymentJob>> ListRecentAsync(int count = 50, CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      var jobs = await db.DeploymentJobs
        .Where(j => j.CommandType == "INSTALL_APP_ASYNC")
        .OrderByDescending(j => j.CreatedAt)
        .Take(count)
        .ToListAsync(ct);
      return jobs;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] ListRecentAsync failed");
      return new();
    }
  }

  /// <summary>
  /// Consults only the cache, so a job that exists in the database but was never loaded gives null;
  /// GetFromDbAsync covers that case.
  /// </summary>
  public DeploymentJob? Get(long id)
  {
    lock (_gate)
      return _jobs.TryGetValue(id, out var j) ? j : null;
  }

  public async Task<DeploymentJob?> GetFromDbAsync(long id, CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      // A fresh context has nothing tracked, so this always reads the row from the database.
      var job = await db.DeploymentJobs.FindAsync(new object[] { id }, ct);
      if (job == null) return null;
      // Replaces the cached object with the new one; references that callers got earlier stop
      // receiving later field updates.
      lock (_gate) { _jobs[id] = job; }
      return job;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] GetFromDbAsync failed for job {JobId}", id);
      return null;
    }
  }

  /// <summary>
  /// Serialises every argument into an InstallJobPayload; later rollbacks read KeepData,
  /// PreviousVersion, PreviousImageRef and the instance back from this JSON.
  /// </summary>
  public async Task<long> EnqueueAsync(string appId, string version, string imageRef, string subdomain,
    string baseDomain, string instanceId, bool reinstall,
    IReadOnlyDictionary<string, string> fieldValues, bool keepOnFailure = false,
    bool keepData = false, string? previousVersion = null, string? previousImageRef = null,
    CancellationToken ct = default)
  {
    var payload = new InstallJobPayload(appId, version, imageRef, subdomain, baseDomain, instanceId,
      reinstall, fieldValues, keepOnFailure, keepData, previousVersion, previousImageRef);
    // KeepOnFailure is stored both as a column and inside the payload.
    var job = new DeploymentJob
    {
      CommandType = "INSTALL_APP_ASYNC",
      PayloadJson = JsonSerializer.Serialize(payload),
      KeepOnFailure = keepOnFailure,
      Status = "Pending",
      CreatedAt = DateTime.UtcNow
    };
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      db.DeploymentJobs.Add(job);
      await db.SaveChangesAsync(ct);
    }
    catch (Exception ex)
    {
      // On a failed save the exception is rethrown, and the job is neither cached nor announced.
      _logger.LogError(ex, "[InstallJob] failed to persist job for {AppId}", appId);
      throw;
    }

    // Caching must follow the save, because the database assigns Id only when the row is saved.
    lock (_gate)
      _jobs[job.Id] = job;
    RaiseChanged();
    _logger.LogInformation("[InstallJob] enqueued INSTALL_APP_ASYNC job {JobId} for {AppId}", job.Id, appId);
    return job.Id;
  }

  /// <summary>Enqueue a deployment command of any type. The caller supplies the command type and
  ///   payload JSON.</summary>
  public async Task<long> EnqueueCommandAsync(string commandType, string payloadJson, CancellationToken ct = default)
  {
    // Same flow as EnqueueAsync, but payloadJson is stored unparsed and KeepOnFailure keeps its
    // default.
    var job = new DeploymentJob
    {
      CommandType = commandType,
      PayloadJson = payloadJson,
      Status = "Pending",
      CreatedAt = DateTime.UtcNow
    };
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      db.DeploymentJobs.Add(job);
      await db.SaveChangesAsync(ct);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "[InstallJob] failed to persist {CommandType} job", commandType);
      throw;
    }

    lock (_gate)
      _jobs[job.Id] = job;
    RaiseChanged();
    _logger.LogInformation("[InstallJob] enqueued {CommandType} job {JobId}", commandType, job.Id);
    return job.Id;
  }

  /// <summary>
  /// Returns null both when nothing of this type is Pending and when the query or save throws, so a
  /// polling worker treats an error as an idle round.
  /// </summary>
  public async Task<DeploymentJob?> ClaimNextCommandAsync(string commandType, CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      // Claims in order of CreatedAt, oldest first.
      var job = await db.DeploymentJobs
        .Where(j => j.CommandType == commandType && j.Status == "Pending")
        .OrderBy(j => j.CreatedAt)
        .FirstOrDefaultAsync(ct);
      if (job == null) return null;
      // Status and StartedAt are written in one SaveChanges, before the job goes into the cache
      // and the event is raised.
      job.Status = "Running";
      job.StartedAt = DateTime.UtcNow;
      await db.SaveChangesAsync(ct);
      lock (_gate)
        _jobs[job.Id] = job;
      RaiseChanged();
      return job;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "[InstallJob] claim failed for {CommandType}", commandType);
      return null;
    }
  }

  /// <summary>
  /// Returns rows of every status for the given command type, newest first, capped at count.
  /// </summary>
  public async Task<List<DeploymentJob>> ListRecentByTypeAsync(string commandType, int count = 20, CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      var jobs = await db.DeploymentJobs
        .Where(j => j.CommandType == commandType)
        .OrderByDescending(j => j.CreatedAt)
        .Take(count)
        .ToListAsync(ct);
      return jobs;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] ListRecentByTypeAsync failed for {CommandType}", commandType);
      return new();
    }
  }

  /// <summary>
  /// Same as ClaimNextCommandAsync with the command type fixed to INSTALL_APP_ASYNC.
  /// </summary>
  public async Task<DeploymentJob?> ClaimNextAsync(CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      var job = await db.DeploymentJobs
        .Where(j => j.CommandType == "INSTALL_APP_ASYNC" && j.Status == "Pending")
        .OrderBy(j => j.CreatedAt)
        .FirstOrDefaultAsync(ct);
      if (job == null) return null;
      job.Status = "Running";
      job.StartedAt = DateTime.UtcNow;
      await db.SaveChangesAsync(ct);
      lock (_gate)
        _jobs[job.Id] = job;
      RaiseChanged();
      return job;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "[InstallJob] claim failed");
      return null;
    }
  }

  public async Task AppendOutputAsync(long jobId, string line, CancellationToken ct = default)
  {
    // A null or empty line returns before any database work, adds nothing and raises no event.
    if (string.IsNullOrEmpty(line)) return;
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      var job = await db.DeploymentJobs.FindAsync(new object[] { jobId }, ct);
      if (job == null) return;
      // Joins with a newline only when needed: "a" plus "b" gives "a\nb", "a\n" plus "b" gives
      // "a\nb", and empty plus "b" gives "b".
      job.OutputText = string.IsNullOrEmpty(job.OutputText) ? line : job.OutputText + (job.OutputText.EndsWith('\n') ? line : "\n" + line);
      // Counts one per call, even if line itself holds several newlines.
      job.OutputLineCount++;
      await db.SaveChangesAsync(ct);
      lock (_gate)
      {
        // Updates only a job already in the cache; an uncached job is not added here.
        if (_jobs.TryGetValue(jobId, out var cached))
        {
          cached.OutputText = job.OutputText;
          cached.OutputLineCount = job.OutputLineCount;
        }
      }
      RaiseChanged();
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] append output failed for job {JobId}", jobId);
    }
  }

  /// <summary>
  /// Any status string is accepted, and FinishedAt is always overwritten.
  /// </summary>
  public async Task SetTerminalAsync(long jobId, string status, string? error = null, CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      var job = await db.DeploymentJobs.FindAsync(new object[] { jobId }, ct);
      if (job == null) return;
      job.Status = status;
      job.FinishedAt = DateTime.UtcNow;
      // A null error leaves any earlier ErrorMessage in place, such as the restart message set at
      // startup.
      if (error != null) job.ErrorMessage = error;
      await db.SaveChangesAsync(ct);
      lock (_gate)
      {
        if (_jobs.TryGetValue(jobId, out var cached))
        {
          cached.Status = status;
          cached.FinishedAt = job.FinishedAt;
          cached.ErrorMessage = job.ErrorMessage;
        }
      }
      RaiseChanged();
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] set terminal failed for job {JobId}", jobId);
    }
  }

  /// <summary>Mark a job as failed but flag it for admin follow-up. The job's <c>KeptInstanceId</c> and
  ///   <c>KeptContainerName</c> record which container/volumes were left behind for inspection so the
  ///   admin can later call <see cref="RollbackAsync"/> to tear them down.</summary>
  public async Task SetFailedKeepAsync(long jobId, string error, string? keptInstanceId, string? keptContainerName, CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      var job = await db.DeploymentJobs.FindAsync(new object[] { jobId }, ct);
      if (job == null) return;
      job.Status = "Failed";
      job.FinishedAt = DateTime.UtcNow;
      job.ErrorMessage = error;
      // NeedsCleanup is the flag RollbackAsync requires before it will tear anything down.
      job.NeedsCleanup = true;
      // Either value may be null; RollbackAsync falls back to the payload when KeptInstanceId is
      // blank.
      job.KeptInstanceId = keptInstanceId;
      job.KeptContainerName = keptContainerName;
      if (string.IsNullOrEmpty(job.OutputText))
        job.OutputText = "[kept-for-debug] install failed; resources were kept for inspection.";
      else
        job.OutputText += "\n[kept-for-debug] install failed; resources were kept for inspection. Run 'Rollback & clean up' on this job page when done debugging.";
      job.OutputLineCount += 2;
      await db.SaveChangesAsync(ct);
      lock (_gate)
      {
        if (_jobs.TryGetValue(jobId, out var cached))
        {
          cached.Status = job.Status;
          cached.FinishedAt = job.FinishedAt;
          cached.ErrorMessage = job.ErrorMessage;
          cached.NeedsCleanup = true;
          cached.KeptInstanceId = job.KeptInstanceId;
          cached.KeptContainerName = job.KeptContainerName;
          cached.OutputText = job.OutputText;
          cached.OutputLineCount = job.OutputLineCount;
        }
      }
      RaiseChanged();
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] set-failed-keep failed for job {JobId}", jobId);
    }
  }

  /// <summary>Tears down the kept-for-debug container/volumes recorded on a failed install job and clears
  ///   the <c>NeedsCleanup</c> flag so the job leaves the "awaiting cleanup" UI state.</summary>
  public async Task<bool> RollbackAsync(long jobId, CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      var job = await db.DeploymentJobs.FindAsync(new object[] { jobId }, ct);
      // Returns false for an unknown job or one without NeedsCleanup, so a second call after a
      // rollback does nothing.
      if (job == null || !job.NeedsCleanup) return false;
      var instanceId = job.KeptInstanceId;
      // When no kept id was recorded, the payload's InstanceId is used, then its AppId; unreadable
      // JSON leaves the instance unresolved and returns false.
      if (string.IsNullOrWhiteSpace(instanceId))
      {
        // Older rows: derive from the payload's InstanceId (falling back to AppId).
        try
        {
          var p = JsonSerializer.Deserialize<InstallJobPayload>(job.PayloadJson);
          instanceId = p?.InstanceId ?? p?.AppId;
        }
        catch { instanceId = null; }
      }
      if (string.IsNullOrWhiteSpace(instanceId)) return false;

      // GetService returns null instead of throwing when no deployer is registered, and the job is
      // then left untouched with NeedsCleanup still set.
      var deployer = scope.ServiceProvider.GetService<ISsoAppDeployer>();
      if (deployer == null) return false;
      // KeepData also governs whether the SSO client row is preserved during rollback; pull it from the payload.
      bool keepSso = false;
      // A payload with KeepData true keeps both the data volumes and the SSO client; a missing or
      // unreadable payload makes both false, so both are removed.
      try { keepSso = JsonSerializer.Deserialize<InstallJobPayload>(job.PayloadJson)?.KeepData == true; }
      catch { }
      bool keepDataVolumes = keepSso;
      // KeptContainerName may be null here.
      var result = await deployer.UndeployWithSsoAsync(instanceId, job.KeptContainerName, ct,
        keepData: keepDataVolumes, preserveSso: keepSso);
      if (!string.IsNullOrEmpty(job.OutputText))
        job.OutputText += "\n[rollback] rolling back kept-failure resources for " + instanceId;
      else
        job.OutputText = "[rollback] rolling back kept-failure resources for " + instanceId;
      // Adds two for the header line, then one more for the outcome line below.
      job.OutputLineCount += 2;
      if (result.Success)
      {
        job.OutputText += "\n[rollback] cleanup complete; resources removed.";
        job.OutputLineCount++;
      }
      else
      {
        job.OutputText += "\n[rollback] cleanup incomplete: " + result.Error;
        job.OutputLineCount++;
      }
      // The job becomes RolledBack with NeedsCleanup cleared even when the undeploy failed; the
      // return value and the "cleanup incomplete" line carry the outcome.
      job.Status = "RolledBack";
      job.NeedsCleanup = false;
      job.FinishedAt = DateTime.UtcNow;
      await db.SaveChangesAsync(ct);
      lock (_gate)
      {
        if (_jobs.TryGetValue(jobId, out var cached))
        {
          cached.Status = job.Status;
          cached.NeedsCleanup = false;
          cached.KeptInstanceId = null;
          cached.KeptContainerName = null;
          cached.OutputText = job.OutputText;
          cached.OutputLineCount = job.OutputLineCount;
          cached.FinishedAt = job.FinishedAt;
        }
      }
      RaiseChanged();
      return result.Success;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] rollback failed for job {JobId}", jobId);
      return false;
    }
  }

  /// <summary>Rolls an already-installed instance back to an EXPLICIT archived version: flips the
  /// package store's CURRENT marker to that version, then enqueues a keep-data reinstall on the same
  /// instance.</summary>
  public async Task<long?> RollbackInstanceToVersionAsync(string instanceId, string appId, string version,
    string subdomain, string baseDomain, CancellationToken ct = default)
  {
    // No catch at this level: a store error, a missing image or a failed enqueue reaches the
    // caller as an exception, while a missing archive version gives null.
    using var scope = _scopeFactory.CreateScope();
    var packageStore = scope.ServiceProvider.GetRequiredService<AppStore.AppPackageStore>();
    // The CURRENT marker is moved before the image is resolved, so if the throw below happens, the
    // store is left at the target version with no job enqueued.
    var definition = packageStore.SetCurrentVersion(appId, version);
    if (definition == null)
    {
      _logger.LogWarning("[InstallJob] rollback-to-version {Version} for {InstanceId}: not found in the package archive",
        version, instanceId);
      return null;
    }
    // Use the TARGET version's declared image from its archived package. An image still holding a
    // {{...}} segment is not resolvable, so it is treated as missing.
    string? imageRef = null;
    try
    {
      // Contract-based packages use the compose file, the others the compose template.
      var specPath = definition.IsContractBased ? definition.ComposeFilePath : definition.ComposeTemplatePath;
      if (!string.IsNullOrEmpty(specPath) && File.Exists(specPath))
      {
        var spec = await File.ReadAllTextAsync(specPath, ct);
        var parsed = new AppStore.ComposeYamlParser().Parse(spec);
        // Takes the first service image that is not blank and has no "{{"; given "{{reg}}/app" and
        // "repo/app:2", the second is chosen.
        imageRef = parsed.Services.Values.Select(s => s.Image).FirstOrDefault(i =>
          !string.IsNullOrWhiteSpace(i) && !i.Contains("{{"));
      }
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] could not resolve the declared image of archived v{Version} for {AppId} " +
        "— falling back to the recorded image", version, appId);
    }
    if (string.IsNullOrWhiteSpace(imageRef))
      throw new InvalidOperationException(
        $"Archived package v{version} for {appId} declares no usable image — cannot roll back to it.");
    // Enqueued as a data-keeping reinstall on the same instance, without a previous version, so
    // RollbackToPreviousVersionAsync returns null for the new job.
    var newJobId = await EnqueueAsync(appId, version, imageRef, subdomain, baseDomain,
      instanceId, reinstall: true, fieldValues: null!, keepOnFailure: false, keepData: true,
      previousVersion: null, previousImageRef: null, ct: ct);
    return newJobId;
  }

  /// <summary>Rollback-to-previous path: returns the package store's CURRENT marker to the version this job was
  ///   upgrading from, then enqueues a fresh keep-data install on the kept instance.</summary>
  public async Task<long?> RollbackToPreviousVersionAsync(long jobId, CancellationToken ct = default)
  {
    try
    {
      using var scope = _scopeFactory.CreateScope();
      var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
      var job = await db.DeploymentJobs.FindAsync(new object[] { jobId }, ct);
      if (job == null) return null;

      InstallJobPayload? payload;
      try { payload = JsonSerializer.Deserialize<InstallJobPayload>(job.PayloadJson); }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "[InstallJob] rollback-to-previous: unparseable payload for job {JobId}", jobId);
        return null;
      }
      // Only data-keeping installs that recorded a previous version qualify; the job's status and
      // NeedsCleanup are not checked.
      if (payload == null || !payload.KeepData || string.IsNullOrWhiteSpace(payload.PreviousVersion)) return null;

      // Resolve the instance to reinstall onto: prefer the kept instance, fall back to the payload.
      var instanceId = job.KeptInstanceId;
      // The ?? operator falls back only on null, so an empty InstanceId stays empty and the check
      // below returns null.
      if (string.IsNullOrWhiteSpace(instanceId)) instanceId = payload.InstanceId ?? payload.AppId;
      if (string.IsNullOrWhiteSpace(instanceId)) return null;

      var packageStore = scope.ServiceProvider.GetService<AppStore.AppPackageStore>();
      if (packageStore == null) return null;
      var restored = packageStore.SetCurrentVersion(payload.AppId, payload.PreviousVersion);
      // Written to the tracked entity in memory; it is persisted by a later SaveChanges, and the
      // cache is not updated.
      AppendOutput(job, $"[rollback] package store: current version set to v{payload.PreviousVersion}: " +
        (restored == null ? "NOT FOUND in archive" : "ok"));
      if (restored == null)
      {
        // No archived bytes — abort without enqueueing rather than silently retrying.
        await db.SaveChangesAsync(ct);
        return null;
      }

      // PreviousImageRef is used when present, otherwise the failed version's ImageRef; the
      // original field values carry over.
      var newJobId = await EnqueueAsync(
        appId: payload.AppId,
        version: payload.PreviousVersion,
        imageRef: string.IsNullOrWhiteSpace(payload.PreviousImageRef) ? payload.ImageRef : payload.PreviousImageRef,
        subdomain: payload.Subdomain,
        baseDomain: payload.BaseDomain,
        instanceId: instanceId,
        reinstall: true,
        fieldValues: payload.FieldValues,
        keepOnFailure: false,
        keepData: true,
        ct: ct);
      // The new job is already saved by its own scope, so if the save below fails, it exists while
      // this job keeps its old status and null is returned.
      AppendOutput(job, $"[rollback] enqueued reinstall of v{payload.PreviousVersion} onto {instanceId} (data kept) as job {newJobId}");
      job.Status = "RolledBack";
      job.NeedsCleanup = false;
      job.FinishedAt = DateTime.UtcNow;
      await db.SaveChangesAsync(ct);
      lock (_gate)
      {
        if (_jobs.TryGetValue(jobId, out var cached))
        {
          cached.Status = job.Status;
          cached.NeedsCleanup = false;
          cached.KeptInstanceId = null;
          cached.KeptContainerName = null;
          cached.OutputText = job.OutputText;
          cached.OutputLineCount = job.OutputLineCount;
          cached.FinishedAt = job.FinishedAt;
        }
      }
      RaiseChanged();
      _logger.LogInformation("[InstallJob] job {JobId}: rolled back to {AppId} v{Version} as job {NewJobId} (keep-data reinstall onto {InstanceId})",
        jobId, payload.AppId, payload.PreviousVersion, newJobId, instanceId);
      return newJobId;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "[InstallJob] rollback-to-previous failed for job {JobId}", jobId);
      return null;
    }
  }

  /// <summary>
  /// Appends to the entity only, with no save and no event; unlike AppendOutputAsync, it always
  /// inserts "\n", even after a trailing newline.
  /// </summary>
  private static void AppendOutput(DeploymentJob job, string line)
  {
    job.OutputText = string.IsNullOrEmpty(job.OutputText) ? line : job.OutputText + "\n" + line;
    job.OutputLineCount++;
  }

  private void RaiseChanged()
  {
    // Exceptions from subscribers are swallowed so they cannot fail a write that has already been
    // saved; a throwing handler still stops the handlers after it in the invocation list from
    // being called.
    try { Changed?.Invoke(); }
    catch { }
  }
}
