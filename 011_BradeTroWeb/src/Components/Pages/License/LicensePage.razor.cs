/*
 * Code-behind for the admin-only license page at "/license". On init it copies the stored
 * LicenseAuthority URL and hub API key into the input fields, then loads the license state. The
 * displayed edition is always derived from that state. Activation takes the key from
 * `_licenseKeyInput`, which the paste tab and the file upload both fill; a successful activation
 * or any deactivation reloads the state. Save handlers write through `LicenseAuthority` and then
 * re-read its values into the inputs. Busy flags block repeat clicks, and failures are logged,
 * then reported through `ErrorHandler` or `Snackbar`.
 */
using MelneVex.Licensing.Models;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components;
using BradeTro.Web.Services.Licensing;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.License
{
    [Authorize(Policy = "AdminOnly")]
    [Route("/license")]
    public partial class LicensePage : ComponentBase
    {
        /// <summary>
        /// Blazor sets these injected services before OnInitializedAsync runs, so `default!` only
        /// silences the nullability warning.
        /// </summary>
        [Inject] private ILogger<LicensePage> Logger { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private MelneVex.Platform.Services.Services.UserErrorHandler ErrorHandler { get; set; } = default!;
        [Inject] private ILocalizationService Loc { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private ILanDomainProvider LanDomain { get; set; } = default!;
        [Inject] private LicenseAuthorityClientService LicenseAuthority { get; set; } = default!;
        [Inject] private LicenseService LicenseService { get; set; } = default!;

        /// <summary>
        /// Stays null until LoadState finishes; the markup checks for null to show the loading
        /// spinner instead of the page.
        /// </summary>
        private LicenseState _state = default!;
        private string _licenseKeyInput = "";
        /// <summary>
        /// While `_state` is still null, the `?.` yields null and the edition reads as Community.
        /// </summary>
        private ProductEdition _platformEdition => _state?.GetEditionForApp("apphubcc") ?? ProductEdition.Community;
        /// <summary>
        /// Activation and deactivation share this flag, so both buttons are disabled while either
        /// call runs.
        /// </summary>
        private bool _activating;
        private string _uploadedFileName = "";
        private string _uploadError = "";

        // LicenseAuthority setup
        private string _baseUrlInput = "";
        private bool _savingBaseUrl;
        private string _hubApiKeyInput = "";
        private bool _savingHubApiKey;
        /// <summary>
        /// Shows at most the first 14 characters of the stored key. A 20-character key becomes its
        /// first 14 characters plus "...", a key of 14 or fewer is shown whole, and a null or empty
        /// key gives "".
        /// </summary>
        private string HubApiKeyPreview
        {
            get
            {
                var k = LicenseAuthority.HubApiKey;
                if (string.IsNullOrEmpty(k)) return "";
                return k.Length > 14 ? k.Substring(0, 14) + "..." : k;
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // Seeding from the stored values makes each input equal its stored value, so the
            // markup starts with the Save buttons disabled.
            _baseUrlInput = LicenseAuthority.BaseUrl ?? "";
            _hubApiKeyInput = LicenseAuthority.HubApiKey ?? "";
            // Runs last; until it returns, `_state` is null and the spinner shows.
            await LoadState();
        }

        // The vendor portal lives on the "apps." host of the current LAN domain.
        private async Task OpenVendorPortalAsync()
        {
            var url = $"https://apps.{LanDomain.CurrentDomain}";
            try
            {
                await JS.InvokeVoidAsync("window.open", url, "_blank");
            }
            catch (Exception ex)
            {
                // GUARD: window.open fails under strict popup blockers or when JS interop is
                // unavailable. Failure here must not be silent — surface it to the admin.
                Logger.LogError(ex, "[LicensePage] OpenVendorPortalAsync: {ExType}: {ExMessage}",
                    ex.GetType().Name, ex.Message);
                Snackbar.Add("Could not open the vendor portal.", MudBlazor.Severity.Error);
            }
        }

        private async Task SaveHubApiKey()
        {
            // Reentry guard. The same flag also disables the Save button while a save is running.
            if (_savingHubApiKey) return;
            _savingHubApiKey = true;
            try
            {
                LicenseAuthority.SaveHubApiKey(_hubApiKeyInput);
                // Re-reading puts the stored value back in the field. The message follows what the
                // service now holds, so saving blank text reports "cleared".
                _hubApiKeyInput = LicenseAuthority.HubApiKey ?? "";
                if (!string.IsNullOrEmpty(LicenseAuthority.HubApiKey))
                    Snackbar.Add("Hub API key saved. License requests will authenticate as this account.", MudBlazor.Severity.Success);
                else
                    Snackbar.Add("Hub API key cleared.", MudBlazor.Severity.Info);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[LicensePage] SaveHubApiKey: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
                ErrorHandler.Report("Could not save the hub API key", "LicensePage.SaveHubApiKey", ex: ex);
            }
            finally { _savingHubApiKey = false; }
        }

        /// <summary>
        /// Blanks the input and reuses the save path. If a save is already running, the guard
        /// returns early and the input stays blank.
        /// </summary>
        private Task ClearHubApiKey()
        {
            _hubApiKeyInput = "";
            return SaveHubApiKey();
        }

        private async Task SaveBaseUrl()
        {
            if (_savingBaseUrl) return;

            var url = _baseUrlInput?.Trim() ?? "";
            if (url.Length > 0 &&
                !(Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
                  (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)))
            {
                Snackbar.Add("LicenseAuthority URL must be an absolute http:// or https:// address.", MudBlazor.Severity.Error);
                return;
            }

            _savingBaseUrl = true;
            try
            {
                LicenseAuthority.SaveBaseUrl(url);
                _baseUrlInput = LicenseAuthority.BaseUrl ?? "";
                // The message is chosen from IsConfigured after the save, not from what was typed.
                if (LicenseAuthority.IsConfigured)
                    Snackbar.Add("LicenseAuthority URL saved.", MudBlazor.Severity.Success);
                else
                    Snackbar.Add("LicenseAuthority URL cleared — not configured.", MudBlazor.Severity.Info);
            }
            catch (Exception ex)
            {
                // GUARD: saving can fail; surface it to the admin instead of swallowing it.
                Logger.LogError(ex, "[LicensePage] SaveBaseUrl: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
                ErrorHandler.Report("Could not save LicenseAuthority URL", "LicensePage.SaveBaseUrl", ex: ex);
            }
            finally
            {
                _savingBaseUrl = false;
            }
        }

        // ── License state / activation ────────────────────────────────────────

        private async Task LoadState()
        {
            try
            {
                // Every caller relies on this method handling its own errors, so it never throws
                // back into activation or deactivation.
                _state = await LicenseService.GetLicenseStateAsync();
            }
            catch (Exception ex)
            {
                // GUARD: service failure downgrades the UI to its default (community) edition state.
                // Surface it to the admin and log — don't swallow silently.
                Logger.LogError(ex, "[LicensePage] LoadState: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
                // An empty state replaces null so the page renders instead of spinning forever.
                // The edition then reads as whatever that default state yields for "apphubcc".
                _state = new LicenseState();
                ErrorHandler.Report("Could not load license state", "LicensePage.LoadState", ex: ex);
            }
        }

        private async Task ActivateLicense()
        {
            // A blank or whitespace-only key returns without any message.
            if (string.IsNullOrWhiteSpace(_licenseKeyInput))
                return;

            _activating = true;
            try
            {
                var success = await LicenseService.ActivateLicenseAsync(_licenseKeyInput);
                if (success)
                {
                    Snackbar.Add("License activated successfully", MudBlazor.Severity.Success);
                    // Inputs are cleared only on success; after a false result the key stays in
                    // the field for editing.
                    _licenseKeyInput = "";
                    _uploadedFileName = "";
                    // Reloading refreshes the license card and the derived edition with the newly
                    // activated license.
                    await LoadState();
                }
                else
                {
                    Logger.LogError("[LicensePage] ActivateLicense: licensing service returned false");
                    Snackbar.Add("Failed to activate license. Check your key and try again.", MudBlazor.Severity.Error);
                }
            }
            catch (Exception ex)
            {
                // GUARD: service exception during activation — surface it and log so any caller can see it.
                Logger.LogError(ex, "[LicensePage] ActivateLicense: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
                ErrorHandler.Report("License activation failed", "LicensePage.ActivateLicense", ex: ex);
            }
            finally
            {
                _activating = false;
            }
        }

        private async Task DeactivateLicense()
        {
            // No early return here; repeat clicks are prevented only because the shared flag
            // disables the button.
            _activating = true;
            try
            {
                await LicenseService.DeactivateLicenseAsync();
                Snackbar.Add("License deactivated", MudBlazor.Severity.Info);
                await LoadState();
            }
            catch (Exception ex)
            {
                // GUARD: deactivation failure — surface to admin instead of logging-only.
                Logger.LogError(ex, "[LicensePage] DeactivateLicense: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
                ErrorHandler.Report("License deactivation failed", "LicensePage.DeactivateLicense", ex: ex);
            }
            finally
            {
                _activating = false;
            }
        }

        // ── License file upload ───────────────────────────────────────────────

        private async Task HandleLicenseFileUpload(InputFileChangeEventArgs e)
        {
            // Each new selection clears the previous error and file name, so a failed pick never
            // leaves a stale "Selected" line.
            _uploadError = "";
            _uploadedFileName = "";

            var file = e.File;
            if (file == null || file.Size == 0)
            {
                _uploadError = "No file selected or file is empty.";
                return;
            }

            // 65536 bytes is 64 KB. A 65537-byte file is rejected before it is read, while exactly
            // 65536 passes. The same limit is passed to OpenReadStream, which refuses a stream
            // over that size.
            if (file.Size > 65536)
            {
                _uploadError = "File is too large. License key files should be under 64KB.";
                return;
            }

            try
            {
                // Each stream is closed when the try block exits, on every return path and on
                // exceptions.
                using var stream = file.OpenReadStream(maxAllowedSize: 65536);
                using var reader = new StreamReader(stream);
                var fileContent = await reader.ReadToEndAsync();

                // Catches files that contain only whitespace, which the zero-size check above
                // cannot see.
                if (string.IsNullOrWhiteSpace(fileContent))
                {
                    _uploadError = "File is empty.";
                    return;
                }

                // The trimmed text goes into the same field the paste tab binds to, so
                // ActivateLicense treats an uploaded key exactly like a pasted one. Activation
                // still needs a separate click.
                _licenseKeyInput = fileContent.Trim();
                _uploadedFileName = file.Name;
            }
            catch (Exception ex)
            {
                // Read failures only set this inline message; unlike the other handlers, they are
                // neither logged nor sent to ErrorHandler.
                _uploadError = $"Failed to read file: {ex.Message}";
            }
        }

        // ── Feature Matrix ──────────────────────────────────────────────────

        private readonly List<FeatureRow> _features = new()
        {
            new("Multi-User (via SSO)",           true,  true,  true),
            new("App Store (open-source apps)",   true,  true,  true),
            new("App Store (premium apps)",       false, true,  true),
            new("Remote Access",                  true,  true,  true),
            new("Certificate Dashboard",          true,  true,  true),
            new("Storage Management",             true,  true,  true),
            new("Basic Audit Log (view)",         true,  true,  true),
            new("Audit Log Export & SIEM",        false, false, true),
            new("LDAP/AD Federation",             false, false, true),
            new("Custom Branding",                false, false, true),
        };

        /// <summary>
        /// Maps each edition to a MudBlazor color. Any value outside the three named editions gets
        /// Default, the same as Community.
        /// </summary>
        private MudBlazor.Color GetEditionColor(ProductEdition edition) => edition switch
        {
            ProductEdition.Community => MudBlazor.Color.Default,
            ProductEdition.BusinessPro => MudBlazor.Color.Success,
            ProductEdition.Enterprise => MudBlazor.Color.Warning,
            _ => MudBlazor.Color.Default,
        };

        /// <summary>
        /// One feature-table row. The flags are positional in column order, Community, BusinessPro,
        /// Enterprise, matching the arguments in `_features`.
        /// </summary>
        public record FeatureRow(string Name, bool Community, bool BusinessPro, bool Enterprise);
    }
}
