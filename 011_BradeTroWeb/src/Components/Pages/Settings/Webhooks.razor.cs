/*
 * Renders an admin-only page, built entirely in code, that edits one alert hook configuration and
 * shows its stored status. On initialization LoadAsync copies the first stored configuration into
 * private form fields. The rendered inputs write back into those fields, and Save builds a new
 * configuration from them and upserts it. Test and delete work from _config, which is the last
 * loaded or saved copy, not from unsaved form edits. The busy flags _loading, _saving and _testing
 * switch between spinner and grid and disable buttons while an action runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;

namespace BradeTro.Web.Components.Pages.Settings
{
    /// <summary>
    /// Access requires the "AdminOnly" authorization policy. With no markup directive, the Route
    /// attribute is what maps this component to its address.
    /// </summary>
    [Authorize(Policy = "AdminOnly")]
    [Route("/settings/webhooks")]
    public class Webhooks : ComponentBase
    {
        /// <summary>
        /// SVG inner markup passed as the URL field's AdornmentIcon, since MudBlazor icon
        /// parameters take SVG content as a string.
        /// </summary>
        private const string WebhookIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M10,15l5.88,0c0.27-0.31,0.67-0.5,1.12-0.5c0.83,0,1.5,0.67,1.5,1.5c0,0.83-0.67,1.5-1.5,1.5c-0.44,0-0.84-0.19-1.12-0.5 l-3.98,0c-0.46,2.28-2.48,4-4.9,4c-2.76,0-5-2.24-5-5c0-2.42,1.72-4.44,4-4.9l0,2.07C4.84,13.58,4,14.7,4,16c0,1.65,1.35,3,3,3 s3-1.35,3-3V15z M12.5,4c1.65,0,3,1.35,3,3h2c0-2.76-2.24-5-5-5l0,0c-2.76,0-5,2.24-5,5c0,1.43,0.6,2.71,1.55,3.62l-2.35,3.9 C6.02,14.66,5.5,15.27,5.5,16c0,0.83,0.67,1.5,1.5,1.5s1.5-0.67,1.5-1.5c0-0.16-0.02-0.31-0.07-0.45l3.38-5.63 C10.49,9.61,9.5,8.42,9.5,7C9.5,5.35,10.85,4,12.5,4z M17,13c-0.64,0-1.23,0.2-1.72,0.54l-3.05-5.07C11.53,8.35,11,7.74,11,7 c0-0.83,0.67-1.5,1.5-1.5S14,6.17,14,7c0,0.15-0.02,0.29-0.06,0.43l2.19,3.65C16.41,11.03,16.7,11,17,11l0,0c2.76,0,5,2.24,5,5 c0,2.76-2.24,5-5,5c-1.85,0-3.47-1.01-4.33-2.5l2.67,0C15.82,18.82,16.39,19,17,19c1.65,0,3-1.35,3-3S18.65,13,17,13z\"/></g>";

        private const string KeyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";

        /// <summary>
        /// Inserted with AddMarkupContent in RenderGuideCard, so the tags render as an ordered list
        /// instead of showing as escaped text.
        /// </summary>
        private const string IntegrationGuideMarkup =
            "<ol><li>Create an incoming webhook in Slack / Discord (or use any HTTP endpoint).</li>" +
            "<li>Paste the URL, optionally set a signing secret, and pick the alert categories.</li>" +
            "<li>Click \"Save\", then \"Test Webhook\" to verify connectivity.</li>" +
            "<li>MelneVex will POST an alert whenever a matching platform event occurs.</li></ol>";

        /// <summary>
        /// Used only for the browser confirm dialog in Delete.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ILogger<Webhooks> Logger { get; set; } = default!;
        [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
        [Inject] private ILocalizationService Loc { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private WebhookService WebhookSvc { get; set; } = default!;

        /// <summary>
        /// Starts true so the first render, which happens before OnInitializedAsync finishes, shows
        /// the spinner instead of an empty form.
        /// </summary>
        private bool _loading = true;
        private bool _saving;
        private bool _testing;

        /// <summary>
        /// Stored copy used by the status card, the test send and Delete. The form fields below can
        /// drift from it until Save replaces it.
        /// </summary>
        private WebhookConfig? _config;
        private string _url = "";
        private string? _secret;
        private bool _isEnabled = true;
        /// <summary>
        /// These initializers are the defaults for a new hook. Delete resets the fields to the same
        /// values, so change both places together.
        /// </summary>
        private bool _triggerError = true;
        private bool _triggerWarning;
        private bool _triggerBackupFailure = true;
        private bool _triggerContainerDown = true;
        private bool _triggerSecurityEvent = true;
        /// <summary>
        /// Null hides the result alert. _testOk chooses between the success and error severity of
        /// that alert.
        /// </summary>
        private string? _testResult;
        private bool _testOk;

        /// <summary>
        /// Blazor diffs frames by sequence number within each sibling range. Each call site
        /// therefore keeps a fixed number, and the helpers claim sequence+1 up to sequence+5.
        /// Callers space their calls by 10 so these ranges never overlap; for example, AddText at
        /// 20 uses 20 to 24, leaving room before the next call at 30.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Loc["WebhooksTitle"])));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "window-page");

            AddText(builder, 10, Typo.h3, "mb-2", "Webhooks");
            AddText(builder, 20, Typo.body2, "mb-4",
                "Send platform alerts (errors, warnings, backup failures, container outages, security events) to a Slack / Discord / custom endpoint as they happen. Downstream app integration (SSO user/role events) is delivered over NATS, not webhooks — see the SSO event pipeline on /admin/nats.",
                muted: true);

            // While loading, only the spinner renders. The two-column grid replaces it once
            // LoadAsync clears the flag.
            if (_loading)
            {
                builder.OpenComponent<MudStack>(30);
                builder.AddComponentParameter(31, "AlignItems", AlignItems.Center);
                builder.AddComponentParameter(32, "Class", "my-8");
                builder.AddAttribute(33, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudProgressCircular>(0);
                    stack.AddComponentParameter(1, "Indeterminate", true);
                    stack.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudGrid>(40);
                builder.AddAttribute(41, "ChildContent", (RenderFragment)(grid =>
                {
                    // 8 plus 4 fill MudGrid's 12 columns at the md breakpoint. AddColumn also sets
                    // xs to 12, so on small screens each column takes the full width and they
                    // stack.
                    AddColumn(grid, 0, 8, RenderMainColumn);
                    AddColumn(grid, 10, 4, RenderSideColumn);
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private void RenderMainColumn(RenderTreeBuilder builder)
        {
            AddPaper(builder, 0, "pa-4", RenderConfigurationCard);
            AddPaper(builder, 10, "pa-4 mt-4", RenderTriggersCard);
        }

        private void RenderSideColumn(RenderTreeBuilder builder)
        {
            AddPaper(builder, 0, "pa-4", RenderStatusCard);
            AddPaper(builder, 10, "pa-4 mt-4", RenderGuideCard);
        }

        private void RenderConfigurationCard(RenderTreeBuilder builder)
        {
            AddText(builder, 0, Typo.h5, "mb-3", "Webhook Configuration");

            builder.OpenComponent<MudStack>(10);
            builder.AddComponentParameter(11, "Spacing", 3);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudTextField<string>>(0);
                stack.AddComponentParameter(1, "Label", "Webhook URL");
                stack.AddComponentParameter(2, "Placeholder", "https://downstream.example/api/sso/user-deleted");
                stack.AddComponentParameter(3, "HelperText", "The exact URL the downstream app provides. MelneVex will POST JSON payloads here.");
                stack.AddComponentParameter(4, "Variant", Variant.Outlined);
                stack.AddComponentParameter(5, "Adornment", Adornment.Start);
                stack.AddComponentParameter(6, "AdornmentIcon", WebhookIcon);
                stack.AddComponentParameter(7, "Value", _url);
                // The callback is created with this component as receiver, so each edit re-renders
                // the page. The value only reaches the field; it is stored when Save runs.
                stack.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _url = value));
                stack.CloseComponent();

                stack.OpenComponent<MudTextField<string>>(10);
                stack.AddComponentParameter(11, "Label", "Signing Secret");
                stack.AddComponentParameter(12, "Placeholder", "Leave empty to disable HMAC verification");
                stack.AddComponentParameter(13, "HelperText", "HMAC-SHA256 secret shared with the downstream app. MelneVex signs each request; the receiver verifies authenticity.");
                stack.AddComponentParameter(14, "Variant", Variant.Outlined);
                // Password input masks the text. LoadAsync copies the stored secret into _secret,
                // so the field is prefilled with it.
                stack.AddComponentParameter(15, "InputType", InputType.Password);
                stack.AddComponentParameter(16, "Adornment", Adornment.Start);
                stack.AddComponentParameter(17, "AdornmentIcon", KeyIcon);
                stack.AddComponentParameter(18, "Value", _secret);
                stack.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _secret = value));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(20);
                stack.AddComponentParameter(21, "Row", true);
                stack.AddComponentParameter(22, "Spacing", 2);
                stack.AddComponentParameter(23, "AlignItems", AlignItems.Center);
                stack.AddAttribute(24, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudSwitch<bool>>(0);
                    row.AddComponentParameter(1, "Label", "Enabled");
                    row.AddComponentParameter(2, "Color", Color.Success);
                    row.AddComponentParameter(3, "Value", _isEnabled);
                    row.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _isEnabled = value));
                    row.CloseComponent();

                    row.OpenComponent<MudSpacer>(5);
                    row.CloseComponent();

                    // Test and Save each pass their own busy flag, so each button disables and
                    // shows a spinner only while its own action runs.
                    AddActionButton(row, 10, Variant.Outlined, Color.Info, TestWebhook, _testing, "Test Webhook");
                    AddActionButton(row, 20, Variant.Filled, Color.Primary, Save, _saving, "Save");
                }));
                stack.CloseComponent();

                if (_testResult != null)
                {
                    // Copied into a local because the alert's content lambda runs later, when the
                    // child renders, and must show the value from this render pass.
                    var message = _testResult;
                    stack.OpenComponent<MudAlert>(30);
                    stack.AddComponentParameter(31, "Severity", _testOk ? Severity.Success : Severity.Error);
                    stack.AddComponentParameter(32, "Class", "mt-2");
                    stack.AddAttribute(33, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, message)));
                    stack.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        private void RenderTriggersCard(RenderTreeBuilder builder)
        {
            AddText(builder, 0, Typo.h5, "mb-3", "Trigger Events");
            AddText(builder, 10, Typo.body2, "mb-3", "Select which event types should trigger a webhook delivery.", muted: true);

            builder.OpenComponent<MudStack>(20);
            builder.AddComponentParameter(21, "Spacing", 1);
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(list =>
            {
                // Each checkbox writes through its setter lambda to one field. Changes reach
                // storage only when Save builds a new configuration from these fields.
                AddTriggerCheckBox(list, 0, "Errors", _triggerError, value => _triggerError = value);
                AddTriggerCheckBox(list, 10, "Warnings", _triggerWarning, value => _triggerWarning = value);
                AddTriggerCheckBox(list, 20, "Backup Failures", _triggerBackupFailure, value => _triggerBackupFailure = value);
                AddTriggerCheckBox(list, 30, "Container Down", _triggerContainerDown, value => _triggerContainerDown = value);
                AddTriggerCheckBox(list, 40, "Security Events", _triggerSecurityEvent, value => _triggerSecurityEvent = value);
            }));
            builder.CloseComponent();
        }

        private void RenderStatusCard(RenderTreeBuilder builder)
        {
            AddText(builder, 0, Typo.h6, "mb-3", "Status");

            // Local copy keeps the chip and row lambdas, which run after this method returns, on
            // one non-null configuration.
            var config = _config;
            if (config == null)
            {
                // With no stored configuration, neither the table nor the Delete button renders,
                // so Delete can only be clicked once a configuration exists.
                AddText(builder, 40, Typo.body2, null, "No webhook configured.", muted: true);
                return;
            }

            builder.OpenComponent<MudSimpleTable>(10);
            builder.AddComponentParameter(11, "Dense", true);
            builder.AddComponentParameter(12, "Hover", true);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(table =>
            {
                table.OpenElement(0, "tbody");

                table.OpenElement(1, "tr");
                table.OpenElement(2, "td");
                table.AddContent(3, "Status");
                table.CloseElement();
                table.OpenElement(4, "td");
                table.OpenComponent<MudChip<string>>(5);
                // The chip reflects the stored IsEnabled, not the unsaved switch in the form.
                table.AddComponentParameter(6, "Color", config.IsEnabled ? Color.Success : Color.Default);
                table.AddComponentParameter(7, "Size", Size.Small);
                table.AddAttribute(8, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, config.IsEnabled ? "Active" : "Disabled")));
                table.CloseComponent();
                table.CloseElement();
                table.CloseElement();

                AddTextRow(table, 20, "Trigger Count", config.TriggerCount.ToString());
                // FormatLocal returns null for a missing timestamp, so the coalesce supplies
                // "Never" here and "-" for Updated. The Created row has no fallback.
                AddTextRow(table, 30, "Last Triggered", FormatLocal(config.LastTriggeredAt) ?? "Never");
                AddTextRow(table, 40, "Created", FormatLocal(config.CreatedAt));
                AddTextRow(table, 50, "Updated", FormatLocal(config.UpdatedAt) ?? "-");

                table.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(20);
            builder.AddComponentParameter(21, "Variant", Variant.Text);
            builder.AddComponentParameter(22, "Color", Color.Error);
            builder.AddComponentParameter(23, "Class", "mt-4");
            builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
            // Disabled while either Save or Delete is running, because both actions set _saving.
            builder.AddComponentParameter(25, "Disabled", _saving);
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Delete Webhook")));
            builder.CloseComponent();
        }

        private void RenderGuideCard(RenderTreeBuilder builder)
        {
            AddText(builder, 0, Typo.h6, "mb-2", "Integration Guide");

            builder.OpenComponent<MudText>(10);
            builder.AddComponentParameter(11, "Typo", Typo.body2);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(0, IntegrationGuideMarkup)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Both the main and side columns go through this helper. mediumWidth is the share of
        /// MudGrid's 12 columns used from md upward.
        /// </summary>
        private static void AddColumn(RenderTreeBuilder builder, int sequence, int mediumWidth, RenderFragment content)
        {
            builder.OpenComponent<MudItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "xs", 12);
            builder.AddComponentParameter(sequence + 2, "md", mediumWidth);
            builder.AddAttribute(sequence + 3, "ChildContent", content);
            builder.CloseComponent();
        }

        private static void AddPaper(RenderTreeBuilder builder, int sequence, string cssClass, RenderFragment content)
        {
            builder.OpenComponent<MudPaper>(sequence);
            builder.AddComponentParameter(sequence + 1, "Class", cssClass);
            builder.AddComponentParameter(sequence + 2, "Elevation", 2);
            builder.AddAttribute(sequence + 3, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Optional parameters are added only when given. Skipping sequence numbers is allowed as
        /// long as each call site keeps the same ones. muted sets Color.Default on the text.
        /// </summary>
        private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string? cssClass, string text, bool muted = false)
        {
            builder.OpenComponent<MudText>(sequence);
            builder.AddComponentParameter(sequence + 1, "Typo", typo);
            if (muted)
                builder.AddComponentParameter(sequence + 2, "Color", Color.Default);
            if (cssClass != null)
                builder.AddComponentParameter(sequence + 3, "Class", cssClass);
            builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// While busy, the button is disabled and a small spinner precedes the label. The click
        /// runs onClick through an EventCallback bound to this component, so the page re-renders
        /// once the task completes.
        /// </summary>
        private void AddActionButton(RenderTreeBuilder builder, int sequence, Variant variant, Color color, Func<Task> onClick, bool busy, string text)
        {
            builder.OpenComponent<MudButton>(sequence);
            builder.AddComponentParameter(sequence + 1, "Variant", variant);
            builder.AddComponentParameter(sequence + 2, "Color", color);
            builder.AddComponentParameter(sequence + 3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddComponentParameter(sequence + 4, "Disabled", busy);
            builder.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(content =>
            {
                if (busy)
                {
                    content.OpenComponent<MudProgressCircular>(0);
                    content.AddComponentParameter(1, "Size", Size.Small);
                    content.AddComponentParameter(2, "Indeterminate", true);
                    content.AddComponentParameter(3, "Class", "mr-2");
                    content.CloseComponent();
                }
                content.AddContent(4, text);
            }));
            builder.CloseComponent();
        }

        private void AddTriggerCheckBox(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setValue)
        {
            builder.OpenComponent<MudCheckBox<bool>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Label", label);
            builder.AddComponentParameter(sequence + 2, "Value", value);
            builder.AddComponentParameter(sequence + 3, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one two-cell row from sequence to sequence+4. A null value renders an empty value
        /// cell.
        /// </summary>
        private static void AddTextRow(RenderTreeBuilder builder, int sequence, string label, string? value)
        {
            builder.OpenElement(sequence, "tr");
            builder.OpenElement(sequence + 1, "td");
            builder.AddContent(sequence + 2, label);
            builder.CloseElement();
            builder.OpenElement(sequence + 3, "td");
            builder.AddContent(sequence + 4, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// A null input gives null, which callers replace with their own fallback. ToLocalTime uses
        /// the time zone of the process running the component and treats a value of Unspecified
        /// kind as UTC. HH is a 24-hour clock, so 2 pm shows as 14.
        /// </summary>
        private static string? FormatLocal(DateTime? value) =>
            value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Blazor renders once before this task completes and again after it finishes, which is
        /// when the grid replaces the spinner.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadAsync();
        }

        /// <summary>
        /// Also called after a test send. There it overwrites any unsaved form edits with the
        /// stored values and briefly shows the spinner again.
        /// </summary>
        private async Task LoadAsync()
        {
            _loading = true;
            var configs = await ErrorHandler.RunAsync(
                () => WebhookSvc.GetAllAsync(),
                "Failed to load webhook settings", "Webhooks.LoadAsync");

            // The pattern is false for both null and an empty list, which leaves the form defaults
            // in place. Only the first configuration returned is loaded and edited.
            if (configs is { Count: > 0 })
            {
                _config = configs[0];
                _url = _config.Url;
                _secret = _config.Secret;
                _isEnabled = _config.IsEnabled;
                _triggerError = _config.TriggerOnError;
                _triggerWarning = _config.TriggerOnWarning;
                _triggerBackupFailure = _config.TriggerOnBackupFailure;
                _triggerContainerDown = _config.TriggerOnContainerDown;
                _triggerSecurityEvent = _config.TriggerOnSecurityEvent;
            }
            _loading = false;
        }

        private async Task Save()
        {
            if (string.IsNullOrWhiteSpace(_url) || !Uri.TryCreate(_url, UriKind.Absolute, out _))
            {
                Snackbar.Add("Please enter a valid URL (e.g., https://downstream.example/api/sso/user-deleted)", Severity.Error);
                return;
            }

            _saving = true;
            // Clearing hides a test result that belonged to the configuration before this save.
            _testResult = null;

            // Built from the form fields alone. An empty or null secret is sent as null, and the
            // URL is trimmed.
            var config = new WebhookConfig
            {
                Url = _url.Trim(),
                Secret = string.IsNullOrEmpty(_secret) ? null : _secret.Trim(),
                IsEnabled = _isEnabled,
                TriggerOnError = _triggerError,
                TriggerOnWarning = _triggerWarning,
                TriggerOnBackupFailure = _triggerBackupFailure,
                TriggerOnContainerDown = _triggerContainerDown,
                TriggerOnSecurityEvent = _triggerSecurityEvent
            };

            var result = await ErrorHandler.RunAsync(
                () => WebhookSvc.UpsertAsync(config),
                "Could not save webhook settings", "Webhooks.Save");
            // Only a non-null result replaces _config and shows the success snackbar. Otherwise
            // _config keeps its previous value, and any error message is left to ErrorHandler.
            if (result != null)
            {
                _config = result;
                Snackbar.Add("Webhook settings saved.", Severity.Success);
            }
            _saving = false;
        }

        private async Task TestWebhook()
        {
            // Uses the stored configuration, so the test goes to the last saved URL and secret,
            // not to unsaved edits. A saved hook that is disabled is refused the same way as a
            // missing one.
            if (_config == null || !_config.IsEnabled)
            {
                Snackbar.Add("Save and enable the webhook first.", Severity.Warning);
                return;
            }

            _testing = true;
            _testResult = null;

            try
            {
                // Sends a fixed test-kind event through the service. The returned bool alone
                // decides the alert text, its severity and the snackbar.
                var ok = await WebhookSvc.SendAsync(
                    _config,
                    WebhookEventKind.Test,
                    "MelneVex Test Alert",
                    "This is a test alert from MelneVex Control Center. If you received this, your webhook is configured correctly.",
                    null);

                _testOk = ok;
                _testResult = ok
                    ? "Test webhook sent successfully. Check the downstream app's logs to confirm receipt."
                    : "Test webhook failed to send. Check the URL and ensure the endpoint is reachable.";

                if (ok)
                    Snackbar.Add("Test webhook sent.", Severity.Success);
                else
                    Snackbar.Add("Test webhook failed. See message below.", Severity.Error);

                // Reloads so the status card shows the stored values after the send.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // Covers exceptions from either SendAsync or the reload. Each is logged with its
                // type name, and its message is shown in both the alert and a snackbar.
                Logger.LogError(ex, "[Webhooks] TestWebhook: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
                _testOk = false;
                _testResult = "Error sending test webhook: " + ex.Message;
                Snackbar.Add("Error sending test webhook: " + ex.Message, Severity.Error);
            }
            finally
            {
                // Runs on every path, so the Test button never stays disabled after success,
                // failure or an exception.
                _testing = false;
            }
        }

        private async Task Delete()
        {
            // The button is hidden when _config is null, but this guard also keeps the Id access
            // below from dereferencing null.
            if (_config == null) return;
            // Calls the browser's global confirm function. Cancel returns false and exits before
            // any state changes.
            var confirmed = await JS.InvokeAsync<bool>("confirm", "Delete this webhook configuration? This cannot be undone.");
            if (!confirmed) return;

            _saving = true;
            await ErrorHandler.RunAsync(
                () => WebhookSvc.DeleteAsync(_config.Id),
                "Could not delete webhook", "Webhooks.Delete");
            // After the delete call returns, the form resets to the same defaults as the field
            // initializers and the stored copy is cleared. The status card then shows "No webhook
            // configured."
            _config = null;
            _url = "";
            _secret = null;
            _isEnabled = true;
            _triggerError = true;
            _triggerWarning = false;
            _triggerBackupFailure = true;
            _triggerContainerDown = true;
            _triggerSecurityEvent = true;
            _testResult = null;
            Snackbar.Add("Webhook deleted.", Severity.Success);
            _saving = false;
        }
    }
}
