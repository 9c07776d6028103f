/*
 * Drives the inline image pull. The operator's text is normalised and handed to the Docker runtime
 * service together with a progress callback and a cancellation token. The outcome is shown by the
 * markup and reported through OnPulled. StartPullAsync resets all progress state, creates one
 * CancellationTokenSource per pull, and always clears the pulling flag and disposes that source in
 * its finally block. ApplyProgress folds progress frames into per-layer byte counts keyed by layer
 * id and recomputes the overall bytes and percentage on every frame. CancelPull and Dispose both
 * cancel through the shared _cts field, which is non-null only while a pull runs.
 */
using MelneVex.Platform.Services.Container;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Shared;

/// <summary>
/// Inline image-pull UI used by the wizards as a fallback when the image is
/// not yet present locally.  Operator types the full registry reference
/// (e.g. <c>postgres:16.6-alpine</c> or
/// <c>docker.io/library/postgres:16.6-alpine</c>) or pastes the
/// <c>docker pull …</c> command verbatim — leading prefix is stripped.
///
/// Streams progress through <see cref="IDockerRuntimeService.PullImageWithProgressAsync"/>
/// and shows an overall byte-weighted percentage. When the operator clicks
/// Pull and the pull succeeds, the reference is passed to the caller via
/// <see cref="OnPulled"/>.
/// </summary>
public partial class ImagePullFromRegistry : ComponentBase, IDisposable
{
    [Inject] private ILogger<ImagePullFromRegistry> Logger { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDockerRuntimeService Docker { get; set; } = default!;

    /// <summary>
    /// Pre-filled reference when the component renders.
    /// </summary>
    [Parameter] public string? InitialReference { get; set; }

    /// <summary>
    /// Fires after a successful pull with the final reference string the
    /// operator entered (normalised — leading <c>docker pull </c> stripped
    /// when verbatim paste was used).
    /// </summary>
    [Parameter] public EventCallback<string> OnPulled { get; set; }

    private string _reference = "";
    /// <summary>
    /// Makes sure a non-blank InitialReference is copied into the field only once, so later
    /// parameter updates don't overwrite what the operator has typed.
    /// </summary>
    private bool _seeded;
    private bool _pulling;
    private CancellationTokenSource? _cts;
    private readonly Dictionary<string, (long current, long total)> _layers = new();

    // Overall progress (byte-weighted across all layers).
    private long _currentBytes;
    private long _totalBytes;
    private double _percent;
    private string _statusLine = "";
    private string? _lastError;
    private string? _pulledRef;

    protected override void OnParametersSet()
    {
        if (!_seeded && !string.IsNullOrWhiteSpace(InitialReference))
        {
            _reference = InitialReference!;
            _seeded = true;
        }
    }

    /// <summary>
    /// Operator clicked Pull. Strips verbatim docker pull prefix, validates,
    /// streams progress, fires OnPulled on success.
    /// </summary>
    private async Task StartPullAsync()
    {
        var reference = NormalizeReference(_reference);
        // If the input normalises to empty, all state stays as it was and the click does nothing.
        if (string.IsNullOrEmpty(reference))
            return;

        // Writes the normalised form back so the field shows exactly what is being pulled.
        _reference = reference;
        _pulling = true;
        _lastError = null;
        _pulledRef = null;
        _layers.Clear();
        _currentBytes = 0;
        _totalBytes = 0;
        _percent = 0;
        _statusLine = "";
        _cts = new CancellationTokenSource();
        StateHasChanged();

        // Kept in a local so that the finally block disposes this pull's own source, even though
        // _cts is set to null there.
        var cancellation = _cts;
        try
        {
            // Each progress frame goes through InvokeAsync, so ApplyProgress and its
            // StateHasChanged run on the component's dispatcher.
            await Docker.PullImageWithProgressAsync(
                reference,
                p => InvokeAsync(() => ApplyProgress(p)),
                cancellation.Token);

            // Once finally clears _pulling, this value and a null _lastError make the markup show
            // the success alert.
            _pulledRef = reference;
            Snackbar.Add(Loc.Format("InstallWizardImagePullSuccess", reference), Severity.Success);
            if (OnPulled.HasDelegate)
                await OnPulled.InvokeAsync(reference);
        }
        catch (OperationCanceledException)
        {
            Logger.LogInformation("[ImagePull] cancelled by operator for {Reference}", reference);
            Snackbar.Add(Loc.Format("InstallWizardImagePullCancelled", reference), Severity.Info);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[ImagePull] pull failed for {Reference}", reference);
            // Stored so the markup keeps showing the error alert until the next pull resets it.
            _lastError = Loc["InstallWizardImagePullFailed"] + ": " + ex.Message;
            Snackbar.Add(_lastError, Severity.Error);
        }
        finally
        {
            _pulling = false;
            _cts = null;
            cancellation.Dispose();
            StateHasChanged();
        }
    }

    private void CancelPull()
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// Reduces the per-layer status frames into a scalar progress so the
    /// overall bar can advance. Overall = sum(currentBytes) / sum(totalBytes)
    /// across layers Docker has reported size for so far. If we have no
    /// byte data yet, we report 0% and surface the status string verbatim.
    /// </summary>
    private void ApplyProgress(ImagePullProgress p)
    {
        // Frames without a layer id only change the status line. A repeated id replaces that
        // layer's earlier counts instead of adding to them.
        if (!string.IsNullOrEmpty(p.LayerId))
            _layers[p.LayerId] = (p.CurrentBytes, p.TotalBytes);

        _currentBytes = _layers.Values.Sum(v => v.current);
        _totalBytes   = _layers.Values.Sum(v => v.total);
        // For example, layers at 30 of 100 MB and 10 of 20 MB give 40/120, which is 33.3%. Min
        // holds the bar at 100 if the reported current bytes exceed the totals.
        _percent = _totalBytes > 0
            ? Math.Min(100d, (double)_currentBytes / _totalBytes * 100d)
            : 0d;
        if (!string.IsNullOrEmpty(p.Status))
            _statusLine = string.IsNullOrEmpty(p.LayerId)
                ? p.Status
                : $"{p.LayerId}: {p.Status}";

        StateHasChanged();
    }

    /// <summary>
    /// Accept both bare references (<c>postgres:16.6-alpine</c>,
    /// <c>docker.io/library/postgres:16.6-alpine</c>) and verbatim
    /// <c>docker pull X</c> / <c>podman pull X</c> paste.
    /// </summary>
    private static string NormalizeReference(string? input)
    {
        var s = (input ?? "").Trim();
        foreach (var prefix in new[] { "docker pull ", "podman pull " })
        {
            // Matching ignores case, and only the first matching prefix is stripped, so " Docker
            // Pull  redis:7 " becomes "redis:7".
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                s = s[prefix.Length..].Trim();
                break;
            }
        }
        return s;
    }

    /// <summary>
    /// Uses 1024-based units with one decimal place: 1536 bytes gives "1.5 KB" and 5242880 gives
    /// "5.0 MB".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 ? $"{bytes} B"
      : bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1} KB"
      : bytes < 1024 * 1024 * 1024 ? $"{bytes / (1024.0 * 1024):F1} MB"
      : $"{bytes / (1024.0 * 1024 * 1024):F1} GB";

    public void Dispose()
    {
        // Cancels a pull that is still running when the component is disposed. The catch covers a
        // source that has already been disposed.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _cts?.Dispose();
        _cts = null;
    }
}
