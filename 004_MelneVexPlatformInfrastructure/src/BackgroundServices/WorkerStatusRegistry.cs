/*
 * Keeps the latest status of each named worker in a concurrent dictionary of per-worker entries,
 * and each entry is guarded by locking the entry object itself. Report records explicit state
 * changes, RecordRun counts loop outcomes and moves workers between Running and Degraded, and
 * SetPaused drives a registered control signal. Each of these replaces the entry's immutable
 * WorkerStatus with a `with` copy and raises Changed with the before and after values while still
 * holding the lock. Snapshot reads every entry under its lock and returns the copies sorted by
 * name. SetPaused only succeeds after RegisterControl has attached a signal to that worker.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace MelneVex.Platform.Infrastructure.BackgroundServices;

/// <summary>
/// Worker availability: Starting | Running | Degraded | Paused | Stopped | Disabled | Unknown.
/// </summary>
public enum WorkerState
{
    /// <summary>
    /// Unknown is the default value, so a status created with only a Name, as PreRegister and
    /// GetOrCreate do, starts in this state.
    /// </summary>
    Unknown = 0,
    Starting = 1,
    Running = 2,
    Degraded = 3,
    Paused = 4,
    Stopped = 5,
    Disabled = 6
}

/// <summary>A single worker's latest availability snapshot.</summary>
public sealed record WorkerStatus
{
    /// <summary>Stable worker type name (e.g. "RlsHealthWorker").</summary>
    public required string Name { get; init; }

    public WorkerState State { get; init; }
    public string Detail { get; init; } = "";
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? LastReportAtUtc { get; init; }
    public DateTime? LastRunAtUtc { get; init; }
    public DateTime? LastSuccessAtUtc { get; init; }
    public string LastError { get; init; } = "";
    public DateTime? LastErrorAtUtc { get; init; }
    public long RunCount { get; init; }
    public long ErrorCount { get; init; }
    /// <summary>Most recent operator control action (pause/resume), if any.</summary>
    public string? LastControlAction { get; init; } = "";
    public DateTime? LastControlAtUtc { get; init; }
    public string? LastControlBy { get; init; } = "";
    /// <summary>True when the worker exposes a cooperative pause/resume signal.</summary>
    public bool IsControllable { get; init; }
}

/// <summary>Registry of worker availability.</summary>
public interface IWorkerStatusRegistry
{
    /// <summary>Raised after a worker's status has been updated.</summary>
    event Action<WorkerStatusChange>? Changed;

    /// <summary>
    /// Registers the given workers so they appear (as <see cref="WorkerState.Unknown"/>) from the first
    /// snapshot rather than only after their first report.
    /// </summary>
    void PreRegister(IEnumerable<string> names);

    /// <summary>Record a state transition. Repeated reports with the same state+detail are a no-op.</summary>
    void Report(string name, WorkerState state, string detail = "");

    /// <summary>Record a loop-body run outcome for a worker that may have no explicit transitions (e.g. pollers).
    /// Success → also re-marks the worker <see cref="WorkerState.Running"/> (auto-recovery from Degraded).</summary>
    void RecordRun(string name, string? error = null);

    /// <summary>Register the control signal for a pausable worker.</summary>
    void RegisterControl(string name, WorkerControlSignal signal);

    /// <summary>Pause or resume a worker's processing via its registered control signal. Returns false
    /// when the worker is unknown or has no control signal registered.</summary>
    bool SetPaused(string name, bool paused, string actor);

    /// <summary>Snapshot of all known workers, sorted by <see cref="WorkerStatus.Name"/>.</summary>
    IReadOnlyList<WorkerStatus> Snapshot();
}

/// <summary>Default in-memory, thread-safe <see cref="IWorkerStatusRegistry"/>; raises <see cref="Changed"/> on real transitions.</summary>
public sealed class WorkerStatusRegistry : IWorkerStatusRegistry
{
    // Ordinal (not ordinal-ignore-case) to avoid accidental collisions between e.g. Foo vs foo.
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public event Action<WorkerStatusChange>? Changed;

    /// <inheritdoc />
    public void PreRegister(IEnumerable<string> names)
    {
        // TryAdd leaves an existing entry untouched, so duplicate names or a worker that has
        // already reported keep their current status.
        foreach (var name in names)
        {
            // Created as Unknown; the first Report sets the actual state.
            _entries.TryAdd(name, new Entry(new WorkerStatus { Name = name }));
        }
    }

    /// <summary>
    /// Report, RecordRun and RegisterControl create entries on demand, while SetPaused never does.
    /// </summary>
    private Entry GetOrCreate(string name) => _entries.GetOrAdd(name, _ => new Entry(new WorkerStatus { Name = name }));

    /// <inheritdoc />
    public void Report(string name, WorkerState state, string detail = "")
    {
        // Blank names return early, so no entry is created for them.
        if (string.IsNullOrWhiteSpace(name)) return;
        var entry = GetOrCreate(name);
        // Locking the entry serialises writers for one worker while other workers update
        // independently; the status record is always replaced, never mutated.
        lock (entry)
        {
            var before = entry.Status;
            // A repeat of the same state and detail returns here, so no timestamp moves and
            // Changed is not raised.
            if (before.State == state && before.Detail == detail) return;

            entry.Status = before with
            {
                State = state,
                Detail = detail,
                StartedAtUtc = state == WorkerState.Starting ? DateTime.UtcNow : before.StartedAtUtc,
                LastReportAtUtc = DateTime.UtcNow
            };
            // Handlers run synchronously on the reporting thread while this entry's lock is held.
            Changed?.Invoke(new WorkerStatusChange(before, entry.Status));
        }
    }

    /// <inheritdoc />
    public void RecordRun(string name, string? error = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var entry = GetOrCreate(name);
        lock (entry)
        {
            var before = entry.Status;
            var now = DateTime.UtcNow;
            // Unlike Report, every call raises Changed, even when the state stays the same. For
            // example, a Degraded worker with RunCount 4 that runs successfully becomes Running
            // with RunCount 5, and its ErrorCount is left unchanged.
            WorkerStatus after = error is null
                ? before with
                {
                    // A healthy run after Degraded re-marks the worker as Running (auto-recovery).
                    State = before.State == WorkerState.Degraded || before.State == WorkerState.Unknown ? WorkerState.Running : before.State,
                    LastRunAtUtc = now, LastSuccessAtUtc = now, LastReportAtUtc = now,
                    RunCount = before.RunCount + 1
                }
                : before with
                {
                    State = before.State == WorkerState.Paused ? before.State : WorkerState.Degraded,
                    LastRunAtUtc = now, LastError = error, LastErrorAtUtc = now, LastReportAtUtc = now,
                    RunCount = before.RunCount + 1, ErrorCount = before.ErrorCount + 1
                };
            entry.Status = after;
            Changed?.Invoke(new WorkerStatusChange(before, after));
        }
    }

    /// <inheritdoc />
    public void RegisterControl(string name, WorkerControlSignal signal)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var entry = GetOrCreate(name);
        lock (entry)
        {
            // Registering again replaces the earlier signal.
            entry.Control = signal;
            // Reflect controllability in the snapshot without a state transition.
            entry.Status = entry.Status with { IsControllable = true };
        }
    }

    /// <inheritdoc />
    public bool SetPaused(string name, bool paused, string actor)
    {
        // Returns false for a name never seen or for a worker without a control signal, and in
        // that case no entry is created.
        if (!_entries.TryGetValue(name, out var entry) || entry.Control is null) return false;
        lock (entry)
        {
            var before = entry.Status;
            // The signal is invoked inside the lock and before the status is rewritten.
            if (paused) entry.Control.Pause(); else entry.Control.Resume();
            entry.Status = before with
            {
                State = paused ? WorkerState.Paused : WorkerState.Running,
                LastControlAction = paused ? "pause" : "resume",
                LastControlAtUtc = DateTime.UtcNow,
                LastControlBy = actor,
                LastReportAtUtc = DateTime.UtcNow
            };
            // Changed is raised even when the worker was already in the requested state.
            Changed?.Invoke(new WorkerStatusChange(before, entry.Status));
        }
        return true;
    }

    /// <inheritdoc />
    public IReadOnlyList<WorkerStatus> Snapshot()
        => _entries.Values.Select(e => { lock (e) { return e.Status; } })
            .OrderBy(s => s.Name, StringComparer.Ordinal).ToList();

    /// <summary>Per-worker mutable holder with the latest status and (optional) operator control.</summary>
    private sealed class Entry
    {
        public Entry(WorkerStatus status) { Status = status; }
        /// <summary>
        /// Replaced as a whole under lock(entry), so readers always get one complete immutable
        /// record.
        /// </summary>
        public WorkerStatus Status;
        public WorkerControlSignal? Control;
    }
}

/// <summary>An old→new worker status transition carried by <see cref="WorkerStatusRegistry.Changed"/>.</summary>
public sealed record WorkerStatusChange(WorkerStatus Before, WorkerStatus After);
