/*
 * Shows the last step of a wizard that moves the admin service's control-plane database to
 * PostgreSQL. On entry it polls the setup status endpoint until the service reports a PostgreSQL
 * backend on the target host. It then renders one of three views from the shared wizard state.
 * VerifyAsync writes State.Verify and State.VerifyErrorMessage, while IsValid, ValidateAsync and
 * BuildRenderTree only read them, so the step counts as valid only after a successful poll. The
 * failure view can go back through the OnBackToPromote callback, and both the success and failure
 * views link to /infrastructure.
 */
using System.Net.Http.Json;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Infrastructure.Wizard;

/// <summary>
/// Implements the wizard step contract. Title and Description are fixed English strings, while all
/// body text comes from Loc keys.
/// </summary>
public class VerifyStep : ComponentBase, IWizardStep
{
    /// <summary>
    /// SVG path markup passed directly to MudIcon.Icon in the success view; ErrorIcon plays the
    /// same role in the failure view.
    /// </summary>
    private const string CheckCircleIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    private const string ErrorIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";

    /// <summary>
    /// Carries the target connection details and the verify outcome. It is read both while polling
    /// and while rendering, so it must be set before the step is entered or rendered.
    /// </summary>
    [Parameter, EditorRequired]
    public PromotePostgresWizardState State { get; set; } = null!;

    [Parameter]
    public ILocalizationService Loc { get; set; } = null!;

    /// <summary>
    /// Raised by the failure view's Back button; if the parent binds nothing, the button does
    /// nothing.
    /// </summary>
    [Parameter]
    public EventCallback OnBackToPromote { get; set; }

    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private Microsoft.Extensions.Logging.ILogger<VerifyStep> Logger { get; set; } = null!;

    public string Title => "Verify";
    public string Description => "Wait for the service to come back on PostgreSQL";

    /// <summary>
    /// True only after a poll has matched; Waiting and Failed both keep the wizard from treating
    /// this step as complete.
    /// </summary>
    public bool IsValid => State.Verify == PromotePostgresWizardState.VerifyStatus.Success;

    /// <summary>
    /// Entering the step starts polling and returns its outcome, while leaving is always allowed
    /// because the step has nothing to undo.
    /// </summary>
    public Task<bool> OnEnterAsync() => VerifyAsync();

    public Task<bool> OnLeaveAsync() => Task.FromResult(true);

    public Task<bool> ValidateAsync() => Task.FromResult(IsValid);

