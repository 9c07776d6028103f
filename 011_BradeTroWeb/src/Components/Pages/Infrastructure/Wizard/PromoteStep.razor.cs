/*
 * Renders the confirmation step of the wizard that moves storage from SQLite to PostgreSQL, and
 * runs the switch when the admin confirms. The page is built by hand in BuildRenderTree from a
 * warning, a source/target summary, a list of consequences, a promote button and an optional error
 * alert. All of these read the shared PromotePostgresWizardState, which earlier steps fill with
 * the target connection details and test result. Clicking the button runs RunPromoteAsync, which
 * posts those details to /api/setup/promote. It then writes Promoting, PromoteResult, Verify and
 * PromoteErrorMessage back into the same state, so the wizard and later renders see the outcome.
 */
using BradeTro.Web.Components.Wizard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using MudBlazor;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Components.Pages.Infrastructure.Wizard;

public class PromoteStep : ComponentBase, IWizardStep
{
    /// <summary>
    /// Inline SVG markup that is passed straight to MudIcon as its Icon value, so the icon needs no
    /// icon-set import.
    /// </summary>
    private const string ArrowForwardIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>";

    private const string CheckCircleIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    /// <summary>
    /// SVG markup used as the StartIcon of the promote button.
    /// </summary>
    private const string PromoteIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M16,18v2H8v-2H16z M11,7.99V16h2V7.99h3L12,4L8,7.99H11z\"/></g>";

    /// <summary>
    /// Gives every summary label the same minimum width so the values line up in one column.
    /// </summary>
    private const string LabelStyle = "min-width:140px;font-weight:500;";

    /// <summary>
    /// Shared with the other wizard steps; every render and the promote call read it, and the
    /// promote call writes its results into it.
    /// </summary>
    [Parameter, EditorRequired]
    public PromotePostgresWizardState State { get; set; } = default!;

    [Parameter]
    public ILocalizationService Loc { get; set; } = null!;

