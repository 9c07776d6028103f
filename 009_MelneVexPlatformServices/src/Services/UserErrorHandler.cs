/*
 * Wraps async work so that any exception is logged through ILogger and turned into a short error
 * message through IUserNotifier instead of reaching the caller. Both RunAsync overloads share the
 * private Log and Show steps, always logging first and notifying second. They differ only in what
 * a failure returns: default(T) or false. Report handles exceptions caught elsewhere, or failures
 * with no exception, in one logging and notifying call.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Centralized exception → user notification + structured logging.
/// Pure C# layer: no compile-time dependency on Blazor or InteractiveAuto.
/// </summary>
public class UserErrorHandler
{
    private readonly IUserNotifier _notifier;
    private readonly ILogger<UserErrorHandler> _logger;

    public UserErrorHandler(IUserNotifier notifier, ILogger<UserErrorHandler> logger)
    {
        _notifier = notifier;
        _logger = logger;
    }

    /// <summary>
    /// Run an async action with uniform error handling. On exception:
    ///   - logs the technical message + stack via ILogger,
    ///   - shows a user toast with the actionable summary,
    ///   - returns default(T).
    /// </summary>
    public async Task<T?> RunAsync<T>(
        Func<Task<T>> action,
        string userMessage,
        string logContext,
        string? detail = null)
    {
        try
        {
            // Awaiting inside the try is what routes asynchronous faults into the catch; returning
            // the task unawaited would let them escape to the caller.
            return await action();
        }
        catch (Exception ex)
        {
            Log(logContext, ex, detail);
            Show(ex, userMessage, detail);
            // A failure looks the same as an action that legitimately returned default, so callers
            // that must tell the two apart need the bool overload.
            return default;
        }
    }

    /// <summary>
    /// Run an async action with uniform error handling, returning success/failure.
    /// </summary>
    public async Task<bool> RunAsync(
        Func<Task> action,
        string userMessage,
        string logContext,
        string? detail = null)
    {
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            Log(logContext, ex, detail);
            Show(ex, userMessage, detail);
            return false;
        }
    }

    /// <summary>
    /// Show an actionable error toast without rethrowing — for cases where the
    /// exception has already been caught elsewhere.
    /// </summary>
    public void Report(string userMessage, string? logContext = null, string? detail = null, Exception? ex = null)
    {
        // With an exception, its message is logged and an absent detail becomes an empty string;
        // without one, userMessage is logged, with detail only when present. logContext falls back
        // to UserError in every branch.
        if (ex != null)
        {
            _logger.LogError(ex, "{Context}: {Message} ({Detail})",
                logContext ?? "UserError", ex.Message, detail ?? "");
        }
        else if (!string.IsNullOrEmpty(detail))
        {
            _logger.LogError("{Context}: {Message} ({Detail})",
                logContext ?? "UserError", userMessage, detail);
        }
        else
        {
            _logger.LogError("{Context}: {Message}",
                logContext ?? "UserError", userMessage);
        }

        // For example, userMessage Save failed with detail writing config gives Save failed:
        // writing config; without detail the message is sent unchanged.
        var msg = string.IsNullOrEmpty(detail) ? userMessage : $"{userMessage}: {detail}";
        _notifier.Error(msg);
    }

    private void Log(string context, Exception ex, string? detail)
    {
        if (!string.IsNullOrEmpty(detail))
        {
            _logger.LogError(ex, "{Context}: {Detail} — {ExType}: {ExMessage}",
                context, detail, ex.GetType().Name, ex.Message);
        }
        else
        {
            _logger.LogError(ex, "{Context}: {ExType}: {ExMessage}",
                context, ex.GetType().Name, ex.Message);
        }
    }

    private void Show(Exception ex, string userMessage, string? detail)
    {
        // OperationCanceledException means the user navigated away mid-op or the
        // transport dropped — give a calm message rather than scaring them with
        // a raw “TaskCanceledException” toast.
        string? techLine;
        // This check also matches TaskCanceledException, which derives from
        // OperationCanceledException, so the exception text is never shown for cancellations.
        if (ex is OperationCanceledException)
        {
            techLine = string.IsNullOrEmpty(detail)
                ? $"{userMessage}: operation cancelled (outcome unknown — please verify)"
                : $"{userMessage}: operation cancelled while {detail} (outcome unknown — please verify)";
        }
        else
        {
            var techMsg = ex.Message ?? ex.GetType().Name;
            // Long exception texts keep their first 200 characters plus an ellipsis, so a
            // 250-character message shows 200 characters followed by ….
            if (techMsg.Length > 200) techMsg = techMsg[..200] + "…";
            techLine = string.IsNullOrEmpty(detail)
                ? $"{userMessage}: {techMsg}"
                : $"{userMessage}: {detail} ({techMsg})";
        }
        _notifier.Error(techLine);
    }
}