    /// <summary>
    /// Renders a centered stack with one of three branches picked from State.Verify, and each
    /// branch returns early so exactly one appears. Any value other than Waiting or Success falls
    /// through to the failure view. Sequence numbers are fixed literals so Blazor's diff can match
    /// frames between renders; they must stay unique and must not be generated at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, nameof(MudStack.Spacing), 4);
        builder.AddComponentParameter(2, nameof(MudStack.AlignItems), (AlignItems?)AlignItems.Center);
        builder.AddAttribute(3, nameof(MudStack.ChildContent), (RenderFragment)(content =>
        {
            // Shows only a spinner and progress text, with no buttons, so the user cannot act
            // until polling ends.
            if (State.Verify == PromotePostgresWizardState.VerifyStatus.Waiting)
            {
                content.OpenComponent<MudProgressCircular>(4);
                content.AddComponentParameter(5, nameof(MudProgressCircular.Indeterminate), true);
                content.AddComponentParameter(6, nameof(MudProgressCircular.Color), Color.Primary);
                content.AddComponentParameter(7, nameof(MudProgressCircular.Size), Size.Large);
                content.CloseComponent();
                content.AddMarkupContent(8, "\n        ");
                content.OpenComponent<MudText>(9);
                content.AddComponentParameter(10, nameof(MudText.Typo), Typo.h6);
                content.AddAttribute(11, nameof(MudText.ChildContent), (RenderFragment)(text => text.AddContent(12, Loc["PromoteVerifying"])));
                content.CloseComponent();
                content.AddMarkupContent(13, "\n        ");
                content.OpenComponent<MudText>(14);
                content.AddComponentParameter(15, nameof(MudText.Typo), Typo.body2);
                content.AddComponentParameter(16, nameof(MudText.Color), Color.Default);
                content.AddAttribute(17, nameof(MudText.ChildContent), (RenderFragment)(text => text.AddContent(18, Loc["PromoteVerifyingDesc"])));
                content.CloseComponent();
                return;
            }

            if (State.Verify == PromotePostgresWizardState.VerifyStatus.Success)
            {
                content.OpenComponent<MudIcon>(19);
                content.AddComponentParameter(20, nameof(MudIcon.Icon), CheckCircleIcon);
                content.AddComponentParameter(21, nameof(MudIcon.Color), Color.Success);
                content.AddComponentParameter(22, nameof(MudIcon.Size), Size.Large);
                content.CloseComponent();
                content.AddMarkupContent(23, "\n        ");
                content.OpenComponent<MudText>(24);
                content.AddComponentParameter(25, nameof(MudText.Typo), Typo.h6);
                content.AddAttribute(26, nameof(MudText.ChildContent), (RenderFragment)(text => text.AddContent(27, Loc["PromoteSuccess"])));
                content.CloseComponent();
                content.AddMarkupContent(28, "\n        ");
                content.OpenComponent<MudText>(29);
                content.AddComponentParameter(30, nameof(MudText.Typo), Typo.body1);
                content.AddComponentParameter(31, nameof(MudText.Color), Color.Default);
                content.AddComponentParameter(32, nameof(MudText.Align), Align.Center);
                content.AddAttribute(33, nameof(MudText.ChildContent), (RenderFragment)(text => text.AddContent(34, Loc["PromoteSuccessDesc"])));
                content.CloseComponent();
                content.OpenComponent<MudPaper>(35);
                content.AddComponentParameter(36, nameof(MudPaper.Class), "pa-4 w-100");
                content.AddComponentParameter(37, nameof(MudPaper.Elevation), 1);
                content.AddComponentParameter(38, nameof(MudPaper.Style), "background:rgba(0,0,0,0.05);");
                content.AddAttribute(39, nameof(MudPaper.ChildContent), (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudStack>(40);
                    paper.AddComponentParameter(41, nameof(MudStack.Spacing), 2);
                    paper.AddAttribute(42, nameof(MudStack.ChildContent), (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<MudText>(43);
                        stack.AddComponentParameter(44, nameof(MudText.Typo), Typo.subtitle1);
                        stack.AddComponentParameter(45, nameof(MudText.Style), "font-weight:600;");
                        stack.AddAttribute(46, nameof(MudText.ChildContent), (RenderFragment)(text => text.AddContent(47, Loc["PromoteRestoreNext"])));
                        stack.CloseComponent();
                        stack.AddMarkupContent(48, "\n                ");
                        stack.OpenElement(49, "code");
                        stack.AddAttribute(50, "style", "display:block;white-space:pre-wrap;font-size:12px;");
                        // The localized template receives format items {0} to {3} as target host,
                        // port, username and database, in that order. A template that references
                        // an index above 3 makes string.Format throw during render.
                        stack.AddContent(51, string.Format(Loc["PromoteRestoreNextCmd"],
                            State.TgtHost, State.TgtPort, State.TgtUsername, State.TgtDatabase));
                        stack.CloseElement();
                    }));
                    paper.CloseComponent();
                }));
                content.CloseComponent();
                content.OpenComponent<MudStack>(52);
                content.AddComponentParameter(53, nameof(MudStack.Row), true);
                content.AddComponentParameter(54, nameof(MudStack.Spacing), 2);
                content.AddComponentParameter(55, nameof(MudStack.Justify), (Justify?)Justify.Center);
                content.AddComponentParameter(56, nameof(MudStack.Class), "w-100");
                content.AddAttribute(57, nameof(MudStack.ChildContent), (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<MudButton>(58);
                    buttons.AddComponentParameter(59, nameof(MudButton.Variant), Variant.Filled);
                    buttons.AddComponentParameter(60, nameof(MudButton.Color), Color.Primary);
                    // Navigates away by link rather than through a wizard callback, so it leaves
                    // the wizard entirely.
                    buttons.AddComponentParameter(61, nameof(MudButton.Href), "/infrastructure");
                    buttons.AddAttribute(62, nameof(MudButton.ChildContent), (RenderFragment)(text => text.AddContent(63, Loc["PromoteBackToInfra"])));
                    buttons.CloseComponent();
                }));
                content.CloseComponent();
                return;
            }

