/*
 * Repeatedly reads a container's startup contract through the injected reader, and stops at the
 * first Ready or Failed verdict, when the watchdog deadline passes, or when the token is
 * cancelled. Each poll's verdict decides whether to return at once. A read that throws is logged
 * and retried on the next poll, so the exception never escapes. Every exit builds one
 * ContractVerificationResult with the outcome, poll count, elapsed time and last successful read,
 * so callers branch on Outcome instead of catching errors.
 */
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Polls the startup contract of a container until it reaches READY,
/// fails, or a watchdog window elapses.
///
/// The verifier never throws for runtime conditions — every code path
/// collapses to a single <see cref="ContractVerificationResult"/>.
/// </summary>
public sealed class AppContractVerifier
{
    private readonly StartupContractReader _reader;
    private readonly ILogger<AppContractVerifier> _logger;

    public AppContractVerifier(StartupContractReader reader, ILogger<AppContractVerifier> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    /// <summary>
    /// Polls until the contract is terminal or the watchdog fires.
    /// </summary>
    public async Task<ContractVerificationResult> VerifyAsync(
        string containerName,
        TimeSpan? maxWait = null,
        TimeSpan? pollInterval = null,
        CancellationToken ct = default)
    {
        // The defaults give a 60-second window polled every 2 seconds, which is about 30 polls
        // when reads return quickly. Slower reads lower that count, because each delay starts only
        // after its read finishes.
        var watchdog = maxWait ?? TimeSpan.FromSeconds(60);
        var interval = pollInterval ?? TimeSpan.FromSeconds(2);

        // The deadline is fixed once from UTC wall-clock time. Later, deadline minus watchdog
        // recovers this start time for computing Elapsed.
        var deadline = DateTime.UtcNow + watchdog;
        var attempts = 0;
        // Holds the most recent read that returned, and stays null until one does. A poll that
        // throws leaves the previous value in place.
        ContractReadResult? last = null;

        _logger.LogInformation(
            "AppContractVerifier: watching {Container} for up to {Max}s",
            containerName, (int)watchdog.TotalSeconds);

        // The check runs only before each read, so a read that starts just before the deadline is
        // still awaited along with its delay. The total wait can therefore exceed the window by up
        // to one read and one interval.
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            attempts++;

            try
            {
                last = await _reader.ReadAsync(containerName, ct);

                if (last.Verdict == ContractVerdict.Ready)
                {
                    // Elapsed runs from the recovered start time to the read's own timestamp. For
                    // example, a read stamped 7.5s after start reports 7.5s, whatever the current
                    // time is.
                    _logger.LogInformation(
                        "AppContractVerifier: {Container} reached ready in {Attempts} polls ({Elapsed:F1}s)",
                        containerName, attempts, (last.ReadAt - (deadline - watchdog)).TotalSeconds);
                    return new ContractVerificationResult
                    {
                        ContainerName = containerName,
                        Outcome = ContractVerificationOutcome.Ready,
                        FinalVerdict = last.Verdict,
                        Reason = last.GetUserFacingReason(),
                        Polls = attempts,
                        Elapsed = last.ReadAt - (deadline - watchdog),
                        FinalRead = last,
                    };
                }

                // Failed is terminal just like Ready: polling stops and the reader's reason is
                // passed on unchanged.
                if (last.Verdict == ContractVerdict.Failed)
                {
                    _logger.LogWarning(
                        "AppContractVerifier: {Container} reported FAILED in {Attempts} polls. Reason: {Reason}",
                        containerName, attempts, last.GetUserFacingReason());
                    return new ContractVerificationResult
                    {
                        ContainerName = containerName,
                        Outcome = ContractVerificationOutcome.Failed,
                        FinalVerdict = last.Verdict,
                        Reason = last.GetUserFacingReason(),
                        Polls = attempts,
                        Elapsed = last.ReadAt - (deadline - watchdog),
                        FinalRead = last,
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception from the read is swallowed here, including a cancellation raised
                // inside it. The loop condition then decides whether polling continues.
                _logger.LogDebug(ex, "AppContractVerifier: poll {Attempts} for {Container} threw, continuing", attempts, containerName);
            }

            try
            {
                // A cancellation during the wait breaks out to the timeout result instead of
                // throwing.
                await Task.Delay(interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogWarning(
            "AppContractVerifier: {Container} did not reach a terminal state within {Max}s ({Attempts} polls)",
            containerName, (int)watchdog.TotalSeconds, attempts);

        // Reached both when the deadline expires and when the token is cancelled, and both report
        // TimedOut with Elapsed set to the full window. If no read ever succeeded, FinalVerdict
        // falls back to Unknown and Reason to the generic message.
        return new ContractVerificationResult
        {
            ContainerName = containerName,
            Outcome = ContractVerificationOutcome.TimedOut,
            FinalVerdict = last?.Verdict ?? ContractVerdict.Unknown,
            Reason = last?.GetUserFacingReason()
                     ?? "App did not reach a terminal state within the watchdog window. It may still be starting, or it may be stuck on a dependency.",
            Polls = attempts,
            Elapsed = watchdog,
            FinalRead = last,
        };
    }
}

/// <summary>
/// Final outcome of an <see cref="AppContractVerifier.VerifyAsync"/>
/// call.
/// </summary>
public sealed class ContractVerificationResult
{
    public string ContainerName { get; set; } = "";
    public ContractVerificationOutcome Outcome { get; set; }
    public ContractVerdict FinalVerdict { get; set; }
    public string? Reason { get; set; }
    public int Polls { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>
    /// Stamped when the result is constructed, which is the moment the verifier returns it.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public ContractReadResult? FinalRead { get; set; }
}
