/*
 * Shows the embedded control-plane database that is about to be migrated and lets the operator
 * download a copy of it first. On entry, the step fetches the setup status once and caches the
 * backend info on the shared wizard state. The step is valid only when that backend reports type
 * sqlite. The render tree is built by hand and reads State on every render, so each change to
 * State shows up the next time the step draws. The download fetches the raw file, turns it into a
 * base64 data URL and clicks a temporary anchor through JS interop, then records the file name and
 * size on State. Errors are logged and reported through ErrorHandler, and finally blocks always
 * reset the Downloading and LoadingBackend flags.
 */
using System.Text.Json;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Infrastructure.Wizard;

/// <summary>
/// Wizard step 1 for the "promote to PostgreSQL" flow.
///
/// Shows the operator:
/// 1. CURRENT backend (type, file, size, configured time) so they know exactly what's being migrated
/// 2. "Download SQLite backup" button - hits /api/setup/dump-sqlite and hands
///    the raw .db file to the browser as a download, so the operator has a
///    way back if something goes wrong.
/// 3. Reminder hint about how to use the downloaded file for restore later.
/// </summary>
public class BackupStep : ComponentBase, IWizardStep
{
    /// <summary>
    /// State is the wizard-wide object this step reads and writes. CurrentBackend, SqliteFileSize,
    /// LastError, the Downloading and LoadingBackend flags and the downloaded file's name and size
    /// all live there, so they survive re-renders and any code holding the same instance can read
    /// them.
    /// </summary>
    [Parameter, EditorRequired] public PromotePostgresWizardState State { get; set; } = null!;
    [Parameter] public ILocalizationService? Loc { get; set; }

    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private ILogger<BackupStep> Logger { get; set; } = null!;

    /// <summary>
    /// Title and Description are fixed English strings, unlike the body text, which is looked up
    /// through Loc.
    /// </summary>
    public string Title => "Backup";
    public string Description => "Save the current SQLite control plane";

