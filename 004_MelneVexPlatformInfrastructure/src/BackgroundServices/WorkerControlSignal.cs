/*
 * Lets a polling loop park until told to go on. Pause installs an unfinished task, Resume
 * completes it and puts back a finished one, and WaitWhilePausedAsync awaits whichever task is
 * current. The flag and the task change together under one lock.
 */
namespace MelneVex.Platform.Infrastructure.BackgroundServices;

/// <summary>
/// Flip-able pause gate for a polling worker loop. Paused → <see cref="WaitWhilePausedAsync"/>
/// returns an un-completed task, so the loop parks on its "sleep" point without disposing the
/// worker or losing its subscription; resume wakes it. Invisible by default: a running,
/// never-paused worker behaves exactly as before.
/// </summary>
public sealed class WorkerControlSignal
{
    private readonly object _lock = new();
    private bool _paused;
    /// <summary>
    /// Starts completed, so a worker that was never paused passes through at once.
    /// </summary>
    private TaskCompletionSource _gate = Completed();

    private static TaskCompletionSource Completed()
    {
        // Continuations run asynchronously, so a parked loop does not resume inside Resume while
        // the lock is held.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        tcs.SetResult();
        return tcs;
    }

    public bool IsPaused { get { lock (_lock) return _paused; } }

    public void Pause()
    {
        lock (_lock)
        {
            // A repeated Pause keeps the existing gate, so waiters already parked stay on the task
            // that Resume will complete.
            if (_paused) return;
            _paused = true;
            _gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        lock (_lock)
        {
            if (!_paused) return;
            _paused = false;
            _gate.TrySetResult();
            _gate = Completed();
        }
    }

    public async Task WaitWhilePausedAsync(CancellationToken ct)
    {
        while (true)
        {
            Task gate;
            // The loop rechecks after each wake-up, so a Pause landing right after a Resume parks
            // the caller again on the new gate. Cancelling ct makes WaitAsync throw.
            lock (_lock) gate = _gate.Task;
            if (!IsPaused) return;
            await gate.WaitAsync(ct);
        }
    }
}