    [Inject]
    private HttpClient Http { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private UserErrorHandler ErrorHandler { get; set; } = default!;

    [Inject]
    private ILogger<PromoteStep> Logger { get; set; } = default!;

    public string Title => "Promote";
    public string Description => "Confirm and switch the backend";

    /// <summary>
    /// The step counts as valid once the target connection test has succeeded, even before
    /// promotion has run. It turns invalid while a promotion is in flight, so the wizard's
    /// navigation is held until the request finishes.
    /// </summary>
    public bool IsValid => State.TgtTest == PromotePostgresWizardState.TestStatus.Success
                         && !State.Promoting;

    /// <summary>
    /// Entering and leaving are never blocked by this step; only IsValid gates progress.
    /// </summary>
    public Task<bool> OnEnterAsync() => Task.FromResult(true);
    public Task<bool> OnLeaveAsync() => Task.FromResult(true);
    public Task<bool> ValidateAsync() => Task.FromResult(IsValid);

    /// <summary>
    /// Draws the five sections top to bottom in a single MudStack. RenderLastError adds nothing
    /// when there is no error.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 4);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            RenderWarning(content);
            RenderSummary(content);
            RenderWhatHappens(content);
            RenderPromoteButton(content);
            RenderLastError(content);
        }));
        builder.CloseComponent();
    }

    private void RenderWarning(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Warning);
        builder.AddComponentParameter(2, "Class", "w-100");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudStack>(0);
            alert.AddComponentParameter(1, "Spacing", 1);
            alert.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
            {
                // Localized text is passed as an object and written with AddContent, so any value
                // the Loc indexer returns is shown through its string form.
                RenderText(stack, Typo.body1, "font-weight:600;", Loc["PromoteConfirmWarn"]);
                RenderText(stack, Typo.body2, null, Loc["PromoteConfirmWarnDesc"]);
            }));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSummary(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Spacing", 2);
            paper.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
            {
                RenderText(stack, Typo.h6, null, Loc["PromoteSummary"]);

                stack.OpenComponent<MudStack>(0);
                stack.AddComponentParameter(1, "Row", true);
                stack.AddComponentParameter(2, "Spacing", 2);
                stack.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
                stack.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
                {
                    RenderChip(row, Color.Info, "SQLite");

                    row.OpenComponent<MudIcon>(0);
                    row.AddComponentParameter(1, "Icon", ArrowForwardIcon);
                    row.CloseComponent();

                    RenderChip(row, Color.Success, "PostgreSQL");
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudDivider>(5);
                stack.AddComponentParameter(6, "Class", "my-2");
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(7);
                stack.AddComponentParameter(8, "Spacing", 1);
                stack.AddAttribute(9, "ChildContent", (RenderFragment)(rows =>
                {
                    // A missing CurrentBackend or SqlitePath gives a null value, which renders an
                    // empty code element rather than throwing.
                    RenderSummaryRow(rows, $"{Loc["PromoteFrom"]}:", "code",
                        State.CurrentBackend?.SqlitePath);
                    // Joins host, port and database into one line; for example, host "pg1", port
                    // 5432 and database "hub" show as "pg1:5432/hub". The password is left out of
                    // the summary.
                    RenderSummaryRow(rows, $"{Loc["PromoteTo"]}:", "code",
                        $"{State.TgtHost}:{State.TgtPort}/{State.TgtDatabase}");
                    RenderSummaryRow(rows, $"{Loc["PromoteUserLabel"]}:", "code",
                        State.TgtUsername);
                    // With SSL on, the CA path is appended as-is; a null path yields "Require (CA:
                    // )".
                    RenderSummaryRow(rows, "SSL:", "span",
                        State.TgtUseSsl ? "Require (CA: " + State.TgtRootCaPath + ")" : "Disabled");
                }));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderWhatHappens(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddComponentParameter(3, "Style", "background:rgba(0,0,0,0.05);");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddComponentParameter(1, "Spacing", 2);
            paper.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
            {
                RenderText(stack, Typo.subtitle1, "font-weight:600;", Loc["PromoteWhatHappens"]);

                stack.OpenComponent<MudList<string>>(0);
                stack.AddComponentParameter(1, "Dense", true);
                stack.AddAttribute(2, "ChildContent", (RenderFragment)(list =>
                {
                    RenderListItem(list, Color.Success, Loc["PromoteStep1"]);
                    RenderListItem(list, Color.Success, Loc["PromoteStep2"]);
                    RenderListItem(list, Color.Success, Loc["PromoteStep3"]);
                    RenderListItem(list, Color.Success, Loc["PromoteStep4"]);
                    // The last consequence uses the warning color to set it apart from the four
                    // success-colored steps.
                    RenderListItem(list, Color.Warning, Loc["PromoteStep5"]);
                }));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The button is colored as an error because the action is destructive. It is disabled while
    /// Promoting is true, but RunPromoteAsync also guards itself, because a second click can land
    /// before the disabled state is rendered.
    /// </summary>
    private void RenderPromoteButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Filled);
        builder.AddComponentParameter(2, "Color", Color.Error);
        builder.AddComponentParameter(3, "Size", Size.Large);
        builder.AddComponentParameter(4, "FullWidth", true);
        builder.AddComponentParameter(5, "StartIcon", PromoteIcon);
        builder.AddComponentParameter(6, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, RunPromoteAsync));
        builder.AddComponentParameter(7, "Disabled", State.Promoting);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(button =>
        {
            // Swaps the label for a spinner and the in-progress text while the request runs. Each
            // branch uses its own sequence numbers, so the diff treats them as different content.
            if (State.Promoting)
            {
                button.OpenComponent<MudProgressCircular>(0);
                button.AddComponentParameter(1, "Size", Size.Small);
                button.AddComponentParameter(2, "Indeterminate", true);
                button.AddComponentParameter(3, "Class", "mr-2");
                button.CloseComponent();

                button.OpenElement(4, "span");
                button.AddContent(5, Loc["PromotePromoting"]);
                button.CloseElement();
            }
            else
            {
                button.OpenElement(6, "span");
                button.AddContent(7, Loc["PromoteNow"]);
                button.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderLastError(RenderTreeBuilder builder)
    {
        // Nothing is rendered when there is no error, so the alert only appears after
        // State.LastError is set.
        if (string.IsNullOrEmpty(State.LastError)) return;

        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Error);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        // The callback is created with this component as receiver, so Blazor re-renders the step
        // after State.ClearError runs.
        builder.AddComponentParameter(4, "CloseIconClicked",
            EventCallback.Factory.Create<MudAlert>(this, () => State.ClearError()));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(alert =>
        {
            alert.AddContent(0, State.LastError);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A null typo or style skips that parameter entirely, so MudText keeps its own default instead
    /// of receiving null.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, Typo? typo, string? style, object? text)
    {
        builder.OpenComponent<MudText>(0);
        if (typo.HasValue)
            builder.AddComponentParameter(1, "Typo", typo.Value);
        if (style != null)
            builder.AddComponentParameter(2, "Style", style);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(inner =>
        {
            inner.AddContent(0, text);
        }));
        builder.CloseComponent();
    }

    private static void RenderChip(RenderTreeBuilder builder, Color color, string text)
    {
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Color", (Color?)color);
        builder.AddComponentParameter(2, "Size", (Size?)Size.Small);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(inner =>
        {
            inner.AddContent(0, text);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// valueElement is a raw HTML tag name, "code" for literal values or "span" for prose. A null
    /// value renders an empty element.
    /// </summary>
    private static void RenderSummaryRow(RenderTreeBuilder builder, string label, string valueElement, string? value)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(row =>
        {
            RenderText(row, null, LabelStyle, label);

            row.OpenElement(0, valueElement);
            row.AddContent(1, value);
            row.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Every item gets the same check icon; only iconColor distinguishes them.
    /// </summary>
    private static void RenderListItem(RenderTreeBuilder builder, Color iconColor, object? text)
    {
        builder.OpenComponent<MudListItem<string>>(0);
        builder.AddComponentParameter(1, "Icon", CheckCircleIcon);
        builder.AddComponentParameter(2, "IconColor", iconColor);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(inner =>
        {
            inner.AddContent(0, text);
        }));
        builder.CloseComponent();
    }

    private async Task RunPromoteAsync()
    {
        // Re-entrance guard: a click that arrives while a request is running is ignored.
        if (State.Promoting) return;
        // Clears results from any earlier attempt and sets Verify to Waiting before the call.
        // StateHasChanged then makes the spinner and disabled button visible before the first
        // await yields.
        State.Promoting = true;
        State.PromoteErrorMessage = null;
        State.PromoteResult = null;
        State.Verify = PromotePostgresWizardState.VerifyStatus.Waiting;
        State.ClearError();
        StateHasChanged();

        try
        {
            // One 60-second token covers both the POST and reading the JSON body. When it fires,
            // the resulting cancellation exception falls into the catch below and is reported like
            // any other failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

            // The anonymous object is serialized as the request body. RootCaPath is sent only when
            // SSL is on, so a path left from an earlier SSL choice is not sent once SSL is off.
            var response = await Http.PostAsJsonAsync(
                "/api/setup/promote",
                new
                {
                    Host = State.TgtHost,
                    Port = State.TgtPort,
                    Database = State.TgtDatabase,
                    Username = State.TgtUsername,
                    Password = State.TgtPassword,
                    UseSsl = State.TgtUseSsl,
                    RootCaPath = State.TgtUseSsl ? State.TgtRootCaPath : (string?)null
                }, cts.Token);

            if (response.IsSuccessStatusCode)
            {
                // A 2xx reply still has to carry Success == true. A body that deserializes to
                // null, or a result with Success false, is treated as a failure.
                var result = await response.Content
                    .ReadFromJsonAsync<PromotePostgresWizardState.PromoteStepResult>(cts.Token);

                State.PromoteResult = result;
                if (result?.Success == true)
                {
                    State.Verify = PromotePostgresWizardState.VerifyStatus.Success;
                }
                else
                {
                    State.Verify = PromotePostgresWizardState.VerifyStatus.Failed;
                    // The server's Error text is used when present; otherwise a fixed message
                    // naming the endpoint is used.
                    State.PromoteErrorMessage = result?.Error ?? "Unknown error from /api/setup/promote";
                    ErrorHandler.Report("Promote failed", logContext: "PromoteStep.RunPromoteAsync",
                        detail: State.PromoteErrorMessage, ex: null);
                }
            }
            else
            {
                // For a non-2xx reply, the status code and raw body are combined; for example, a
                // 500 with body "boom" becomes "HTTP 500: boom".
                var detail = await response.Content.ReadAsStringAsync();
                State.Verify = PromotePostgresWizardState.VerifyStatus.Failed;
                State.PromoteErrorMessage = $"HTTP {(int)response.StatusCode}: {detail}";
                ErrorHandler.Report("Promote failed", logContext: "PromoteStep.RunPromoteAsync",
                    detail: State.PromoteErrorMessage, ex: null);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged with their type and message and then reported with the
            // exception itself. PromoteErrorMessage keeps only ex.Message.
            Logger.LogError(ex, "[PromoteStep] RunPromoteAsync: {ExType}: {ExMessage}",
                ex.GetType().Name, ex.Message);
            State.Verify = PromotePostgresWizardState.VerifyStatus.Failed;
            State.PromoteErrorMessage = ex.Message;
            ErrorHandler.Report("Promote failed", logContext: "PromoteStep.RunPromoteAsync",
                detail: null, ex: ex);
        }
        finally
        {
            // Runs on every path, so Promoting is always reset and the button is re-enabled. The
            // final StateHasChanged shows the result or error and lets IsValid allow navigation
            // again.
            State.Promoting = false;
            StateHasChanged();
        }
    }
}