            // Reached for Failed and for any other status value.
            content.OpenComponent<MudIcon>(64);
            content.AddComponentParameter(65, nameof(MudIcon.Icon), ErrorIcon);
            content.AddComponentParameter(66, nameof(MudIcon.Color), Color.Error);
            content.AddComponentParameter(67, nameof(MudIcon.Size), Size.Large);
            content.CloseComponent();
            content.AddMarkupContent(68, "\n        ");
            content.OpenComponent<MudText>(69);
            content.AddComponentParameter(70, nameof(MudText.Typo), Typo.h6);
            content.AddAttribute(71, nameof(MudText.ChildContent), (RenderFragment)(text => text.AddContent(72, Loc["PromoteFailed"])));
            content.CloseComponent();
            content.AddMarkupContent(73, "\n        ");
            content.OpenComponent<MudAlert>(74);
            content.AddComponentParameter(75, nameof(MudAlert.Severity), Severity.Error);
            content.AddComponentParameter(76, nameof(MudAlert.Class), "w-100");
            // Shows either the timeout text or the caught exception's message, depending on which
            // path in VerifyAsync set Failed.
            content.AddAttribute(77, nameof(MudAlert.ChildContent), (RenderFragment)(alert => alert.AddContent(78, State.VerifyErrorMessage)));
            content.CloseComponent();
            content.AddMarkupContent(79, "\n        ");
            content.OpenComponent<MudStack>(80);
            content.AddComponentParameter(81, nameof(MudStack.Row), true);
            content.AddComponentParameter(82, nameof(MudStack.Spacing), 2);
            content.AddAttribute(83, nameof(MudStack.ChildContent), (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<MudButton>(84);
                buttons.AddComponentParameter(85, nameof(MudButton.Variant), Variant.Outlined);
                buttons.AddComponentParameter(86, nameof(MudButton.Color), Color.Primary);
                // Routes through OnBackClicked so an unbound OnBackToPromote is skipped rather
                // than invoked.
                buttons.AddComponentParameter(87, nameof(MudButton.OnClick),
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnBackClicked));
                buttons.AddAttribute(88, nameof(MudButton.ChildContent), (RenderFragment)(text => text.AddContent(89, Loc["Back"])));
                buttons.CloseComponent();
                buttons.AddMarkupContent(90, "\n            ");
                buttons.OpenComponent<MudButton>(91);
                buttons.AddComponentParameter(92, nameof(MudButton.Variant), Variant.Text);
                buttons.AddComponentParameter(93, nameof(MudButton.Href), "/infrastructure");
                buttons.AddAttribute(94, nameof(MudButton.ChildContent), (RenderFragment)(text => text.AddContent(95, Loc["Cancel"])));
                buttons.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task OnBackClicked()
    {
        if (OnBackToPromote.HasDelegate)
            await OnBackToPromote.InvokeAsync();
    }

    /// <summary>
    /// Polls the status endpoint until it reports the target PostgreSQL server or about thirty
    /// seconds pass, records the outcome in State, and returns true only on a match. Failures of a
    /// single poll are swallowed; only the overall timeout or an error outside a poll marks the
    /// step Failed.
    /// </summary>
    private async Task<bool> VerifyAsync()
    {
        // Re-entering the step after a success returns at once, without a new round of polls.
        if (State.Verify == PromotePostgresWizardState.VerifyStatus.Success)
            return true;

        // Clears any error from an earlier attempt so a retry starts from the waiting view.
        State.Verify = PromotePostgresWizardState.VerifyStatus.Waiting;
        State.VerifyErrorMessage = null;
        try
        {
            var started = DateTime.UtcNow;
            // The deadline is checked only at the top of each round, so a round that starts just
            // before 30 seconds still runs its full 2-second wait plus up to 3 seconds of request,
            // and the last result can arrive near 35 seconds. If every request hangs until its
            // timeout, each round takes about 5 seconds and about six polls fit. If requests fail
            // at once, about fifteen fit.
            while (DateTime.UtcNow - started < TimeSpan.FromSeconds(30))
            {
                // The wait comes before the request, so the first poll happens about 2 seconds
                // after entry, not immediately.
                await Task.Delay(2000);
                try
                {
                    // One token bounds both the request and the body read, so a hung connection
                    // costs at most 3 seconds per round.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    var response = await Http.GetAsync("/api/setup/status", cts.Token);
                    if (response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadFromJsonAsync<StatusResponse>(cts.Token);
                        // Both checks must pass. The backend type must equal "postgresql" exactly,
                        // case included, while the host is compared ignoring case. A success
                        // response naming another backend or host, or a non-success status code,
                        // just moves on to the next round without logging.
                        if (body?.ControlPlaneBackend?.BackendType == "postgresql" &&
                            string.Equals(body.ControlPlaneBackend.Host, State.TgtHost, StringComparison.OrdinalIgnoreCase))
                        {
                            State.Verify = PromotePostgresWizardState.VerifyStatus.Success;
                            Snackbar.Add(Loc["PromoteSuccess"], Severity.Success);
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts surface here as cancellation exceptions and connection errors as
                    // request exceptions. Both are logged at debug level only, and the loop
                    // continues.
                    Logger.LogDebug(ex, "[VerifyStep] status poll failed (expected during restart): {ExType}: {ExMessage}",
                        ex.GetType().Name, ex.Message);
                }
            }

            // Reached when the deadline passes with no matching response; the message shown and
            // the report share the same text.
            State.Verify = PromotePostgresWizardState.VerifyStatus.Failed;
            State.VerifyErrorMessage =
                "The service accepted the new configuration but did not come back as PostgreSQL within 30 seconds. " +
                "Check `systemctl status melnevex-admin` and `/opt/melnevex/.env` on the host.";
            ErrorHandler.Report("PostgreSQL verification timed out", "VerifyStep.VerifyAsync",
                State.VerifyErrorMessage);
            return false;
        }
        catch (Exception ex)
        {
            // Catches anything thrown outside the per-poll try and puts the raw exception message
            // into State, so the failure view shows it.
            Logger.LogError(ex, "[VerifyStep] VerifyAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            State.Verify = PromotePostgresWizardState.VerifyStatus.Failed;
            State.VerifyErrorMessage = ex.Message;
            ErrorHandler.Report("PostgreSQL verification failed", "VerifyStep.VerifyAsync", null, ex);
            return false;
        }
    }

    /// <summary>
    /// Holds only the field the check needs, so other properties in the status JSON are ignored.
    /// System.Net.Http.Json matches property names case-insensitively by default.
    /// </summary>
    private class StatusResponse
    {
        public ControlPlaneBackendInfo? ControlPlaneBackend { get; set; }
    }
}
