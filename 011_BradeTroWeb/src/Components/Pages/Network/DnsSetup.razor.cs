/*
 * Renders an admin-only Blazor page that walks a LAN owner through making the platform's wildcard
 * domain resolvable. The whole page is built in C# through BuildRenderTree and small Render*
 * helpers. State lives in private fields: the instructions, status and upstream text loaded from
 * DnsSetupSvc, the latest port-53 detection and release results, the browser DNS check result, and
 * one busy flag per action. Button handlers call the services and update those fields, and the
 * page re-renders because every callback is created with this component as receiver.
 * ReloadInstructions is the single refresh point: it runs at initialisation and after each
 * successful save, and it overwrites any unsaved edits. Each helper opens its own render-tree
 * region, so its sequence numbers can start again at 0.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Network;

// Admin-only page explaining how a client device (laptop, phone, etc.) on the
// same LAN should resolve names ending in the MelneVex wildcard domain.
// Three options are shown:
//
//   A) Configure the LAN router to hand out the MelneVex server's IP as the DNS
//      server. This is the cleanest option because every device on the network
//      automatically picks it up via DHCP.
//
//   B) Configure a specific device directly (PC, Mac, phone) to use the
//      MelneVex server as its DNS.
//
//   C) Manually add a wildcard record to an existing DNS server that already
//      serves the LAN.
//
// The page also lets admins enable / disable the built-in DNS responder, check
// and free port 53, and set the upstream DNS servers.
[Authorize(Policy = "AdminOnly")]
[Route("/network/dns-setup")]
public class DnsSetup : ComponentBase
{
    /// <summary>
    /// Receives full exception details for port-53 and clipboard failures, while the user sees a
    /// shorter message through ErrorHandler or Snackbar.
    /// </summary>
    [Inject] private ILogger<DnsSetup> Logger { get; set; } = null!;

    /// <summary>
    /// Replaced in OnInitialized before the first render, so the initializer only keeps the field
    /// non-null. Supplies WildcardDomain, ServerIp and the three option texts.
    /// </summary>
    private DnsSetupInstructions _instructions = new();
    /// <summary>
    /// Last value read from or saved to configuration, and the one the overview card shows. Typing
    /// in the upstream field does not touch it; only a successful save or a reload does.
    /// </summary>
    private string _upstream = "";
    /// <summary>
    /// Bound to the upstream text field, so it holds unsaved edits. Both save methods send this
    /// draft, not _upstream.
    /// </summary>
    private string _upstreamDraft = "";
    /// <summary>
    /// Both read and written: the responder switch and port field write Enabled and ListenPort
    /// straight into it, so the overview chip shows edits before they are saved. ReloadInstructions
    /// replaces the whole object and drops those edits.
    /// </summary>
    private DnsStatus _status = new();
    /// <summary>
    /// One busy flag per action. Each is set at the start of its handler, reset in finally and
    /// passed as Disabled to its button. _checking is shared by every Test my DNS button, so all of
    /// them disable together.
    /// </summary>
    private bool _checking;
    private bool _savingUpstream;
    private bool _savingDns;
    private bool _checkingPort53;
    private bool _releasingPort53;
    /// <summary>
    /// Turns on the post-save alert in RenderResponder. Nothing here sets it back to false, so once
    /// a responder save succeeds the alert stays for the life of the component.
    /// </summary>
    private bool _dnsSaved;
    /// <summary>
    /// Latest browser check. It is null before any check and while one runs, which hides the result
    /// alert and the result chips.
    /// </summary>
    private DnsCheckResult? _checkResult;
    /// <summary>
    /// Null until Check port 53 succeeds once, which limits RenderPort53 to its heading and button.
    /// It also decides whether the Release button is shown.
    /// </summary>
    private Port53Status? _port53Status;
    /// <summary>
    /// Outcome of the last release attempt. Each new check clears it, so an old release message
    /// never sits beside a fresh detection.
    /// </summary>
    private Port53ReleaseResult? _port53ReleaseResult;

    /// <summary>
    /// Used in two ways: Report shows a caught failure, and RunAsync wraps the save writes,
    /// returning a bool that tells the save methods whether to continue.
    /// </summary>
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    /// <summary>
    /// Carries the browser-side DNS check and the clipboard write. Both calls run in the user's
    /// browser, not on the server.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private SystemConfigService SystemConfig { get; set; } = null!;
    [Inject] private Port53ReleaseService Port53Svc { get; set; } = null!;
    [Inject] private DnsSetupService DnsSetupSvc { get; set; } = null!;

    /// <summary>
    /// Icon constants hold raw SVG child markup for MudBlazor icon parameters. They are shared by
    /// the buttons, list items and tabs below.
    /// </summary>
    private const string CopyIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>";
    private const string NetworkCheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.9 5c-.17 0-.32.09-.41.23l-.07.15-5.18 11.65c-.16.29-.26.61-.26.96 0 1.11.9 2.01 2.01 2.01.96 0 1.77-.68 1.96-1.59l.01-.03L16.4 5.5c0-.28-.22-.5-.5-.5zM1 9l2 2c2.88-2.88 6.79-4.08 10.53-3.62l1.19-2.68C9.89 3.84 4.74 5.27 1 9zm20 2l2-2c-1.64-1.64-3.55-2.82-5.59-3.57l-.53 2.82c1.5.62 2.9 1.53 4.12 2.75zm-4 4l2-2c-.8-.8-1.7-1.42-2.66-1.89l-.55 2.92c.42.27.83.59 1.21.97zM5 13l2 2c1.13-1.13 2.56-1.79 4.03-2l1.28-2.88c-2.63-.08-5.3.87-7.31 2.88z\"/>";
    private const string ChecklistIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M22,7h-9v2h9V7z M22,15h-9v2h9V15z M5.54,11L2,7.46l1.41-1.41l2.12,2.12l4.24-4.24l1.41,1.41L5.54,11z M5.54,19L2,15.46 l1.41-1.41l2.12,2.12l4.24-4.24l1.41,1.41L5.54,19z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string LockOpenIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 17c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zm6-9h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6h1.9c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm0 12H6V10h12v10z\"/>";
    private const string WarningIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";
    private const string RouterIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20.2 5.9l.8-.8C19.6 3.7 17.8 3 16 3s-3.6.7-5 2.1l.8.8C13 4.8 14.5 4.2 16 4.2s3 .6 4.2 1.7zm-.9.8c-.9-.9-2.1-1.4-3.3-1.4s-2.4.5-3.3 1.4l.8.8c.7-.7 1.6-1 2.5-1 .9 0 1.8.3 2.5 1l.8-.8zM19 13h-2V9h-2v4H5c-1.1 0-2 .9-2 2v4c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2v-4c0-1.1-.9-2-2-2zM8 18H6v-2h2v2zm3.5 0h-2v-2h2v2zm3.5 0h-2v-2h2v2z\"/>";
    private const string DevicesIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M4 6h18V4H4c-1.1 0-2 .9-2 2v11H0v3h14v-3H4V6zm19 2h-6c-.55 0-1 .45-1 1v10c0 .55.45 1 1 1h6c.55 0 1-.45 1-1V9c0-.55-.45-1-1-1zm-1 9h-4v-7h4v7z\"/>";
    private const string DnsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
    private const string TagIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20.5,10L21,8h-4l1-4h-2l-1,4h-4l1-4h-2L9,8H5l-0.5,2h4l-1,4h-4L3,16h4l-1,4h2l1-4h4l-1,4h2l1-4h4l0.5-2h-4l1-4H20.5z M13.5,14h-4l1-4h4L13.5,14z\"/></g>";

    /// <summary>
    /// Colours the verify chip in each option tab: green only for a successful check, Warning for
    /// any other finished check (Error included), default before any check. Example: a "network"
    /// failure has Severity.Error in the alert but gives Color.Warning on this chip.
    /// </summary>
    private Color VerifyChipColor => _checkResult switch
    {
        { Severity: Severity.Success } => Color.Success,
        { } => Color.Warning,
        null => Color.Default,
    };
    /// <summary>
    /// Colours the result chip beside each test button, mapping severity one to one. A null result
    /// or any other severity falls to Warning, though RenderTestRow only reads this when a result
    /// exists.
    /// </summary>
    private Color DnsCheckChipColor => _checkResult?.Severity switch
    {
        Severity.Success => Color.Success,
        Severity.Warning => Color.Warning,
        Severity.Error => Color.Error,
        _ => Color.Warning,
    };

    /// <summary>
    /// Runs before the first render, so the instructions, upstream text and status are already
    /// loaded when the page first draws.
    /// </summary>
    protected override void OnInitialized()
    {
        ReloadInstructions();
        _status = DnsSetupSvc.GetStatus();
    }

    /// <summary>
    /// Rebuilds the instructions, rereads the stored upstream list into both _upstream and the
    /// draft, and refetches status. Unsaved upstream text and unsaved switch or port changes are
    /// lost; the Reload button relies on exactly that to discard edits.
    /// </summary>
    private void ReloadInstructions()
    {
        _instructions = DnsSetupSvc.BuildInstructions();
        // A null stored value becomes empty, so the overview's IsNullOrWhiteSpace test shows the
        // system-default chip and the text field starts blank.
        _upstream = DnsSetupSvc.CurrentConfig.UpstreamServers ?? "";
        _upstreamDraft = _upstream;
        _status = DnsSetupSvc.GetStatus();
    }

    /// <summary>
    /// Stores a fresh detection in _port53Status. If detection throws, any earlier detection stays
    /// on screen and the failure is logged and reported. The busy flag is cleared either way.
    /// </summary>
    private async Task CheckPort53()
    {
        _checkingPort53 = true;
        // Hides the previous release outcome before detecting, so it cannot contradict the new
        // status.
        _port53ReleaseResult = null;
        try
        {
            _port53Status = await Port53Svc.DetectAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[DnsSetup] CheckPort53: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Port 53 check failed", logContext: $"{nameof(DnsSetup)}.{nameof(CheckPort53)}", ex: ex);
        }
        finally { _checkingPort53 = false; }
    }

    /// <summary>
    /// Stores the release result so its Message and Instructions render under the status. On
    /// success, detection runs again so the "free" alert replaces the holder list and the Release
    /// button disappears. On failure the in-use detection is kept, so the button stays for another
    /// try.
    /// </summary>
    private async Task ReleasePort53()
    {
        _releasingPort53 = true;
        try
        {
            _port53ReleaseResult = await Port53Svc.ReleaseAsync();
            // Success decides both the snackbar and whether detection is repeated; the result
            // alert in RenderPort53 uses the same flag for its colour.
            if (_port53ReleaseResult.Success)
            {
                Snackbar.Add("Port 53 released. You can now enable the DNS responder above.", Severity.Success);
                // Re-check so the page shows "Port 53 is free".
                _port53Status = await Port53Svc.DetectAsync();
            }
            else
            {
                // The manual steps come from Instructions in the stored result, which RenderPort53
                // shows in a monospace box.
                Snackbar.Add("Could not release port 53 automatically. See instructions below.", Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            // Reached by a failure in the release or in the follow-up detection. In the second
            // case _port53ReleaseResult already holds the success and still renders.
            Logger.LogError(ex, "[DnsSetup] ReleasePort53: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Port 53 release failed", logContext: $"{nameof(DnsSetup)}.{nameof(ReleasePort53)}", ex: ex);
        }
        finally { _releasingPort53 = false; }
    }

    /// <summary>
    /// Persists the switch and port from _status together with the current upstream draft, so
    /// unsaved upstream text is saved here too. If RunAsync returns false, the method returns
    /// early; finally still clears the flag and the edited values stay on screen.
    /// </summary>
    private async Task SaveDnsSettings()
    {
        _savingDns = true;
        try
        {
            var ok = await ErrorHandler.RunAsync(async () =>
            {
                // The null fallback means a draft cleared to null is stored as an empty upstream
                // list.
                SystemConfig.UpdateDnsSettings(_status.Enabled, _status.ListenPort, _upstreamDraft ?? "");
                await System.Threading.Tasks.Task.CompletedTask;
            }, "Failed to save DNS settings", nameof(SaveDnsSettings));
            if (!ok) return;
            // Set only after a successful write. It reveals the saved-settings alert with its own
            // test row.
            _dnsSaved = true;
            // Message choice follows the Enabled value just written, not the previously stored
            // one.
            Snackbar.Add(
                _status.Enabled
                    ? "DNS responder settings saved. Restart the service to apply changes, or wait up to ~30s for automatic reload."
                    : "DNS responder disabled. Changes will take effect after service restart.",
                Severity.Success);
            // Rereads configuration so the page shows what was stored, replacing _status and the
            // draft with saved values.
            ReloadInstructions();
        }
        catch (Exception ex)
        {
            // Shows the raw exception message for anything that escapes RunAsync or the steps
            // after it, such as ReloadInstructions.
            Snackbar.Add($"Failed to save: {ex.Message}", Severity.Error);
        }
        finally { _savingDns = false; }
    }

    /// <summary>
    /// Writes the same three values as SaveDnsSettings, so an unsaved switch or port change is
    /// saved along with the upstream list. On failure the draft stays in the field and _upstream
    /// keeps the old value.
    /// </summary>
    private async Task SaveUpstream()
    {
        _savingUpstream = true;
        try
        {
            var ok = await ErrorHandler.RunAsync(async () =>
            {
                SystemConfig.UpdateDnsSettings(_status.Enabled, _status.ListenPort, _upstreamDraft ?? "");
                await System.Threading.Tasks.Task.CompletedTask;
            }, "Failed to save upstream DNS settings", nameof(SaveUpstream));
            if (!ok) return;
            // Updated before the reload, although ReloadInstructions then overwrites both fields
            // from stored configuration.
            _upstream = _upstreamDraft ?? "";
            Snackbar.Add("Upstream DNS servers updated. Changes take effect after service restart.", Severity.Success);
            // Also refreshes _status, so responder edits made since the last load are replaced by
            // the values just written.
            ReloadInstructions();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to save: {ex.Message}", Severity.Error);
        }
        finally { _savingUpstream = false; }
    }

    /// <summary>
    /// Shared by every Test my DNS button (overview, saved alert, each option tab), and all of them
    /// read the same _checking and _checkResult. The name is resolved in the user's browser and the
    /// outcome is mapped to a DnsCheckResult. A failing interop call becomes a warning result
    /// carrying the exception message and is never rethrown.
    /// </summary>
    private async Task RunDnsCheck()
    {
        _checking = true;
        _checkResult = null;
        // Requests a render so the disabled buttons, the Checking label and the removal of the old
        // result appear while the browser call is pending.
        StateHasChanged();

        try
        {
            // Probes one fixed host under the wildcard domain: WildcardDomain "apps.lan" gives
            // "admin.apps.lan". The result texts in BuildResult name the same "admin." host, so
            // the prefix has to change in both places together.
            var testHost = $"admin.{_instructions.WildcardDomain}";

            // Use the browser (client-side) to resolve, because DNS resolvers
            // inside a Blazor Server WebSocket circuit behave differently from
            // the user's actual browser. This is the only check that actually
            // reflects what real users see.
            var result = await JS.InvokeAsync<DnsJsResult>("dnsCheck.resolve", testHost);
            // The page's scripts must provide dnsCheck.resolve. Its return object is deserialized
            // into DnsJsResult with JSInterop's camel-case JSON, so it should carry resolved,
            // resolvedIp, errorType and error. A null return reaches BuildResult, which treats it
            // as unresolved.
            _checkResult = BuildResult(result);
        }
        catch (Exception ex)
        {
            // Covers a missing or throwing dnsCheck.resolve and any other interop failure. It is
            // shown as a Warning alert titled "Could not run the check".
            _checkResult = new DnsCheckResult
            {
                Severity = Severity.Warning,
                Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>",
                ItemIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>",
                Title = "Could not run the check",
                Message = ex.Message
            };
        }
        finally
        {
            // No explicit render is needed here: the EventCallback that invoked this handler
            // re-renders the page when the task completes.
            _checking = false;
        }
    }

    /// <summary>
    /// The pattern `r is not { Resolved: true }` matches both a null result and Resolved false, so
    /// both go through the error switch. Only "not_found" (Warning, expected before setup) and
    /// "network" (Error) are recognised. Any other or null ErrorType falls to the Unknown result,
    /// which shows r.Error or a fixed fallback.
    /// </summary>
    private DnsCheckResult BuildResult(DnsJsResult? r)
    {
        if (r is not { Resolved: true })
        {
            switch (r?.ErrorType)
            {
                // A missing name is expected until an option is applied, so it gets a Warning and
                // a pointer to the three tabs rather than an Error.
                case "not_found":
                    return new DnsCheckResult
                    {
                        Severity = Severity.Warning,
                        Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>",
                        ItemIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>",
                        Title = "DNS not configured yet",
                        Message = $"Your device cannot resolve admin.{_instructions.WildcardDomain} yet. This is expected before you complete one of the setup options above. After you do, click 'Test my DNS' again.",
                        Details = new[] {
                            "Pick Option A (router), B (per-device), or C (existing DNS) above."
                        }
                    };
                // Used when the test name could not be reached at all; this is the only outcome
                // that produces Severity.Error.
                case "network":
                    return new DnsCheckResult
                    {
                        Severity = Severity.Error,
                        Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>",
                        ItemIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>",
                        Title = "Network error",
                        Message = $"We couldn't reach the test hostname at all. Check that you're on the same LAN as the MelneVex host, and that port 80/443 is not blocked."
                    };
            }
            // Example: ErrorType "timeout" with Error "x" ends here with Message "x". A null r
            // also lands here and gets "No additional information."
            return new DnsCheckResult
            {
                Severity = Severity.Warning,
                Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 17h-2v-2h2v2zm2.07-7.75l-.9.92C13.45 12.9 13 13.5 13 15h-2v-.5c0-1.1.45-2.1 1.17-2.83l1.24-1.26c.37-.36.59-.86.59-1.41 0-1.1-.9-2-2-2s-2 .9-2 2H8c0-2.21 1.79-4 4-4s4 1.79 4 4c0 .88-.36 1.68-.93 2.25z\"/>",
                ItemIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 17h-2v-2h2v2zm2.07-7.75l-.9.92C13.45 12.9 13 13.5 13 15h-2v-.5c0-1.1.45-2.1 1.17-2.83l1.24-1.26c.37-.36.59-.86.59-1.41 0-1.1-.9-2-2-2s-2 .9-2 2H8c0-2.21 1.79-4 4-4s4 1.79 4 4c0 .88-.36 1.68-.93 2.25z\"/>",
                Title = "Unknown result",
                Message = r?.Error ?? "No additional information."
            };
        }
        // Past the guard, r is non-null with Resolved true. A missing ResolvedIp still counts as
        // success and is listed as "(reachable)".
        return new DnsCheckResult
        {
            Severity = Severity.Success,
            Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
            ItemIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>",
            Title = "DNS is working!",
            Message = $"Your resolver successfully resolved the test hostname. Every LAN device on the same network can now reach *.{_instructions.WildcardDomain} addresses.",
            Details = new[]
            {
                $"Test hostname: admin.{_instructions.WildcardDomain}",
                $"Resolved to: {r.ResolvedIp ?? "(reachable)"}"
            }
        };
    }

    /// <summary>
    /// Calls the browser Clipboard API directly through interop. The returned promise rejects when
    /// the browser refuses, for example outside a secure context or without permission, and that
    /// arrives here as an exception. The fallback snackbar repeats the value so it can be copied by
    /// hand.
    /// </summary>
    private async Task CopyToClipboard(string value)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", value);
            Snackbar.Add($"Copied: {value}", Severity.Info);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[DnsSetup] CopyToClipboard: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            Snackbar.Add($"Could not copy to clipboard. Please copy manually: {value}", Severity.Warning);
        }
    }

    /// <summary>
    /// Lays the page out top to bottom: title, intro, overview, responder, port 53, optional check
    /// result, upstream, tabs. Each section gets its own region, so helper sequence numbers never
    /// collide with each other or with the ones here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title comes from the localisation key while most other page text is fixed English.
        builder.AddComponentParameter(1, "ChildContent", TextFragment(Loc["DnsSetupTitle"]));
        builder.CloseComponent();

        builder.OpenRegion(2);
        RenderIntro(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderOverview(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        RenderResponder(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderPort53(builder);
        builder.CloseRegion();

        // Region 6 is emitted only after a check finishes. Fixed region numbers let the diff
        // insert or remove this alert without disturbing the sections after it.
        if (_checkResult != null)
        {
            builder.OpenRegion(6);
            RenderCheckResult(builder, _checkResult);
            builder.CloseRegion();
        }

        builder.OpenRegion(7);
        RenderUpstream(builder);
        builder.CloseRegion();

        builder.OpenRegion(8);
        RenderOptionTabs(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// AddContent escapes the domain and IP, so they render as text even if they contain markup
    /// characters. The b and code elements are the only markup added.
    /// </summary>
    private void RenderIntro(RenderTreeBuilder builder)
    {
        RenderText(builder, 0, TextFragment("DNS Setup for LAN Clients"), Typo.h3, "mb-2");
        RenderText(builder, 1, intro =>
        {
            intro.AddContent(0, "MelneVex owns the wildcard domain ");
            intro.OpenElement(1, "b");
            intro.AddContent(2, _instructions.WildcardDomain);
            intro.CloseElement();
            intro.AddContent(3, " and serves it from ");
            intro.OpenElement(4, "b");
            intro.AddContent(5, _instructions.ServerIp);
            intro.CloseElement();
            intro.AddContent(6, ". For LAN clients (phones, laptops, other servers) to be able to reach ");
            intro.OpenElement(7, "code");
            intro.AddContent(8, "*.");
            intro.AddContent(9, _instructions.WildcardDomain);
            intro.CloseElement();
            intro.AddContent(10, " addresses, your network must be told to ask MelneVex first. Pick the option that fits your network:");
        }, cssClass: "mb-4");
    }

    /// <summary>
    /// Summary card on a 12-column grid: each item is full width on small screens and 3 columns
    /// from md up. Four items share a row and the fifth, the test button, wraps to a second row.
    /// </summary>
    private void RenderOverview(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(2, "Elevation", 2);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudGrid>(0);
            paper.AddComponentParameter(1, "AlignItems", "Center.Center");
            paper.AddComponentParameter(2, "ChildContent", (RenderFragment)(grid =>
            {
                RenderGridItem(grid, 0, 3, item =>
                {
                    RenderText(item, 0, TextFragment("MelneVex server IP"), Typo.overline);
                    // The server IP is shown and copied unchanged.
                    RenderCopyableValue(item, 1, "", _instructions.ServerIp, _instructions.ServerIp);
                });
                RenderGridItem(grid, 1, 3, item =>
                {
                    RenderText(item, 0, TextFragment("Wildcard domain"), Typo.overline);
                    // Shows "*." plus a non-breaking space before the domain, but copies "." +
                    // domain. For WildcardDomain "apps.lan" the card reads "*. apps.lan" and the
                    // clipboard gets ".apps.lan".
                    RenderCopyableValue(item, 1, "*.\u00A0", _instructions.WildcardDomain, "." + _instructions.WildcardDomain);
                });
                RenderGridItem(grid, 2, 3, item =>
                {
                    RenderText(item, 0, TextFragment("Upstream DNS"), Typo.overline);
                    // A blank or whitespace-only saved upstream is shown as the system-default
                    // chip, matching the upstream card's note that blank means system default.
                    if (!string.IsNullOrWhiteSpace(_upstream))
                    {
                        RenderText(item, 1, TextFragment(_upstream), Typo.body2, style: "font-family: monospace;");
                    }
                    else
                    {
                        RenderChip(item, 2, "System default (auto)", Color.Warning);
                    }
                });
                RenderGridItem(grid, 3, 3, item =>
                {
                    RenderText(item, 0, TextFragment("DNS responder"), Typo.overline);
                    // Reflects _status as currently edited, not only as saved, because the
                    // responder switch writes into it directly.
                    if (_status.Enabled)
                    {
                        RenderChip(item, 1, $"Enabled (port {_status.ListenPort})", Color.Success);
                    }
                    else
                    {
                        RenderChip(item, 2, "Disabled", Color.Default);
                    }
                });
                // Disabled is bound to _checking, and while the check runs the label is replaced
                // by a spinner and "Checking...".
                RenderGridItem(grid, 4, 3, item =>
                    RenderButton(item, 0, Variant.Outlined, Color.Primary, Size.Medium, NetworkCheckIcon, Click(RunDnsCheck), _checking, label =>
                    {
                        if (_checking)
                        {
                            label.OpenComponent<MudProgressCircular>(0);
                            label.AddComponentParameter(1, "Class", "ms-n1");
                            label.AddComponentParameter(2, "Size", Size.Small);
                            label.AddComponentParameter(3, "Indeterminate", true);
                            label.CloseComponent();
                            RenderText(label, 4, TextFragment("Checking..."), cssClass: "ms-2");
                        }
                        else
                        {
                            RenderText(label, 5, TextFragment("Test my DNS"));
                        }
                    }));
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Responder card: the switch and port field edit _status in place and the save button persists
    /// them. Below that, the post-save alert and the registered hostname chips appear when their
    /// conditions hold.
    /// </summary>
    private void RenderResponder(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(2, "Elevation", 2);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            RenderText(paper, 0, TextFragment("DNS Responder"), Typo.h5, "mb-2");
            RenderText(paper, 1, intro =>
            {
                intro.AddContent(0, "When enabled, MelneVex binds a DNS port on this host and answers queries for ");
                intro.OpenElement(1, "code");
                intro.AddContent(2, "*.\u00A0");
                intro.AddContent(3, _instructions.WildcardDomain);
                intro.CloseElement();
                intro.AddContent(4, ". Disabled by default because port 53 is privileged and often in use by other DNS services (systemd-resolved, dnsmasq, etc.). Enable it only on the host that should serve LAN DNS, then configure your router or devices to use this host's IP.");
            }, cssClass: "mb-3");

            paper.OpenComponent<MudGrid>(2);
            paper.AddComponentParameter(3, "AlignItems", "AlignItems.Center");
            paper.AddComponentParameter(4, "ChildContent", (RenderFragment)(grid =>
            {
                RenderGridItem(grid, 0, 3, item =>
                {
                    item.OpenComponent<MudSwitch<bool>>(0);
                    item.AddComponentParameter(1, "Color", Color.Primary);
                    item.AddComponentParameter(2, "Label", _status.Enabled ? "Enabled" : "Disabled");
                    item.AddComponentParameter(3, "Value", _status.Enabled);
                    // Writes the new value straight into _status. The callback's receiver
                    // re-renders the page, so this label and the overview chip change at once,
                    // before any save.
                    item.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _status.Enabled = value));
                    item.CloseComponent();
                });
                RenderGridItem(grid, 1, 3, item =>
                {
                    item.OpenComponent<MudNumericField<int>>(0);
                    item.AddComponentParameter(1, "Label", "Listen port");
                    // Limits input to the valid port range 1–65535; port 53 is not enforced here.
                    item.AddComponentParameter(2, "Min", 1);
                    item.AddComponentParameter(3, "Max", 65535);
                    item.AddComponentParameter(4, "Variant", Variant.Outlined);
                    item.AddComponentParameter(5, "Margin", Margin.Dense);
                    item.AddComponentParameter(6, "Value", _status.ListenPort);
                    item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _status.ListenPort = value));
                    item.CloseComponent();
                });
                // Calls SaveDnsSettings, which also saves the current upstream draft.
                RenderGridItem(grid, 2, 3, item =>
                    RenderButton(item, 0, Variant.Filled, Color.Primary, Size.Medium, null, Click(SaveDnsSettings), _savingDns, TextFragment("Save & restart DNS")));
            }));
            paper.CloseComponent();

            if (_dnsSaved)
            {
                // Shown after any successful responder save, and kept until the component is
                // recreated.
                paper.OpenComponent<MudAlert>(5);
                paper.AddComponentParameter(6, "Severity", Severity.Info);
                paper.AddComponentParameter(7, "Class", "mt-3");
                paper.AddComponentParameter(8, "Variant", Variant.Outlined);
                paper.AddComponentParameter(9, "Icon", ChecklistIcon);
                paper.AddComponentParameter(10, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<MudStack>(0);
                    alert.AddComponentParameter(1, "Spacing", 1);
                    alert.AddComponentParameter(2, "ChildContent", (RenderFragment)(stack =>
                    {
                        RenderText(stack, 0, TextFragment(Loc["DnsSettingsSavedTitle"]), Typo.body2, style: "font-weight:500;");
                        RenderText(stack, 1, TextFragment(Loc["DnsSettingsSavedHelp"]), Typo.caption, color: Color.Secondary);
                        // Offers a test right after saving. It shares RunDnsCheck's state with
                        // every other test button, so its chip updates when any of them runs.
                        RenderTestRow(stack, 2, Variant.Text);
                    }));
                    alert.CloseComponent();
                }));
                paper.CloseComponent();
            }

            // The heading and chip list are left out entirely when no hostnames are registered.
            if (_status.RegisteredRecords.Any())
            {
                RenderText(paper, 11, TextFragment("Registered hostnames"), Typo.overline, "mt-3 d-block");
                paper.OpenComponent<MudStack>(12);
                paper.AddComponentParameter(13, "Row", true);
                paper.AddComponentParameter(14, "Spacing", 1);
                paper.AddComponentParameter(15, "Class", "flex-wrap");
                paper.AddComponentParameter(16, "ChildContent", (RenderFragment)(records =>
                {
                    // Every chip reuses sequence 0 inside the loop, so the diff matches chips by
                    // position when the list changes.
                    foreach (var record in _status.RegisteredRecords)
                    {
                        records.OpenComponent<MudChip<string>>(0);
                        records.AddComponentParameter(1, "Size", Size.Small);
                        records.AddComponentParameter(2, "Variant", Variant.Outlined);
                        records.AddComponentParameter(3, "Style", "font-family:monospace;");
                        records.AddComponentParameter(4, "ChildContent", TextFragment(record));
                        records.CloseComponent();
                    }
                }));
                paper.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Port card: always a heading and the Check button, plus a Release button only when a
    /// detection says the port is held. Everything below depends on _port53Status and stays hidden
    /// until the first successful check.
    /// </summary>
    private void RenderPort53(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(2, "Elevation", 2);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            RenderText(paper, 0, TextFragment("Port 53 Status"), Typo.h5, "mb-2");
            RenderText(paper, 1, TextFragment("Port 53 is needed for MelneVex to act as a LAN DNS server (Option A in the tabs below). If something else is using it, MelneVex can usually free it automatically."), cssClass: "mb-3");

            paper.OpenComponent<MudStack>(2);
            paper.AddComponentParameter(3, "Row", true);
            paper.AddComponentParameter(4, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(5, "Spacing", 2);
            paper.AddComponentParameter(6, "Class", "mb-3");
            paper.AddComponentParameter(7, "ChildContent", (RenderFragment)(actions =>
            {
                RenderButton(actions, 0, Variant.Outlined, Color.Default, Size.Medium, SearchIcon, Click(CheckPort53), _checkingPort53, TextFragment("Check port 53"));
                // Release is offered only after a detection that found the port in use. After a
                // successful release the re-detection normally removes it.
                if (_port53Status != null && !_port53Status.IsFree)
                {
                    RenderButton(actions, 1, Variant.Filled, Color.Warning, Size.Medium, LockOpenIcon, Click(ReleasePort53), _releasingPort53, label =>
                    {
                        // While a release runs, the spinner is added in front of the text and the
                        // text stays, unlike the overview test button, which replaces its label.
                        if (_releasingPort53)
                        {
                            label.OpenComponent<MudProgressCircular>(0);
                            label.AddComponentParameter(1, "Size", Size.Small);
                            label.AddComponentParameter(2, "Indeterminate", true);
                            label.AddComponentParameter(3, "Class", "mr-2");
                            label.CloseComponent();
                        }
                        label.AddContent(4, "Release port 53");
                    });
                }
            }));
            paper.CloseComponent();

            // Copying to a local gives the nested lambdas a non-null reference tied to the value
            // seen at the start of this render.
            var status = _port53Status;
            if (status == null)
            {
                // Returning from the ChildContent lambda only ends the paper's content; the outer
                // CloseComponent for the paper still runs.
                return;
            }

            // Exactly one of the two alerts is shown, chosen by IsFree.
            if (status.IsFree)
            {
                paper.OpenComponent<MudAlert>(8);
                paper.AddComponentParameter(9, "Severity", Severity.Success);
                paper.AddComponentParameter(10, "Dense", true);
                paper.AddComponentParameter(11, "ChildContent", TextFragment("Port 53 is free. MelneVex can bind it. Enable the DNS responder above to start serving LAN DNS."));
                paper.CloseComponent();
            }
            else
            {
                paper.OpenComponent<MudAlert>(12);
                paper.AddComponentParameter(13, "Severity", Severity.Warning);
                paper.AddComponentParameter(14, "Dense", true);
                paper.AddComponentParameter(15, "Class", "mb-2");
                paper.AddComponentParameter(16, "ChildContent", (RenderFragment)(alert =>
                {
                    // AddMarkupContent is used because this fixed string carries a b tag. Holder
                    // names below go through TextFragment and render as plain text.
                    RenderText(alert, 0, heading => heading.AddMarkupContent(0, "<b>Port 53 is in use.</b> Held by:"));
                    alert.OpenComponent<MudList<string>>(1);
                    alert.AddComponentParameter(2, "Dense", true);
                    alert.AddComponentParameter(3, "ChildContent", (RenderFragment)(list =>
                    {
                        // One list item per holder: ProcessName in monospace, Protocol as a chip.
                        // An empty Holders list leaves just the heading line.
                        foreach (var holder in status.Holders)
                        {
                            list.OpenComponent<MudListItem<string>>(0);
                            list.AddComponentParameter(1, "Icon", WarningIcon);
                            list.AddComponentParameter(2, "IconSize", Size.Small);
                            list.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
                            {
                                item.OpenComponent<MudStack>(0);
                                item.AddComponentParameter(1, "Row", true);
                                item.AddComponentParameter(2, "Spacing", 2);
                                item.AddComponentParameter(3, "ChildContent", (RenderFragment)(row =>
                                {
                                    RenderText(row, 0, TextFragment(holder.ProcessName), style: "font-family:monospace;");
                                    RenderChip(row, 1, holder.Protocol, Color.Default);
                                }));
                                item.CloseComponent();
                            }));
                            list.CloseComponent();
                        }
                    }));
                    alert.CloseComponent();
                }));
                paper.CloseComponent();
            }

            // Each warning gets its own Error alert, whether the port is free or in use.
            if (status.Warnings.Any())
            {
                foreach (var warning in status.Warnings)
                {
                    paper.OpenComponent<MudAlert>(17);
                    paper.AddComponentParameter(18, "Severity", Severity.Error);
                    paper.AddComponentParameter(19, "Dense", true);
                    paper.AddComponentParameter(20, "Class", "mt-1");
                    paper.AddComponentParameter(21, "ChildContent", TextFragment(warning));
                    paper.CloseComponent();
                }
            }

            // Shown after a release attempt until the next check clears it. It is green or red by
            // Success, with any Instructions shown in a monospace box, one div per line.
            var release = _port53ReleaseResult;
            if (release != null)
            {
                paper.OpenComponent<MudAlert>(22);
                paper.AddComponentParameter(23, "Severity", release.Success ? Severity.Success : Severity.Error);
                paper.AddComponentParameter(24, "Class", "mt-2");
                paper.AddComponentParameter(25, "ChildContent", (RenderFragment)(alert =>
                {
                    RenderText(alert, 0, TextFragment(release.Message));
                    // The `== true` comparison treats a null Instructions list the same as an
                    // empty one.
                    if (release.Instructions?.Any() == true)
                    {
                        alert.OpenComponent<MudPaper>(1);
                        alert.AddComponentParameter(2, "Class", "pa-2 mt-2");
                        alert.AddComponentParameter(3, "Elevation", 0);
                        alert.AddComponentParameter(4, "Style", "background:rgba(0,0,0,0.05);font-family:monospace;font-size:12px;");
                        alert.AddComponentParameter(5, "ChildContent", (RenderFragment)(box =>
                        {
                            foreach (var line in release.Instructions)
                            {
                                box.OpenElement(0, "div");
                                box.AddContent(1, line);
                                box.CloseElement();
                            }
                        }));
                        alert.CloseComponent();
                    }
                }));
                paper.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Full-width alert for a finished check: severity and icon from the result, a bold title, the
    /// message, and each Details line with ItemIcon. Null or empty Details adds no list.
    /// </summary>
    private void RenderCheckResult(RenderTreeBuilder builder, DnsCheckResult result)
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", result.Severity);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "Icon", result.Icon);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(alert =>
        {
            RenderText(alert, 0, title =>
            {
                title.OpenElement(0, "b");
                title.AddContent(1, result.Title);
                title.CloseElement();
            });
            RenderText(alert, 1, TextFragment(result.Message));
            if (result.Details?.Any() == true)
            {
                alert.OpenComponent<MudList<string>>(2);
                alert.AddComponentParameter(3, "Dense", true);
                alert.AddComponentParameter(4, "Class", "mt-2");
                alert.AddComponentParameter(5, "ChildContent", (RenderFragment)(list =>
                {
                    foreach (var line in result.Details ?? Array.Empty<string>())
                    {
                        list.OpenComponent<MudListItem<string>>(0);
                        list.AddComponentParameter(1, "Icon", result.ItemIcon);
                        list.AddComponentParameter(2, "IconSize", Size.Small);
                        list.AddComponentParameter(3, "ChildContent", TextFragment(line));
                        list.CloseComponent();
                    }
                }));
                alert.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Upstream card: the text field edits only _upstreamDraft, Save commits it through
    /// SaveUpstream, and Reload discards it by calling ReloadInstructions. Columns 8 and 4 fill one
    /// 12-column row from md up.
    /// </summary>
    private void RenderUpstream(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(2, "Elevation", 2);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            RenderText(paper, 0, TextFragment("Upstream DNS Configuration"), Typo.h5, "mb-2");
            RenderText(paper, 1, intro =>
            {
                intro.AddContent(0, "When a LAN device asks MelneVex for a name MelneVex doesn't own (e.g. ");
                // Added as markup so the fixed example is wrapped in a code element; the
                // surrounding text is escaped.
                intro.AddMarkupContent(1, "<code>google.com</code>");
                intro.AddContent(2, "), MelneVex forwards the query to one of these upstream servers. Leave blank to use the system default (typically your router / ISP).");
            }, cssClass: "mb-3");

            paper.OpenComponent<MudGrid>(2);
            paper.AddComponentParameter(3, "AlignItems", "AlignItems.Center");
            paper.AddComponentParameter(4, "ChildContent", (RenderFragment)(grid =>
            {
                RenderGridItem(grid, 0, 8, item =>
                {
                    item.OpenComponent<MudTextField<string>>(0);
                    item.AddComponentParameter(1, "Label", "Upstream DNS servers (comma-separated)");
                    item.AddComponentParameter(2, "Placeholder", "e.g., 1.1.1.1,8.8.8.8");
                    item.AddComponentParameter(3, "Variant", Variant.Outlined);
                    item.AddComponentParameter(4, "Margin", Margin.Dense);
                    item.AddComponentParameter(5, "HelperText", "Format: 'ip' or 'ip:port'. Multiple servers provide fallback.");
                    // Bound to the draft, so the overview's Upstream DNS value does not change
                    // while typing.
                    item.AddComponentParameter(6, "Value", _upstreamDraft);
                    item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _upstreamDraft = value));
                    item.CloseComponent();
                });
                RenderGridItem(grid, 1, 4, item =>
                {
                    item.OpenComponent<MudStack>(0);
                    item.AddComponentParameter(1, "Row", true);
                    item.AddComponentParameter(2, "Spacing", 2);
                    item.AddComponentParameter(3, "ChildContent", (RenderFragment)(row =>
                    {
                        RenderButton(row, 0, Variant.Filled, Color.Primary, Size.Medium, null, Click(SaveUpstream), _savingUpstream, TextFragment("Save"));
                        // Reload has no busy flag and uses the synchronous Click overload. It also
                        // resets any unsaved switch or port edit in the responder card.
                        RenderButton(row, 1, Variant.Outlined, Color.Default, Size.Medium, null, Click(ReloadInstructions), false, TextFragment("Reload"));
                    }));
                    item.CloseComponent();
                });
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Three tabs fed from the instruction's option objects. Tab A appends the router tip, tab C
    /// the record to add, and B nothing. The two helpers are passed as method groups, which convert
    /// to RenderFragment because they take a RenderTreeBuilder and return void.
    /// </summary>
    private void RenderOptionTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabs>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Rounded", true);
        builder.AddComponentParameter(3, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(4, "Color", Color.Primary);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(tabs =>
        {
            RenderOptionTab(tabs, 0, "A. Router DNS (recommended)", RouterIcon,
                _instructions.OptionA_Router.Title, _instructions.OptionA_Router.Description, _instructions.OptionA_Router.Steps,
                RenderRouterTip);
            RenderOptionTab(tabs, 1, "B. Per-device DNS", DevicesIcon,
                _instructions.OptionB_PerDevice.Title, _instructions.OptionB_PerDevice.Description, _instructions.OptionB_PerDevice.Steps,
                null);
            RenderOptionTab(tabs, 2, "C. Existing DNS server", DnsIcon,
                _instructions.OptionC_Wildcard.Title, _instructions.OptionC_Wildcard.Description, _instructions.OptionC_Wildcard.Steps,
                RenderRecordToAdd);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one tab: title, description, numbered steps, the optional extra fragment, then
    /// VerifyStep, so every tab ends with its own test button. Title and description are object?
    /// because TextFragment renders any value as text.
    /// </summary>
    private void RenderOptionTab(RenderTreeBuilder builder, int sequence, string tabText, string icon, object? title, object? description, string[] steps, RenderFragment? extra)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTabPanel>(0);
        builder.AddComponentParameter(1, "Text", tabText);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudPaper>(0);
            panel.AddComponentParameter(1, "Class", "pa-4 mt-4");
            panel.AddComponentParameter(2, "Elevation", 0);
            panel.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(0);
                paper.AddComponentParameter(1, "Spacing", 2);
                paper.AddComponentParameter(2, "ChildContent", (RenderFragment)(stack =>
                {
                    RenderText(stack, 0, TextFragment(title), Typo.h5);
                    RenderText(stack, 1, TextFragment(description));
                    RenderStepList(stack, 2, steps);
                    if (extra != null)
                    {
                        // Fixed sequences 3 and 4 keep VerifyStep matched across renders whether
                        // or not the extra fragment is present.
                        stack.AddContent(3, extra);
                    }
                    stack.AddContent(4, VerifyStep);
                }));
                paper.CloseComponent();
            }));
            panel.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders steps as a numbered list starting at 1, each number bold in a fixed-width column. An
    /// empty array gives an empty list.
    /// </summary>
    private void RenderStepList(RenderTreeBuilder builder, int sequence, string[] steps)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudList<string>>(0);
        builder.AddComponentParameter(1, "Dense", false);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(list =>
        {
            for (var i = 0; i < steps.Length; i++)
            {
                var step = steps[i];
                // Copied per iteration because the item lambda runs later, when MudListItem
                // renders. Capturing the for variable i would see its final value, steps.Length,
                // and read past the array. With three steps the items show 1., 2., 3.
                var stepNumber = i + 1;
                list.OpenComponent<MudListItem<string>>(0);
                list.AddComponentParameter(1, "Icon", TagIcon);
                list.AddComponentParameter(2, "IconSize", Size.Small);
                list.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudStack>(0);
                    item.AddComponentParameter(1, "Row", true);
                    item.AddComponentParameter(2, "AlignItems", AlignItems.Start);
                    item.AddComponentParameter(3, "Spacing", 1);
                    item.AddComponentParameter(4, "Style", "width:100%;");
                    item.AddComponentParameter(5, "ChildContent", (RenderFragment)(row =>
                    {
                        RenderText(row, 0, number =>
                        {
                            number.OpenElement(0, "b");
                            number.AddContent(1, stepNumber);
                            number.AddContent(2, ".");
                            number.CloseElement();
                        }, style: "min-width:1.5em;");
                        RenderText(row, 1, TextFragment(step), style: "flex:1;");
                    }));
                    item.CloseComponent();
                }));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static hint added only to tab A.
    /// </summary>
    private void RenderRouterTip(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Info);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "ChildContent", TextFragment("Tip: Most consumer routers have the DNS field under \"Internet\" or \"WAN\". Look for \"Primary DNS\" or \"DNS Server 1\"."));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the wildcard A record for option C with non-breaking spaces, but copies it with plain
    /// double spaces. For domain D and server IP S the clipboard gets "*.D  A  S".
    /// </summary>
    private void RenderRecordToAdd(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-3 mt-3");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddComponentParameter(3, "Style", "background: var(--mud-palette-background-grey);");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
        {
            RenderText(paper, 0, TextFragment("Record to add"), Typo.overline);
            paper.OpenComponent<MudStack>(1);
            paper.AddComponentParameter(2, "Row", true);
            paper.AddComponentParameter(3, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(4, "Spacing", 1);
            paper.AddComponentParameter(5, "ChildContent", (RenderFragment)(row =>
            {
                RenderText(row, 0, record =>
                {
                    record.AddMarkupContent(0, "*.&nbsp;");
                    record.AddContent(1, _instructions.WildcardDomain);
                    record.AddContent(2, " \u00A0A\u00A0 ");
                    record.AddContent(3, _instructions.ServerIp);
                }, style: "font-family: monospace;");
                RenderCopyButton(row, 1, "*." + _instructions.WildcardDomain + "  A  " + _instructions.ServerIp);
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A test button plus, once a check has finished, a chip with the result title coloured by
    /// DnsCheckChipColor. It is used in the saved alert (Text variant) and in VerifyStep
    /// (Outlined). All copies share RunDnsCheck's fields, so running one updates every copy.
    /// </summary>
    private void RenderTestRow(RenderTreeBuilder builder, int sequence, Variant variant)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(row =>
        {
            RenderButton(row, 0, variant, Color.Primary, Size.Small, NetworkCheckIcon, Click(RunDnsCheck), _checking, TextFragment(Loc["DnsTestMyDns"]));
            if (_checkResult != null)
            {
                RenderChip(row, 1, _checkResult.Title, DnsCheckChipColor);
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Full width (xs 12) on small screens and md columns from the medium breakpoint. The region
    /// keeps the content's sequence numbers local.
    /// </summary>
    private void RenderGridItem(RenderTreeBuilder builder, int sequence, int md, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", md);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows prefix followed by value, but the copy button uses copyValue, which may differ, as
    /// with the wildcard domain in the overview.
    /// </summary>
    private void RenderCopyableValue(RenderTreeBuilder builder, int sequence, string prefix, string value, string copyValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 1);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(row =>
        {
            RenderText(row, 0, text =>
            {
                text.AddContent(0, prefix);
                text.AddContent(1, value);
            }, Typo.h6, style: "font-family: monospace;");
            RenderCopyButton(row, 1, copyValue);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each button's lambda captures its own value, so several copy buttons on the page never share
    /// a string.
    /// </summary>
    private void RenderCopyButton(RenderTreeBuilder builder, int sequence, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIconButton>(0);
        builder.AddComponentParameter(1, "Icon", CopyIcon);
        builder.AddComponentParameter(2, "Size", Size.Small);
        builder.AddComponentParameter(3, "OnClick", Click(() => CopyToClipboard(value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Small chip whose text goes through TextFragment, so any object, including a localised value,
    /// is rendered as text.
    /// </summary>
    private static void RenderChip(RenderTreeBuilder builder, int sequence, object? text, Color color)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "ChildContent", TextFragment(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every parameter is always set, including a null StartIcon and the Disabled flag the callers
    /// pass from their busy fields.
    /// </summary>
    private static void RenderButton(RenderTreeBuilder builder, int sequence, Variant variant, Color color, Size size, string? startIcon, EventCallback<MouseEventArgs> onClick, bool disabled, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "Size", size);
        builder.AddComponentParameter(4, "StartIcon", startIcon);
        builder.AddComponentParameter(5, "OnClick", onClick);
        builder.AddComponentParameter(6, "Disabled", disabled);
        builder.AddComponentParameter(7, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only the options supplied become parameters, so MudText keeps its own defaults for the rest.
    /// Sequence numbers 1–5 stay fixed whichever are skipped, which keeps them increasing as the
    /// diff needs.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, RenderFragment content, Typo? typo = null, string? cssClass = null, string? style = null, Color? color = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        if (typo.HasValue)
        {
            builder.AddComponentParameter(1, "Typo", typo.Value);
        }
        if (cssClass != null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        if (style != null)
        {
            builder.AddComponentParameter(3, "Style", style);
        }
        if (color.HasValue)
        {
            builder.AddComponentParameter(4, "Color", color.Value);
        }
        builder.AddComponentParameter(5, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// AddContent renders the value's text escaped, and a null value renders as empty text.
    /// </summary>
    private static RenderFragment TextFragment(object? value) => builder => builder.AddContent(0, value);

    /// <summary>
    /// With this component as receiver, the callback re-renders the page after the handler runs,
    /// and for a Task handler again when it completes. This is why the busy flags and results
    /// appear without explicit StateHasChanged calls.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// Synchronous overload, used by Reload.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// View model for a finished check. Icon goes on the alert and ItemIcon on each Details line,
    /// and only the success and not_found cases fill Details.
    /// </summary>
    private class DnsCheckResult
    {
        public Severity Severity { get; set; }
        public string[]? Details { get; set; }
        public string Icon { get; set; } = "";
        public string ItemIcon { get; set; } = "";
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Shape expected back from dnsCheck.resolve. Resolved decides success, and ErrorType selects
    /// the failure text.
    /// </summary>
    private class DnsJsResult
    {
        public bool Resolved { get; set; }
        public string? ResolvedIp { get; set; }
        public string? ErrorType { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// The getter builds a new fragment on each access. It reads VerifyChipColor, _checking and
    /// _checkResult when rendered, so every tab shows the current check state.
    /// </summary>
    private RenderFragment VerifyStep => builder =>
    {
        builder.OpenComponent<MudDivider>(0);
        builder.AddComponentParameter(1, "Class", "my-3");
        builder.CloseComponent();
        builder.OpenComponent<MudStack>(2);
        builder.AddComponentParameter(3, "Spacing", 1);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(0);
            stack.AddComponentParameter(1, "Row", true);
            stack.AddComponentParameter(2, "AlignItems", AlignItems.Center);
            stack.AddComponentParameter(3, "Spacing", 2);
            stack.AddComponentParameter(4, "ChildContent", (RenderFragment)(heading =>
            {
                // Chip colour comes from VerifyChipColor, so it turns green only after a
                // successful check.
                RenderChip(heading, 0, Loc["DnsVerifyTitle"], VerifyChipColor);
                RenderText(heading, 1, TextFragment(Loc["DnsVerifyStepTitle"]), Typo.body2, style: "font-weight:500;");
            }));
            stack.CloseComponent();
            RenderText(stack, 5, TextFragment(Loc["DnsVerifyStepHelp"]), Typo.caption, color: Color.Secondary);
            // Same test row as the saved alert, in the Outlined variant.
            RenderTestRow(stack, 6, Variant.Outlined);
        }));
        builder.CloseComponent();
    };
}
