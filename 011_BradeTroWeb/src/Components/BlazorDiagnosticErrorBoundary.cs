/*
 * Catches render exceptions from the content it wraps. Besides the base error handling, it builds
 * a one-line diagnostic summary of the current URI, the NavigationManager runtime type and its
 * private initialized flag, whether the injected IServiceProvider is the root provider, and the
 * exception type and message. Each probe runs in its own try block with fallback text, so a
 * failing probe changes only its own field. The summary goes to the logger along with the
 * exception, and to an append-only file together with a timestamp and the stack trace.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BradeTro.Web.Components;

/// <summary>
/// Diagnostic wrapper around ErrorBoundary. Captures NavigationManager state and the
/// DI scope of the injected service provider on every render exception and writes
/// them to the log and to a file.
/// </summary>
public class BlazorDiagnosticErrorBoundary : ErrorBoundary
{
    [Inject] private ILogger<BlazorDiagnosticErrorBoundary> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Renders ChildContent until an error is caught, then the base error UI (ErrorContent).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (CurrentException is null)
        {
            builder.AddContent(0, ChildContent);
        }
        else
        {
            base.BuildRenderTree(builder);
        }
    }

    protected override Task OnErrorAsync(Exception exception)
    {
        // Fire the base logger first so existing behaviour is preserved.
        var result = base.OnErrorAsync(exception);

        var route = "(unreadable)";
        // Reading Uri can throw before the manager is initialized, and any failure leaves the text
        // as (unreadable).
        try { route = Nav?.Uri ?? "(null)"; } catch { }

        string navTypeName;
        bool navInitialized;
        string diScope;
        try
        {
            navTypeName = Nav?.GetType().FullName ?? "(null)";
            // Backing field _initialized is internal but may not be accessible in a given
            // ASP.NET version. Guard the reflection so the boundary still works if it's removed.
            var initializedField = typeof(NavigationManager).GetField(
                "_initialized",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            object? navBox = initializedField?.GetValue(Nav);
            // This is false both when the flag is false and when the field is absent, because
            // GetValue is then skipped and navBox stays null.
            navInitialized = navBox is bool navInitializedBool && navInitializedBool;
        }
        catch
        {
            navTypeName = "(unreadable)";
            navInitialized = false;
        }

        diScope = "unknown";
        try
        {
            // Is the injected provider the root provider or a scoped/captured one?
            var t = Services.GetType();
            var rootProvider = t.GetProperty("RootProvider", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                ?.GetValue(Services) as IServiceProvider;
            // The result is root only when the runtime type has a public RootProvider property
            // that returns this same instance. A missing property also yields scoped-or-captured.
            diScope = rootProvider is not null && ReferenceEquals(rootProvider, Services)
                ? "root"
                : "scoped-or-captured";
        }
        catch { diScope = "unreadable"; }

        var summary = $"NavType={navTypeName} " +
                      $"NavInitialized={navInitialized} " +
                      $"DiScope={diScope} " +
                      $"Route={route} " +
                      $"ExType={exception.GetType().FullName} " +
                      $"ExMessage={exception.Message}";

        Logger.LogError(exception, "BlazorErrorBoundary: unhandled render error. {Diag}", summary);

        // Also drop a minimal file line in /data/melnevex/logs so an operator who
        // can't read journald (container runtime filters) can still see it.
        try
        {
            var dataDir = Environment.GetEnvironmentVariable("MelneVex__DataPath") ?? "/data/melnevex";
            var logsDir = Path.Combine(dataDir, "logs");
            Directory.CreateDirectory(logsDir);
            var file = Path.Combine(logsDir, "blazor-render-errors.log");
            using var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var sw = new StreamWriter(fs, System.Text.Encoding.UTF8) { AutoFlush = true };
            // The timestamp is round-trip ISO 8601 in UTC, and newlines in the stack become |,
            // which keeps each error on one tab-separated line. AutoFlush sends the line to disk
            // at once, and FileShare.ReadWrite allows other handles to read the file meanwhile.
            sw.WriteLine($"{DateTimeOffset.UtcNow:O}\t{summary}\t" +
                         $"Stack={exception.StackTrace?.Replace('\n', '|')}");
        }
        catch { /* never let diagnostic logging break the boundary */ }

        // Returns the base task, so the caller awaits the base handling after the diagnostics
        // above have already run.
        return result;
    }
}
