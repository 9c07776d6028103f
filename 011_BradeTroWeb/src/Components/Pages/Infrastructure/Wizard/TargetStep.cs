/*
 * Renders the target-database step of the PostgreSQL promotion wizard and runs its connection
 * test. Every field is bound directly to the shared PromotePostgresWizardState, so edits are held
 * in State and not in this component. BuildRenderTree lays out an info alert, the field grid, a
 * masked connection-string preview and the test area, which BuildTestStatus picks from
 * State.TgtTest. The test button calls TestTargetAsync, which posts the current values to the
 * server and writes the outcome back into State. IsValid combines the required-field check with
 * the stored test result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Infrastructure.Wizard;

/// <summary>
/// PromotePostgres step — target connection details
/// (Host / Port / Database / Username / Password / Require SSL /
/// Root CA Path) and the "Test connection" action that posts
/// against the <c>/api/setup/test-connection</c> endpoint.
///
/// The step only becomes valid once a connection test has passed.
/// </summary>
public class TargetStep : ComponentBase, IWizardStep
{
    /// <summary>
    /// SVG path markup passed as the Icon of the MudIcon inside the SSL tooltip.
    /// </summary>
    private const string InfoIconSvg =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";

    /// <summary>
    /// Shared wizard state: it holds the Tgt* inputs, the test status and message, the busy flag
    /// and the last error that this step reads and writes.
    /// </summary>
    [Parameter, EditorRequired] public PromotePostgresWizardState State { get; set; } = null!;
    [Parameter] public ILocalizationService Loc { get; set; } = null!;

    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private Microsoft.Extensions.Logging.ILogger<TargetStep> Logger { get; set; } = null!;

    public string Title => "Target";
    public string Description => "PostgreSQL connection details";
    /// <summary>
    /// Both conditions must hold, so blanking the host, database or username makes the step invalid
    /// again even after a successful test.
    /// </summary>
    public bool IsValid => CanTest() && State.TgtTest == PromotePostgresWizardState.TestStatus.Success;

    /// <summary>
    /// Entering and leaving always succeed; only ValidateAsync reports whether the step is
    /// complete.
    /// </summary>
    public Task<bool> OnEnterAsync() => Task.FromResult(true);
    public Task<bool> OnLeaveAsync() => Task.FromResult(true);
    /// <summary>
    /// Wraps the synchronous IsValid so callers that expect the async wizard-step contract get the
    /// same answer.
    /// </summary>
    public Task<bool> ValidateAsync() => Task.FromResult(IsValid);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 4);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudAlert>(0);
            stack.AddComponentParameter(1, "Severity", Severity.Info);
            stack.AddComponentParameter(2, "Class", "w-100");
            stack.AddComponentParameter(3, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, Loc["PromoteTargetInfo"])));
            stack.CloseComponent();

            stack.OpenComponent<MudGrid>(4);
            stack.AddComponentParameter(5, "Spacing", 2);
            stack.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildConnectionFields);
            stack.CloseComponent();

            stack.OpenComponent<MudPaper>(7);
            stack.AddComponentParameter(8, "Class", "pa-3");
            stack.AddComponentParameter(9, "Style", "background:rgba(0,0,0,0.05);font-family:monospace;font-size:12px;word-break:break-all;");
            stack.AddComponentParameter(10, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenElement(0, "code");
                // Builds a preview from the current State with the password always shown as ***.
                // With SSL off it ends in "SslMode=Disable", e.g.
                // "Host=db;Port=5432;Database=app;Username=admin;Password=***;SslMode=Disable".
                // With SSL on it ends in "SslMode=Require;RootCertificate=" followed by the CA
                // path, even when that path is empty.
                paper.AddContent(1,
                    $"Host={State.TgtHost};Port={State.TgtPort};Database={State.TgtDatabase};Username={State.TgtUsername};Password=***;SslMode={(State.TgtUseSsl ? "Require" : "Disable")}{(State.TgtUseSsl ? ";RootCertificate=" + State.TgtRootCaPath : "")}");
                paper.CloseElement();
            }));
            stack.CloseComponent();

            // The region gives BuildTestStatus its own sequence-number scope, so its numbers 0–21
            // cannot clash with the surrounding stack's numbers.
            stack.OpenRegion(11);
            BuildTestStatus(stack);
            stack.CloseRegion();

            // The error alert is added only when State.LastError has text. Its close icon clears
            // the error, and the alert then disappears on the next render.
            if (!string.IsNullOrEmpty(State.LastError))
            {
                stack.OpenComponent<MudAlert>(12);
                stack.AddComponentParameter(13, "Severity", Severity.Error);
                stack.AddComponentParameter(14, "Dense", true);
                stack.AddComponentParameter(15, "ShowCloseIcon", true);
                stack.AddComponentParameter(16, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => State.ClearError()));
                stack.AddComponentParameter(17, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, State.LastError)));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Host and port share a row (sm 8 + 4), and database and username share the next (6 + 6). The
    /// remaining items span full width. The root CA field is added only while SSL is ticked, so
    /// turning SSL off hides it but does not clear State.TgtRootCaPath.
    /// </summary>
    private void BuildConnectionFields(RenderTreeBuilder grid)
    {
        AddGridItem(grid, 0, 8, item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddComponentParameter(1, "Label", Loc["DbHost"]);
            item.AddComponentParameter(2, "Variant", Variant.Outlined);
            item.AddComponentParameter(3, "FullWidth", true);
            item.AddComponentParameter(4, "Placeholder", "db.example.com");
            // Immediate pushes each keystroke into State.TgtHost, so CanTest and the preview
            // update while typing rather than on blur.
            item.AddComponentParameter(5, "Immediate", true);
            item.AddComponentParameter(6, "Value", State.TgtHost);
            item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => State.TgtHost = value));
            item.CloseComponent();
        });

        AddGridItem(grid, 1, 4, item =>
        {
            item.OpenComponent<MudNumericField<int>>(0);
            item.AddComponentParameter(1, "Label", Loc["Port"]);
            item.AddComponentParameter(2, "Variant", Variant.Outlined);
            item.AddComponentParameter(3, "FullWidth", true);
            // Limits the numeric field to the valid TCP port range, 1–65535.
            item.AddComponentParameter(4, "Min", 1);
            item.AddComponentParameter(5, "Max", 65535);
            item.AddComponentParameter(6, "Immediate", true);
            item.AddComponentParameter(7, "Value", State.TgtPort);
            item.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, value => State.TgtPort = value));
            item.CloseComponent();
        });

        AddGridItem(grid, 2, 6, item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddComponentParameter(1, "Label", Loc["DbName"]);
            item.AddComponentParameter(2, "Variant", Variant.Outlined);
            item.AddComponentParameter(3, "FullWidth", true);
            // Shows RequiredError in the field when it is empty. CanTest separately blocks the
            // test while the database name is blank or whitespace.
            item.AddComponentParameter(4, "Required", true);
            item.AddComponentParameter(5, "RequiredError", Loc["DbNameRequired"]);
            item.AddComponentParameter(6, "Value", State.TgtDatabase);
            item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => State.TgtDatabase = value));
            item.CloseComponent();
        });

        AddGridItem(grid, 3, 6, item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddComponentParameter(1, "Label", Loc["DbUsername"]);
            item.AddComponentParameter(2, "Variant", Variant.Outlined);
            item.AddComponentParameter(3, "FullWidth", true);
            item.AddComponentParameter(4, "Value", State.TgtUsername);
            item.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => State.TgtUsername = value));
            item.CloseComponent();
        });

        AddGridItem(grid, 4, null, item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddComponentParameter(1, "Label", Loc["DbPassword"]);
            item.AddComponentParameter(2, "Variant", Variant.Outlined);
            item.AddComponentParameter(3, "FullWidth", true);
            // Masks the typed password. The value is kept in plain form in State.TgtPassword and
            // sent unmasked in the test request.
            item.AddComponentParameter(4, "InputType", InputType.Password);
            item.AddComponentParameter(5, "Value", State.TgtPassword);
            item.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => State.TgtPassword = value));
            item.CloseComponent();
        });

        AddGridItem(grid, 5, null, item =>
        {
            item.OpenComponent<MudStack>(0);
            item.AddComponentParameter(1, "Row", true);
            item.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
            item.AddComponentParameter(3, "Spacing", 2);
            item.AddComponentParameter(4, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudCheckBox<bool>>(0);
                row.AddComponentParameter(1, "Label", Loc["DbUseSsl"]);
                row.AddComponentParameter(2, "Value", State.TgtUseSsl);
                // Toggling SSL re-renders the grid, which adds or removes the root CA field under
                // it.
                row.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => State.TgtUseSsl = value));
                row.CloseComponent();

                row.OpenComponent<MudTooltip>(4);
                row.AddComponentParameter(5, "Text", Loc["DbUseSslHelp"]);
                row.AddComponentParameter(6, "ChildContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<MudIcon>(0);
                    tooltip.AddComponentParameter(1, "Icon", InfoIconSvg);
                    tooltip.AddComponentParameter(2, "Size", Size.Small);
                    tooltip.CloseComponent();
                }));
                row.CloseComponent();
            }));
            item.CloseComponent();
        });

        if (State.TgtUseSsl)
        {
            AddGridItem(grid, 6, null, item =>
            {
                item.OpenComponent<MudTextField<string>>(0);
                item.AddComponentParameter(1, "Label", Loc["DbRootCaPath"]);
                item.AddComponentParameter(2, "Variant", Variant.Outlined);
                item.AddComponentParameter(3, "FullWidth", true);
                item.AddComponentParameter(4, "HelperText", Loc["DbRootCaPathHelp"]);
                item.AddComponentParameter(5, "Value", State.TgtRootCaPath);
                item.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => State.TgtRootCaPath = value));
                item.CloseComponent();
            });
        }
    }

    /// <summary>
    /// Each call opens its own region, so every item's inner sequence numbers can start at 0
    /// without colliding with other items. xs 12 is always set. sm is added only when given, so a
    /// null sm leaves sequence 2 unused, which is allowed.
    /// </summary>
    private static void AddGridItem(RenderTreeBuilder grid, int sequence, int? sm, RenderFragment content)
    {
        grid.OpenRegion(sequence);
        grid.OpenComponent<MudItem>(0);
        grid.AddComponentParameter(1, "xs", 12);
        if (sm.HasValue)
            grid.AddComponentParameter(2, "sm", sm.Value);
        grid.AddComponentParameter(3, "ChildContent", content);
        grid.CloseComponent();
        grid.CloseRegion();
    }

    /// <summary>
    /// Chooses one of four displays from State.TgtTest. The default status shows the test button.
    /// Testing shows a progress bar, and Success shows a success alert. Every other value falls to
    /// the last branch: a failure alert plus a retry button.
    /// </summary>
    private void BuildTestStatus(RenderTreeBuilder builder)
    {
        if (State.TgtTest == default(PromotePostgresWizardState.TestStatus))
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Outlined);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "FullWidth", true);
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestTargetAsync));
            // The button stays disabled until host, database and username are filled and while a
            // test is running.
            builder.AddComponentParameter(5, "Disabled", !CanTest() || State.IsBusy);
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(button =>
            {
                // The in-button spinner shows only while State.IsBusy is set and the status is
                // still the default.
                if (State.IsBusy)
                {
                    button.OpenComponent<MudProgressCircular>(0);
                    button.AddComponentParameter(1, "Size", Size.Small);
                    button.AddComponentParameter(2, "Indeterminate", true);
                    button.AddComponentParameter(3, "Class", "mr-2");
                    button.CloseComponent();
                }
                button.AddContent(4, Loc["DbTestConnection"]);
            }));
            builder.CloseComponent();
        }
        else if (State.TgtTest == PromotePostgresWizardState.TestStatus.Testing)
        {
            builder.OpenComponent<MudProgressLinear>(7);
            builder.AddComponentParameter(8, "Indeterminate", true);
            builder.AddComponentParameter(9, "Color", Color.Info);
            builder.CloseComponent();
        }
        else if (State.TgtTest == PromotePostgresWizardState.TestStatus.Success)
        {
            builder.OpenComponent<MudAlert>(10);
            builder.AddComponentParameter(11, "Severity", Severity.Success);
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(alert => BuildTestResult(alert, Loc["DbTestSuccess"])));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudAlert>(13);
            builder.AddComponentParameter(14, "Severity", Severity.Error);
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(alert => BuildTestResult(alert, Loc["DbTestFailed"])));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(16);
            builder.AddComponentParameter(17, "Variant", Variant.Text);
            builder.AddComponentParameter(18, "Color", Color.Primary);
            builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestTargetAsync));
            // Retry is not disabled by missing fields. TestTargetAsync repeats the CanTest check
            // and returns immediately if it fails.
            builder.AddComponentParameter(20, "Disabled", State.IsBusy);
            builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(button => button.AddContent(0, Loc["DbTestRetry"])));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Shows the heading in bold and State.TgtTestMessage in smaller text under it. After a thrown
    /// exception the message is the empty string set at the start of the test.
    /// </summary>
    private void BuildTestResult(RenderTreeBuilder alert, string heading)
    {
        alert.OpenElement(0, "strong");
        alert.AddContent(1, heading);
        alert.CloseElement();
        alert.AddMarkupContent(2, "<br>");
        alert.OpenElement(3, "span");
        alert.AddAttribute(4, "style", "font-size:12px;");
        alert.AddContent(5, State.TgtTestMessage);
        alert.CloseElement();
    }

    /// <summary>
    /// Whitespace-only values count as missing. Port and password are not checked, so an empty
    /// password can still be tested.
    /// </summary>
    private bool CanTest() =>
        !string.IsNullOrWhiteSpace(State.TgtHost)
        && !string.IsNullOrWhiteSpace(State.TgtDatabase)
        && !string.IsNullOrWhiteSpace(State.TgtUsername);

    /// <summary>
    /// The guard blocks overlapping runs and incomplete input. The state reset and the
    /// StateHasChanged before the first await make the progress bar render while the request is in
    /// flight.
    /// </summary>
    private async Task TestTargetAsync()
    {
        if (!CanTest() || State.IsBusy)
            return;

        State.IsBusy = true;
        State.TgtTest = PromotePostgresWizardState.TestStatus.Testing;
        State.TgtTestMessage = "";
        // Clears any earlier error so the alert from the previous attempt does not stay next to a
        // new result.
        State.ClearError();
        StateHasChanged();

        try
        {
            // Sends the current field values as JSON. RootCaPath is sent as null whenever SSL is
            // off, whatever the hidden field still holds.
            var response = await Http.PostAsJsonAsync("/api/setup/test-connection", new
            {
                Host = State.TgtHost,
                Port = State.TgtPort,
                Database = State.TgtDatabase,
                Username = State.TgtUsername,
                Password = State.TgtPassword,
                UseSsl = State.TgtUseSsl,
                RootCaPath = State.TgtUseSsl ? State.TgtRootCaPath : null,
            });
            // The body is read whatever the HTTP status code is. A missing or unparseable success
            // flag leads to the failure branch, and a body that is not JSON throws into the catch
            // block.
            var body = await response.Content.ReadFromJsonAsync<TestConnectionResponse>();
            // A null body, or a body with Success false, is treated as a failure.
            if (body?.Success == true)
            {
                State.TgtTest = PromotePostgresWizardState.TestStatus.Success;
                // The server version becomes the success detail. The text "OK" is used when the
                // server sends none.
                State.TgtTestMessage = body.ServerVersion ?? "OK";
                Snackbar.Add(Loc["DbTestSuccess"], Severity.Success);
            }
            else
            {
                State.TgtTest = PromotePostgresWizardState.TestStatus.Failed;
                // Uses the server's error text, or "Unknown error" when the body is null or has no
                // Error.
                State.TgtTestMessage = body?.Error ?? "Unknown error";
            }
        }
        catch (Exception ex)
        {
            // Transport and deserialization failures end here. The exception is logged, the step
            // is marked Failed, and the error is reported through UserErrorHandler, while
            // TgtTestMessage stays empty.
            Logger.LogError(ex, "[TargetStep] TestTargetAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            State.TgtTest = PromotePostgresWizardState.TestStatus.Failed;
            ErrorHandler.Report("Connection test failed", "TargetStep.TestTargetAsync", ex: ex);
        }
        finally
        {
            // Runs on every path, so the busy flag is always released and the final status is
            // rendered even after an exception.
            State.IsBusy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Shape of the JSON returned by the test endpoint. ReadFromJsonAsync uses web defaults, so
    /// property names match case-insensitively.
    /// </summary>
    private sealed class TestConnectionResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? ServerVersion { get; set; }
    }
}