    /// <summary>
    /// Valid only when backend info has been loaded and its BackendType matches "sqlite" ignoring
    /// case: "SQLite" passes, while a null backend or "postgres" fails.
    /// </summary>
    public bool IsValid => State.CurrentBackend != null
                           && string.Equals(State.CurrentBackend.BackendType, "sqlite", StringComparison.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers given to the builder are fixed literals that rise through the
        // source, because the diff matches frames by them. A new element needs its own unused
        // number rather than one computed at runtime.
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 4);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(page =>
        {
            // Warning banner
            page.OpenComponent<MudAlert>(3);
            page.AddComponentParameter(4, "Severity", Severity.Warning);
            page.AddComponentParameter(5, "Class", "w-100");
            page.AddAttribute(6, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudStack>(7);
                alert.AddComponentParameter(8, "Spacing", 1);
                alert.AddAttribute(9, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(10);
                    stack.AddComponentParameter(11, "Typo", Typo.body1);
                    stack.AddComponentParameter(12, "Style", "font-weight:600;");
                    stack.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, Loc["PromoteBackupWarn"])));
                    stack.CloseComponent();
                    stack.AddMarkupContent(15, "\n            ");
                    stack.OpenComponent<MudText>(16);
                    stack.AddComponentParameter(17, "Typo", Typo.body2);
                    stack.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, Loc["PromoteBackupWarnDesc"])));
                    stack.CloseComponent();
                }));
                alert.CloseComponent();
            }));
            page.CloseComponent();
            page.AddMarkupContent(20, "\n\n    ");

            // Current source
            page.OpenComponent<MudPaper>(21);
            page.AddComponentParameter(22, "Class", "pa-4");
            page.AddComponentParameter(23, "Elevation", 1);
            page.AddAttribute(24, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(25);
                paper.AddComponentParameter(26, "Spacing", 2);
                paper.AddAttribute(27, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(28);
                    stack.AddComponentParameter(29, "Typo", Typo.h6);
                    stack.AddAttribute(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, Loc["PromoteCurrentSource"])));
                    stack.CloseComponent();
                    stack.AddMarkupContent(32, "\n            ");
                    stack.OpenComponent<MudStack>(33);
                    stack.AddComponentParameter(34, "Spacing", 1);
                    stack.AddAttribute(35, "ChildContent", (RenderFragment)(fields =>
                    {
                        // Type
                        fields.OpenComponent<MudStack>(36);
                        fields.AddComponentParameter(37, "Row", true);
                        fields.AddComponentParameter(38, "Spacing", 2);
                        fields.AddAttribute(39, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<MudText>(40);
                            row.AddComponentParameter(41, "Style", "min-width:140px;font-weight:500;");
                            row.AddAttribute(42, "ChildContent", (RenderFragment)(text =>
                            {
                                text.AddContent(43, Loc["PromoteFieldType"]);
                                text.AddContent(44, ":");
                            }));
                            row.CloseComponent();
                            row.AddMarkupContent(45, "\n                    ");
                            row.OpenComponent<MudChip<string>>(46);
                            row.AddComponentParameter(47, "Size", (Size?)Size.Small);
                            row.AddComponentParameter(48, "Color", (Color?)Color.Info);
                            // The chip text is fixed and is not read from State.CurrentBackend.
                            row.AddAttribute(49, "ChildContent", (RenderFragment)(chip => chip.AddContent(50, "SQLite (embedded)")));
                            row.CloseComponent();
                        }));
                        fields.CloseComponent();
                        fields.AddMarkupContent(51, "\n                ");

                        // File
                        fields.OpenComponent<MudStack>(52);
                        fields.AddComponentParameter(53, "Row", true);
                        fields.AddComponentParameter(54, "Spacing", 2);
                        fields.AddAttribute(55, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<MudText>(56);
                            row.AddComponentParameter(57, "Style", "min-width:140px;font-weight:500;");
                            row.AddAttribute(58, "ChildContent", (RenderFragment)(text =>
                            {
                                text.AddContent(59, Loc["PromoteFieldFile"]);
                                text.AddContent(60, ":");
                            }));
                            row.CloseComponent();
                            row.AddMarkupContent(61, "\n                    ");
                            row.OpenElement(62, "code");
                            // When no backend info has been loaded, the path is null and the code
                            // element renders empty.
                            row.AddContent(63, State.CurrentBackend?.SqlitePath);
                            row.CloseElement();
                        }));
                        fields.CloseComponent();
                        fields.AddMarkupContent(64, "\n                ");

                        // Size
                        fields.OpenComponent<MudStack>(65);
                        fields.AddComponentParameter(66, "Row", true);
                        fields.AddComponentParameter(67, "Spacing", 2);
                        fields.AddAttribute(68, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<MudText>(69);
                            row.AddComponentParameter(70, "Style", "min-width:140px;font-weight:500;");
                            row.AddAttribute(71, "ChildContent", (RenderFragment)(text =>
                            {
                                text.AddContent(72, Loc["PromoteFieldSize"]);
                                text.AddContent(73, ":");
                            }));
                            row.CloseComponent();
                            row.AddMarkupContent(74, "\n                    ");
                            row.OpenElement(75, "span");
                            // SqliteFileSize holds a display message set by
                            // LoadCurrentBackendAsync, not a byte count.
                            row.AddContent(76, State.SqliteFileSize);
                            row.CloseElement();
                        }));
                        fields.CloseComponent();
                        fields.AddMarkupContent(77, "\n                ");

                        // Configured
                        fields.OpenComponent<MudStack>(78);
                        fields.AddComponentParameter(79, "Row", true);
                        fields.AddComponentParameter(80, "Spacing", 2);
                        // RenderConfiguredRow draws the Configured row using sequence numbers 82
                        // to 89, which keeps the numbering unique and ascending between 81 here
                        // and 90 below.
                        fields.AddAttribute(81, "ChildContent", (RenderFragment)RenderConfiguredRow);
                        fields.CloseComponent();
                    }));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            page.CloseComponent();
            page.AddMarkupContent(90, "\n\n    ");

            // Restore hint
            page.OpenComponent<MudPaper>(91);
            page.AddComponentParameter(92, "Class", "pa-4");
            page.AddComponentParameter(93, "Elevation", 1);
            page.AddComponentParameter(94, "Style", "background:rgba(0,0,0,0.05);");
            page.AddAttribute(95, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(96);
                paper.AddComponentParameter(97, "Spacing", 2);
                paper.AddAttribute(98, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(99);
                    stack.AddComponentParameter(100, "Typo", Typo.subtitle1);
                    stack.AddComponentParameter(101, "Style", "font-weight:600;");
                    stack.AddAttribute(102, "ChildContent", (RenderFragment)(text => text.AddContent(103, Loc["PromoteRestoreHint"])));
                    stack.CloseComponent();
                    stack.AddMarkupContent(104, "\n            ");
                    stack.OpenElement(105, "code");
                    stack.AddAttribute(106, "style", "display:block;white-space:pre-wrap;font-size:12px;");
                    stack.AddContent(107, Loc["PromoteRestoreHintCmd"]);
                    stack.CloseElement();
                }));
                paper.CloseComponent();
            }));
            page.CloseComponent();
            page.AddMarkupContent(108, "\n\n    ");

            // Download button
            page.OpenComponent<MudButton>(109);
            page.AddComponentParameter(110, "Variant", Variant.Filled);
            page.AddComponentParameter(111, "Color", Color.Warning);
            page.AddComponentParameter(112, "Size", Size.Large);
            page.AddComponentParameter(113, "FullWidth", true);
            page.AddComponentParameter(114, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>");
            // Because the callback targets this component, ComponentBase re-renders when the
            // handler first awaits and again when it finishes. That is how the spinner appears
            // during the fetch and the normal label comes back afterwards.
            page.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadBackupAsync));
            // Disabling the button while Downloading is set blocks a second click in the browser;
            // DownloadBackupAsync also checks the flag itself.
            page.AddComponentParameter(116, "Disabled", State.Downloading);
            page.AddAttribute(117, "ChildContent", (RenderFragment)(button =>
            {
                // While a download runs, the spinner and the downloading label replace the normal
                // label, and the return skips the default span below.
                if (State.Downloading)
                {
                    button.OpenComponent<MudProgressCircular>(118);
                    button.AddComponentParameter(119, "Size", Size.Small);
                    button.AddComponentParameter(120, "Indeterminate", true);
                    button.AddComponentParameter(121, "Class", "mr-2");
                    button.CloseComponent();
                    button.AddMarkupContent(122, "\n            ");
                    button.OpenElement(123, "span");
                    button.AddContent(124, Loc["PromoteDownloading"]);
                    button.CloseElement();
                    return;
                }
                button.OpenElement(125, "span");
                button.AddContent(126, Loc["PromoteDownloadBackup"]);
                button.CloseElement();
            }));
            page.CloseComponent();

            // The error alert renders only when State.LastError holds text. Closing it calls
            // ClearError, and because the callback targets this component the step re-renders and
            // the alert disappears.
            if (!string.IsNullOrEmpty(State.LastError))
            {
                page.OpenComponent<MudAlert>(127);
                page.AddComponentParameter(128, "Severity", Severity.Error);
                page.AddComponentParameter(129, "Dense", true);
                page.AddComponentParameter(130, "ShowCloseIcon", true);
                page.AddComponentParameter(131, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => State.ClearError()));
                page.AddAttribute(132, "ChildContent", (RenderFragment)(alert => alert.AddContent(133, State.LastError)));
                page.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderConfiguredRow(RenderTreeBuilder row)
    {
        row.OpenComponent<MudText>(82);
        row.AddComponentParameter(83, "Style", "min-width:140px;font-weight:500;");
        row.AddAttribute(84, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(85, Loc["PromoteFieldConfigured"]);
            text.AddContent(86, ":");
        }));
        row.CloseComponent();
        row.AddMarkupContent(87, "\n                    ");
        row.OpenElement(88, "span");
        // When no backend is loaded, the null-conditional makes the whole expression null, which
        // renders nothing. Otherwise AppliedAt is converted to the local time of the running
        // process and shown with a 24-hour clock, for example 14:05 after the date.
        row.AddContent(89, State.CurrentBackend?.AppliedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
        row.CloseElement();
    }

    public async Task<bool> OnEnterAsync()
    {
        // Backend info is fetched only once per wizard state, and re-entering the step reuses the
        // cached value. The method returns false when loading left CurrentBackend null, for
        // example after a non-success status or an exception.
        if (State.CurrentBackend != null) return true;
        await LoadCurrentBackendAsync();
        return State.CurrentBackend != null;
    }

    public Task<bool> OnLeaveAsync()
    {
        // Nothing to do - the backup itself is operator-initiated via the
        // Download button. Leaving the step doesn't trigger another dump.
        return Task.FromResult(true);
    }

    public Task<bool> ValidateAsync() => Task.FromResult(IsValid);

    private async Task LoadCurrentBackendAsync()
    {
        // LoadingBackend brackets the request, and the finally block always resets it, even when
        // the call times out or throws.
        State.LoadingBackend = true;
        State.ClearError();
        try
        {
            // The five-second token covers both the request and the JSON read. On timeout the
            // cancellation exception lands in the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var resp = await Http.GetAsync("/api/setup/status", cts.Token);
            if (resp.IsSuccessStatusCode)
            {
                // ReadFromJsonAsync uses the web serializer defaults, so a camelCase
                // controlPlaneBackend property maps onto StatusResponse. A null body or a missing
                // property leaves CurrentBackend null.
                var dto = await resp.Content.ReadFromJsonAsync<StatusResponse>(cts.Token);
                State.CurrentBackend = dto?.ControlPlaneBackend;
                // File size isn't in the status response. The download step
                // reports actual bytes after the fact.
                State.SqliteFileSize = State.CurrentBackend?.SqlitePath != null ? "(see filesystem - download the backup for size)" : "(unknown)";
            }
            else
            {
                // A non-success status is only logged and nothing is reported to the operator.
                // CurrentBackend keeps its earlier value, so on a first entry it stays null and
                // OnEnterAsync returns false.
                Logger.LogWarning("[BackupStep] /api/setup/status returned {Status}", (int)resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[BackupStep] LoadCurrentBackendAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // Exceptions, including the timeout, are logged with their type and message and also
            // passed to ErrorHandler so the operator is told.
            ErrorHandler.Report("Could not load current backend info", "BackupStep.LoadCurrentBackendAsync", ex: ex);
        }
        finally
        {
            State.LoadingBackend = false;
        }
    }

    /// <summary>Download the raw SQLite file via /api/setup/dump-sqlite + trigger browser download.</summary>
    private async Task DownloadBackupAsync()
    {
        // Guards against a second concurrent download. The finally block clears the flag, so a
        // failed attempt can be retried.
        if (State.Downloading) return;
        State.Downloading = true;
        State.ClearError();

        try
        {
            // One 30-second token bounds both the request and the byte read, a longer limit than
            // the five seconds allowed for the status call.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var response = await Http.GetAsync("/api/setup/dump-sqlite", cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                // On a failure status, the response body is read as text and included in the
                // report. The early return still runs the finally block.
                var body = await response.Content.ReadAsStringAsync();
                ErrorHandler.Report("Download failed", "BackupStep.DownloadBackupAsync",
                    $"HTTP {(int)response.StatusCode}: {body}");
                return;
            }

            // The whole file is held in memory here, and again as a base64 string below.
            var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token);
            // Uses the Content-Disposition file name from the response with surrounding quotes
            // trimmed. Without one, the name is built from the current UTC time in the form
            // melnevex-controlplane-yyyyMMdd-HHmmss.db.
            var filename = response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? $"melnevex-controlplane-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db";

            // Hand the bytes to the browser as a data-URL download.
            var base64 = Convert.ToBase64String(bytes);
            // Base64 grows the payload by a third: a 3,000,000-byte file becomes a
            // 4,000,000-character string inside the data URL.
            var dataUrl = $"data:application/x-sqlite3;base64,{base64}";

            // JsonSerializer.Serialize wraps the data URL and file name as quoted, escaped JSON
            // string literals that are also valid JavaScript, so a quote in the name cannot end
            // the string early. The script adds a temporary anchor, clicks it to start the browser
            // download and removes it.
            await JS.InvokeVoidAsync("eval",
                $"var a = document.createElement('a'); a.href = {JsonSerializer.Serialize(dataUrl)}; a.download = {JsonSerializer.Serialize(filename)}; document.body.appendChild(a); a.click(); a.remove();");

            // The name and byte count are recorded on State only after the download script has
            // returned without throwing.
            State.DownloadedFileName = filename;
            State.DownloadedBytes = bytes.Length;
            // KB uses integer division: 1,572,864 bytes shows as 1536 KB, and a file under 1024
            // bytes shows as 0 KB.
            Snackbar.Add($"Downloaded {filename} ({(bytes.Length / 1024)} KB)", Severity.Success);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[BackupStep] DownloadBackupAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Download failed", "BackupStep.DownloadBackupAsync", ex: ex);
        }
        finally
        {
            State.Downloading = false;
        }
    }

    /// <summary>
    /// Maps only the ControlPlaneBackend part of the status response; any other properties in the
    /// JSON are ignored during deserialization.
    /// </summary>
    private class StatusResponse
    {
        public ControlPlaneBackendInfo? ControlPlaneBackend { get; set; }
    }
}
