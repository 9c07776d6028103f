/*
 * Drives the admin page for one container app. It loads the app record, its generated
 * infrastructure settings and its derived SSO URIs, and each button calls a service, shows a
 * snackbar and usually reloads. ReloadAsync is the shared refresh path; because it clears the
 * one-time SSO result, any caller that must show fresh results sets them after reloading. The
 * deploy tab loads only when selected, and its compose text is kept both in _editorContent and in
 * the Monaco editor, with the plain text field as a fallback. Each action sets a busy flag before
 * its first await and clears it in finally, which disables the matching button while the call
 * runs; failures are logged and reported instead of thrown.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Dialogs;
using BradeTro.Web.Services.Portal;
using BlazorMonaco.Editor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.ExternalApps;

/// <summary>
/// Resource detail page (<c>/external-apps/{id}</c>). Shows the app header, compose preview, an
/// infrastructure panel (Postgres/Redis/MinIO/NATS provisioning + generated env), an SSO-client panel
/// (register the client, then display the client id / secret / authority / redirect URIs), a route
/// panel and a deploy panel, backed by <see cref="ExternalAppService"/> and
/// <see cref="ExternalAppDeployService"/>. Admin-only.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/external-apps/{id:int}")]
public partial class ExternalAppDetail : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ILogger<ExternalAppDetail> Logger { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ExternalAppDeployService DeployService { get; set; } = default!;

    [Parameter] public int Id { get; set; }

    [Inject] private ExternalAppService Service { get; set; } = default!;

    private ExternalApp? _app;
    /// <summary>
    /// Null means no infrastructure has been provisioned yet, so the Infra tab shows the provision
    /// button instead of the key/value table.
    /// </summary>
    private Dictionary<string, string>? _infraInfo;
    /// <summary>
    /// Starts true so the first render shows the progress bar rather than a "not found" message
    /// before OnInitializedAsync has loaded the app.
    /// </summary>
    private bool _loading = true;
    private bool _infraBusy;
    private bool _showSecrets;

    private string _authority = "";
    private string _redirectUri = "";
    private string _postLogoutRedirectUri = "";

    /// <summary>
    /// Holds the registration result, including the client secret, only from a successful
    /// RegisterSsoAsync until the next ReloadAsync; the markup shows the secret only while this is
    /// set.
    /// </summary>
    private ExternalAppSsoRegistration? _ssoResult;
    private bool _ssoBusy;

    // Route panel state.
    private bool _routeBusy;

    // Deploy tab state.
    private int _activeTab; // tab routing via ActivePanelIndex
    /// <summary>
    /// Source of truth for the compose text in text-field mode (two-way bound) and the staging
    /// value for Monaco: the construction options seed a newly created editor from it, and every
    /// read falls back to it.
    /// </summary>
    private string _editorContent = "";
    private string _deployDir = "";
    private bool _assembled;
    /// <summary>
    /// Starts true and is only ever switched off, by OnMonacoInit on failure, after which the page
    /// keeps using the text field.
    /// </summary>
    private bool _useMonaco = true;
    private StandaloneCodeEditor? _codeEditor;
    private bool _saving;
    private bool _assembling;
    private bool _starting;
    private bool _stopping;
    private bool _restarting;
    private bool _fetchingLogs;
    private bool _checkingStatus;
    private string _deployOutput = "";
    /// <summary>
    /// Starts as Unknown so the status chip has a label before the deploy tab has ever queried the
    /// service.
    /// </summary>
    private ExternalAppDeployStatus _deployStatus = new(ExternalAppRunState.Unknown, null);

    // Shared private_lan docker network (canonical name).
    private readonly string _sharedNetwork = "melnevex_private_lan";
    /// <summary>
    /// Rebuilt on each read from _sharedNetwork, so the snippet's service-level entry and its
    /// top-level external network declaration always use the same name.
    /// </summary>
    private string _networkSnippet =>
        $"services:\n  your-app:\n    networks:\n      - {_sharedNetwork}\nnetworks:\n  {_sharedNetwork}:\n    external: true";

    protected override async Task OnInitializedAsync() => await ReloadAsync();

    private async Task ReloadAsync()
    {
        _loading = true;
        try
        {
            // A missing app leaves _app null, which the markup renders as the not-found panel with
            // a back button; the other fields keep their previous values.
            _app = await Service.GetAsync(Id);
            if (_app is not null)
            {
                _infraInfo = await Service.GetInfraInfoAsync(_app.Id);
                _authority = GetAuthority();
                _redirectUri = $"https://{_app.Subdomain}.{_app.BaseDomain}/signin-oidc";
                _postLogoutRedirectUri = $"https://{_app.Subdomain}.{_app.BaseDomain}/signout-callback-oidc";
                // Clearing here means any reload hides a previously shown client secret, including
                // reloads after save, provision or route registration.
                _ssoResult = null; // clear the one-time secret reveal on every load
                _showSecrets = false;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: failed to load {Id}", Id);
            ErrorHandler.Report(Loc["ExternalAppLoadFailed"], $"{nameof(ExternalAppDetail)}.{nameof(ReloadAsync)}", ex.Message);
            // Nulling the app makes a failed load look like not-found in the markup, so stale
            // details are never shown next to the error report.
            _app = null;
        }
        finally
        {
            // Runs on success and failure alike, so the progress bar never stays up after an
            // exception.
            _loading = false;
        }
    }

    private string GetAuthority()
    {
        // Any exception yields an empty string, so the SSO tab then shows an empty authority value
        // rather than breaking the whole load.
        try { return Service.GetAuthority(); }
        catch { return ""; }
    }

    private async Task OpenEditDialog()
    {
        var parameters = new DialogParameters { ["App"] = _app };
        var dialog = await DialogService.ShowAsync<ExternalAppDialog>(
            Loc["ExternalAppDialogEditTitle"],
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        // Waits for the dialog to close whether it was saved or cancelled, then reloads so the
        // header and tabs reflect any edit.
        await dialog.Result;
        await ReloadAsync();
    }

    private void BackToList() => Nav.NavigateTo("/external-apps");

    private async Task ProvisionInfraAsync()
    {
        if (_app is null) return;
        // Set before the await so the render that happens while the call is pending shows the
        // button disabled with its in-progress text.
        _infraBusy = true;
        try
        {
            await Service.ProvisionInfraAsync(_app.Id);
            Snackbar.Add(Loc["ExternalAppInfraProvisioned"], Severity.Success);
            // Reload picks up the new _infraInfo, which switches the Infra tab from the provision
            // button to the table.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: infra provision failed");
            ErrorHandler.Report(Loc["ExternalAppInfraProvisionFailed"], nameof(ProvisionInfraAsync), ex.Message);
        }
        finally
        {
            _infraBusy = false;
        }
    }

    /// <summary>Mask-by-default for secret-looking keys (password/secret/token/api key).</summary>
    private bool ShouldMask(string key) =>
        key.Contains("PASSWORD", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("SECRET", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("TOKEN", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("KEY", StringComparison.OrdinalIgnoreCase);

    private async Task CopyAllInfra()
    {
        if (_infraInfo is null) return;
        // Writes one KEY=VALUE pair per line in dictionary order, for example entries A→1 and B→2
        // give "A=1\nB=2"; values are copied unmasked regardless of _showSecrets.
        var text = string.Join("\n", _infraInfo.Select(kv => kv.Key + "=" + kv.Value));
        await Copy(text, Loc["ExternalAppInfraCopied"]);
    }

    private async Task RegisterSsoAsync()
    {
        if (_app is null) return;
        _ssoBusy = true;
        try
        {
            var result = await Service.RegisterSsoAsync(_app.Id);
            Snackbar.Add(Loc["ExternalAppSsoRegistered"], Severity.Success);
            // Reload comes first because it sets _ssoResult to null; assigning the result
            // afterwards keeps the newly issued secret visible on the SSO tab.
            await ReloadAsync();
            _ssoResult = result;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: SSO register failed");
            ErrorHandler.Report(Loc["ExternalAppSsoRegisterFailed"], nameof(RegisterSsoAsync), ex.Message);
        }
        finally
        {
            _ssoBusy = false;
        }
    }

    private async Task RegisterRouteAsync()
    {
        if (_app is null) return;
        _routeBusy = true;
        try
        {
            await Service.RegisterRouteAsync(_app.Id);
            Snackbar.Add(Loc["ExternalAppRouteRegistered"], Severity.Success);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: route register failed");
            ErrorHandler.Report(Loc["ExternalAppRouteRegisterFailed"], nameof(RegisterRouteAsync), ex.Message);
        }
        finally
        {
            _routeBusy = false;
        }
    }

    /// <summary>TabPanel ActivePanelIndexChanged: lazy-load the app's deployment-folder compose preview.</summary>
    private async Task OnActiveTabChanged()
    {
        // Index 4 is the Deploy panel, the fifth MudTabPanel in the markup (Compose, Infra, SSO,
        // Route, Deploy); reordering the panels requires changing this number.
        if (_activeTab == 4) await LoadDeployTabAsync();
    }

    private async Task LoadDeployTabAsync()
    {
        if (_app is null) return;
        try
        {
            _deployDir = await DeployService.GetDeployDirAsync(_app.Id);
            _assembled = await DeployService.IsAssembledAsync(_app.Id);
            // An already assembled compose file on disk takes precedence; with none, the editor
            // starts from the compose content stored on the app.
            var existing = await DeployService.ReadAssembledComposeAsync(_app.Id);
            await PushToEditorAsync(existing ?? _app.ComposeContent);
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: deploy tab load failed");
            ErrorHandler.Report(Loc["ExternalAppDeployAssembleFailed"], nameof(LoadDeployTabAsync), ex.Message);
        }
    }

    /// <summary>
    /// Value is read when the editor is created, so text pushed into _editorContent before the
    /// editor exists still appears in it.
    /// </summary>
    private StandaloneEditorConstructionOptions BuildEditorConstructionOptions(StandaloneCodeEditor editor)
        => new()
        {
            AutomaticLayout = true,
            Language = "yaml",
            Theme = "vs-dark",
            Value = _editorContent,
        };

    /// <summary>OnDidInit: loads the editor content; falls back to the plain textarea on any Monaco failure.</summary>
    private async Task OnMonacoInit()
    {
        try
        {
            // Re-applies the staged text once the editor is ready, covering the case where
            // PushToEditorAsync ran before _codeEditor was set.
            if (_codeEditor is not null && !string.IsNullOrEmpty(_editorContent))
                await _codeEditor.SetValue(_editorContent);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: Monaco init failed — falling back to textarea");
            _useMonaco = false;
            // InvokeAsync marshals the re-render onto the component's dispatcher, so the markup
            // swaps in the text field.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task<string> GetEditorValueAsync()
    {
        // In Monaco mode typing does not update _editorContent, so the live text must be read from
        // the editor; any failure falls back to the last staged value.
        if (_useMonaco && _codeEditor is not null)
        {
            try { return await _codeEditor.GetValue(); }
            catch { /* fall through */ }
        }
        return _editorContent;
    }

    private async Task PushToEditorAsync(string text)
    {
        _editorContent = text;
        // _editorContent is always updated first, so if the editor is missing or SetValue throws,
        // the text field fallback and later reads still see the new text.
        if (_useMonaco && _codeEditor is not null)
        {
            try { await _codeEditor.SetValue(text); }
            catch { /* ignore */ }
        }
    }

    private async Task SaveComposeAsync()
    {
        if (_app is null) return;
        _saving = true;
        try
        {
            var content = await GetEditorValueAsync();
            // Sends every field back unchanged from the loaded app except the compose content,
            // which comes from the editor; positional arguments must stay in this order.
            await Service.UpdateAsync(_app.Id, new ExternalAppUpdateModel(
                _app.Name,
                _app.Description,
                content,
                _app.Subdomain,
                _app.BaseDomain,
                _app.ListenPort,
                _app.InfraPostgres,
                _app.InfraRedis,
                _app.InfraMinio,
                _app.InfraNats));
            Snackbar.Add(Loc["ExternalAppDeploySaved"], Severity.Success);
            // ReloadAsync does not touch _editorContent, so the editor keeps the text just saved.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: deploy save failed");
            ErrorHandler.Report(Loc["ExternalAppDeploySaveFailed"], nameof(SaveComposeAsync), ex.Message);
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task AssembleAsync()
    {
        if (_app is null) return;
        _assembling = true;
        try
        {
            var result = await DeployService.AssembleAsync(_app.Id);
            // The assembled YAML replaces whatever is in the editor, including unsaved edits.
            await PushToEditorAsync(result.Yml);
            _assembled = true;
            Snackbar.Add(Loc["ExternalAppDeployAssembled"], Severity.Success);
            // Only when the returned warnings contain exactly this text does the user get the
            // extra secret-placeholder warning; other warnings are not shown.
            if (result.Warnings.Contains("OIDC client registered — set OIDC_CLIENT_SECRET before starting"))
                Snackbar.Add(Loc["ExternalAppDeploySecretPlaceholder"], Severity.Warning);
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: assemble failed");
            ErrorHandler.Report(Loc["ExternalAppDeployAssembleFailed"], nameof(AssembleAsync), ex.Message);
        }
        finally
        {
            _assembling = false;
        }
    }

    private async Task DownloadComposeAsync()
    {
        var content = await GetEditorValueAsync();
        // Calls a page-level JavaScript function named downloadFile with file name, MIME type and
        // content, taking the current editor text rather than the saved copy.
        await JS.InvokeVoidAsync("downloadFile", "docker-compose.yml", "text/yaml", content);
    }

    private async Task StartAsync()
    {
        _starting = true;
        try
        {
            var result = await DeployService.StartAsync(Id);
            // Combined output replaces the previous contents of the output panel; the markup shows
            // the panel only while this string is non-empty.
            _deployOutput = result.Combined;
            ReportLifecycleResult(result, Loc["ExternalAppDeployStartSuccess"]);
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: start failed");
            ErrorHandler.Report(Loc["ExternalAppDeployLifecycleFailed"], nameof(StartAsync), ex.Message);
        }
        finally
        {
            _starting = false;
        }
    }

    private async Task StopAsync()
    {
        _stopping = true;
        try
        {
            var result = await DeployService.StopAsync(Id);
            _deployOutput = result.Combined;
            ReportLifecycleResult(result, Loc["ExternalAppDeployStopSuccess"]);
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: stop failed");
            ErrorHandler.Report(Loc["ExternalAppDeployLifecycleFailed"], nameof(StopAsync), ex.Message);
        }
        finally
        {
            _stopping = false;
        }
    }

    private async Task RestartAsync()
    {
        _restarting = true;
        try
        {
            var result = await DeployService.RestartAsync(Id);
            _deployOutput = result.Combined;
            ReportLifecycleResult(result, Loc["ExternalAppDeployRestartSuccess"]);
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: restart failed");
            ErrorHandler.Report(Loc["ExternalAppDeployLifecycleFailed"], nameof(RestartAsync), ex.Message);
        }
        finally
        {
            _restarting = false;
        }
    }

    private async Task FetchLogsAsync()
    {
        _fetchingLogs = true;
        try
        {
            var result = await DeployService.LogsAsync(Id);
            _deployOutput = result.Combined;
            if (result.TimedOut)
                Snackbar.Add(Loc["ExternalAppDeployTimedOut"], Severity.Warning);
            else
                Snackbar.Add(Loc["ExternalAppDeployLogsFetched"], Severity.Success);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: fetch logs failed");
            ErrorHandler.Report(Loc["ExternalAppDeployLifecycleFailed"], nameof(FetchLogsAsync), ex.Message);
        }
        finally
        {
            _fetchingLogs = false;
        }
    }

    private async Task RefreshStatusAsync()
    {
        // Does nothing before an app is loaded; the chip keeps its last state.
        if (_app is null) return;
        _checkingStatus = true;
        try
        {
            _deployStatus = await DeployService.GetStatusAsync(_app.Id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ExternalAppDetail: status check failed");
            // Status errors are only logged, not reported to the user; the chip silently falls
            // back to Unknown.
            _deployStatus = new ExternalAppDeployStatus(ExternalAppRunState.Unknown, null);
        }
        finally
        {
            _checkingStatus = false;
        }
    }

    /// <summary>
    /// Single reporting path for start/stop/restart — distinguishes Timed Out (warning), actual
    /// failure (error), and success rather than showing success for a timed-out run.
    /// </summary>
    private void ReportLifecycleResult(ProcessResult result, string successKey)
    {
        // Timed out is checked first, so a run that timed out is never reported as a success even
        // when Success is also true.
        if (result.TimedOut)
            Snackbar.Add(Loc["ExternalAppDeployTimedOut"], Severity.Warning);
        else if (result.Success)
            Snackbar.Add(successKey, Severity.Success);
        else
            Snackbar.Add(Loc["ExternalAppDeployLifecycleFailed"], Severity.Error);
    }

    private string DeployStateLabel(ExternalAppRunState state) => state switch
    {
        ExternalAppRunState.Running => Loc["ExternalAppDeployStatusRunning"],
        ExternalAppRunState.Stopped => Loc["ExternalAppDeployStatusStopped"],
        _ => Loc["ExternalAppDeployStatusUnknown"],
    };

    /// <summary>
    /// Only Running is coloured; Stopped and Unknown share the default colour and are told apart by
    /// the label alone.
    /// </summary>
    private static Color DeployStateColor(ExternalAppRunState state) => state switch
    {
        ExternalAppRunState.Running => Color.Success,
        _ => Color.Default,
    };

    private async Task Copy(string text, string okMessage)
    {
        // Null or empty text returns early without any snackbar, so copying an unset compose file
        // or secret does nothing.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Snackbar.Add(okMessage, Severity.Success);
        }
        catch
        {
            // Covers clipboard calls the browser rejects, such as when permission is denied, with
            // a warning instead of an error report.
            Snackbar.Add(Loc["ExternalAppCopyFailed"], Severity.Warning);
        }
    }

    private static Color StatusColor(ExternalAppStatus status) => status switch
    {
        ExternalAppStatus.Ready => Color.Success,
        ExternalAppStatus.Error => Color.Error,
        _ => Color.Default,
    };

    /// <summary>
    /// Any status other than Ready or Error is labelled as draft.
    /// </summary>
    private string StatusLabel(ExternalAppStatus status) => status switch
    {
        ExternalAppStatus.Ready => Loc["ExternalAppStatusReady"],
        ExternalAppStatus.Error => Loc["ExternalAppStatusError"],
        _ => Loc["ExternalAppStatusDraft"],
    };
}
