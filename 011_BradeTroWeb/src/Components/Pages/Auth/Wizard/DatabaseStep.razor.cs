/*
 * Renders the database step of the setup wizard by hand with RenderTreeBuilder and carries out the
 * chosen backend's setup through DatabaseSetupService. Everything shown or edited lives on the
 * shared SetupWizardState, so the render methods only read State and the event handlers write it
 * and then call StateHasChanged. Selecting a card sets State.DbChoice, which decides both the
 * detail section that renders and the rule CanApply uses. The install path must reach a "success"
 * status, and the external path must pass a connection test, before Apply is enabled.
 * ApplyAndContinueAsync then saves the configuration, initialises the database with an admin
 * password found or created through reflection, and raises OnApplied.
 */
using System.Reflection;
using MelneVex.Platform.Services.Endpoints;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using BradeTro.Web.Services.Setup;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Npgsql;

namespace BradeTro.Web.Components.Pages.Auth.Wizard;

/// <summary>
/// Implements IWizardStep so the hosting wizard can read Title, Description and IsValid. IsValid is
/// CanApply, so the wizard's validation and the Apply button's enabled state follow one rule.
/// </summary>
public class DatabaseStep : ComponentBase, IWizardStep
{
    // ── Icons ───────────────────────────────────────────────────────────
    private const string StorageIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
    /// <summary>
    /// SVG path markup passed straight to MudIcon's Icon parameter, like the other icon constants
    /// here.
    /// </summary>
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string InfoIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
    private const string PlayIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";

    // ── Parameters ──────────────────────────────────────────────────────
    [Parameter, EditorRequired] public SetupWizardState State { get; set; } = default!;
    /// <summary>
    /// Every user-facing text in the step is looked up through Loc by key at render time, including
    /// the fallback messages stored into State by the handlers.
    /// </summary>
    [Parameter] public ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// Supplied by the parent, not injected. It is used both to resolve the first-run service by
    /// reflection and as the provider handed to InitDatabaseAsync.
    /// </summary>
    [Parameter] public IServiceProvider ServiceProvider { get; set; } = default!;
    /// <summary>
    /// Raised only after a successful apply, through NotifyAppliedAsync; a failed apply leaves the
    /// user on this step.
    /// </summary>
    [Parameter] public EventCallback OnApplied { get; set; }

    // ── Injected Services ───────────────────────────────────────────────
    [Inject] private DatabaseSetupService DatabaseSetupService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILogger<DatabaseStep> Logger { get; set; } = default!;

    // ── IWizardStep ─────────────────────────────────────────────────────
    public string Title => "Database";
    public string Description => "Choose a control-plane database";
    /// <summary>
    /// Re-evaluated on every read, so it tracks State changes without any caching.
    /// </summary>
    public bool IsValid => CanApply();

    /// <summary>
    /// Entering and leaving never block navigation; the only gate this step imposes is IsValid.
    /// </summary>
    public Task<bool> OnEnterAsync() => Task.FromResult(true);

    public Task<bool> OnLeaveAsync() => Task.FromResult(true);

    /// <summary>
    /// Mirrors IsValid synchronously; no server round-trip happens at validation time.
    /// </summary>
    public Task<bool> ValidateAsync() => Task.FromResult(IsValid);

    // ── Rendering ───────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tree is built by hand, so each call site keeps a fixed sequence number that lets
        // Blazor's diff match frames across renders. The whole step sits in one MudStack whose
        // child content is RenderContent.
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 4);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // A fragment added with AddContent forms its own region, so its inner sequence numbers can
        // restart at 0 without clashing with this method's numbers.
        builder.AddContent(3, (RenderFragment)RenderHeader);

        builder.OpenComponent<MudGrid>(25);
        builder.AddComponentParameter(26, "Spacing", 2);
        builder.AddComponentParameter(27, "Class", "w-100");
        builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(grid =>
        {
            // All three cards always render. Only the sqlite card passes recommended=true, which
            // adds the recommended chip; the first argument is the value written to State.DbChoice
            // on click.
            grid.AddContent(29, OptionCard("sqlite", "DbOptionSqliteTitle", "DbOptionSqliteDesc", true));
            grid.AddContent(71, OptionCard("install", "DbOptionInstallTitle", "DbOptionInstallDesc", false));
            grid.AddContent(106, OptionCard("external", "DbOptionExternalTitle", "DbOptionExternalDesc", false));
        }));
        builder.CloseComponent();

        // Exactly one detail section renders, chosen by DbChoice. With no choice yet or an unknown
        // value, nothing appears between the cards and the button. Each branch uses distinct
        // sequence numbers, so switching choice replaces the section instead of patching one into
        // another.
        if (State.DbChoice == "sqlite")
        {
            builder.OpenComponent<MudAlert>(140);
            builder.AddComponentParameter(141, "Severity", Severity.Info);
            builder.AddComponentParameter(142, "Class", "w-100");
            builder.AddComponentParameter(143, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(0, Loc["SqliteWillBeCreatedAt"]);
                alert.AddContent(1, " ");
                // Fixed markup, not encoded text. The path matches the file path
                // ApplyAndContinueAsync sends for the sqlite choice.
                alert.AddMarkupContent(2, "<code>/data/melnevex-controlplane.db</code>");
            }));
            builder.CloseComponent();
        }
        else if (State.DbChoice == "install")
        {
            // The install section's content depends on DbInstallStatus, which InstallDatabaseAsync
            // advances.
            builder.AddContent(147, (RenderFragment)RenderInstallSection);
        }
        else if (State.DbChoice == "external")
        {
            // The external section holds the connection form, a preview, and the test controls
            // driven by ExtTest.
            builder.AddContent(194, (RenderFragment)RenderExternalSection);
        }

        builder.OpenComponent<MudButton>(345);
        builder.AddComponentParameter(346, "Variant", Variant.Filled);
        builder.AddComponentParameter(347, "Color", Color.Primary);
        builder.AddComponentParameter(348, "FullWidth", true);
        // Bound with this component as receiver, so the step re-renders when the handler
        // completes.
        builder.AddComponentParameter(349, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAndContinueAsync));
        // Disabled until CanApply holds and while a test or install runs. A repeated click during
        // apply is also stopped by the Applying guard in the handler itself.
        builder.AddComponentParameter(350, "Disabled", !CanApply() || State.IsBusy);
        builder.AddComponentParameter(351, "ChildContent", (RenderFragment)(button =>
        {
            // Applying stays true for the whole of ApplyAndContinueAsync, so the label shows the
            // spinner text until that call finishes, whether it succeeds or fails.
            if (State.Applying)
            {
                button.AddContent(0, Spinner);
                button.OpenElement(1, "span");
                button.AddContent(2, Loc["DbApplyingAndRestarting"]);
                button.CloseElement();
            }
            else
            {
                button.OpenComponent<MudIcon>(3);
                button.AddComponentParameter(4, "Icon", PlayIcon);
                button.AddComponentParameter(5, "Class", "mr-2");
                button.CloseComponent();
                button.OpenElement(6, "span");
                button.AddContent(7, Loc["DbApplyAndContinue"]);
                button.CloseElement();
            }
        }));
        builder.CloseComponent();

        // Shows State.LastError. Closing the alert clears it, and the test, install and apply
        // handlers all call ClearError when they start.
        if (!string.IsNullOrEmpty(State.LastError))
        {
            builder.OpenComponent<MudAlert>(365);
            builder.AddComponentParameter(366, "Severity", Severity.Error);
            builder.AddComponentParameter(367, "Dense", true);
            builder.AddComponentParameter(368, "ShowCloseIcon", true);
            builder.AddComponentParameter(369, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => State.ClearError()));
            // TextFragment writes plain text, so an error message containing markup is shown
            // literally rather than interpreted.
            builder.AddComponentParameter(370, "ChildContent", TextFragment(State.LastError));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Centred header: the storage icon, a localised title and a localised description stacked
    /// vertically.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 1);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudIcon>(0);
            header.AddComponentParameter(1, "Icon", StorageIcon);
            header.AddComponentParameter(2, "Size", Size.Large);
            header.AddComponentParameter(3, "Color", Color.Primary);
            header.CloseComponent();

            header.OpenComponent<MudText>(4);
            header.AddComponentParameter(5, "Typo", Typo.h5);
            header.AddComponentParameter(6, "Style", "font-weight:600;");
            header.AddComponentParameter(7, "ChildContent", TextFragment(Loc["ChooseDatabaseBackend"]));
            header.CloseComponent();

            header.OpenComponent<MudText>(8);
            header.AddComponentParameter(9, "Typo", Typo.body2);
            header.AddComponentParameter(10, "Color", Color.Default);
            header.AddComponentParameter(11, "Align", Align.Center);
            header.AddComponentParameter(12, "ChildContent", TextFragment(Loc["ChooseDatabaseBackendDescription"]));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a fragment rather than writing directly, so the grid adds each card as its own
    /// region. The two keys are resolved through Loc when the card renders, not when the fragment
    /// is created.
    /// </summary>
    private RenderFragment OptionCard(string choice, string titleKey, string descriptionKey, bool recommended) => builder =>
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(0);
            item.AddComponentParameter(1, "Outlined", true);
            item.AddComponentParameter(2, "Class", "pa-3 cursor-pointer");
            // The selected card gets the primary-coloured border and tint from GetCardStyle; the
            // others keep only the pointer cursor.
            item.AddComponentParameter(3, "Style", GetCardStyle(choice));
            // Clicking anywhere on the paper selects this backend. The callback is created with
            // this component as receiver, so the step re-renders after SelectBackend runs.
            item.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBackend(choice)));
            item.AddComponentParameter(5, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(0);
                paper.AddComponentParameter(1, "Row", true);
                paper.AddComponentParameter(2, "AlignItems", AlignItems.Start);
                paper.AddComponentParameter(3, "Spacing", 2);
                paper.AddComponentParameter(4, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudIcon>(0);
                    row.AddComponentParameter(1, "Icon", CheckCircleIcon);
                    // The check icon is coloured only on the selected card, using the same
                    // comparison as GetCardStyle.
                    row.AddComponentParameter(2, "Color", State.DbChoice == choice ? Color.Primary : Color.Default);
                    row.AddComponentParameter(3, "Style", "margin-top:4px;");
                    row.CloseComponent();

                    row.OpenComponent<MudStack>(4);
                    row.AddComponentParameter(5, "Spacing", 1);
                    row.AddComponentParameter(6, "Style", "flex:1;");
                    row.AddComponentParameter(7, "ChildContent", (RenderFragment)(texts =>
                    {
                        texts.OpenComponent<MudText>(0);
                        texts.AddComponentParameter(1, "Typo", Typo.subtitle1);
                        texts.AddComponentParameter(2, "Style", "font-weight:600;");
                        texts.AddComponentParameter(3, "ChildContent", TextFragment(Loc[titleKey]));
                        texts.CloseComponent();

                        texts.OpenComponent<MudText>(4);
                        texts.AddComponentParameter(5, "Typo", Typo.body2);
                        texts.AddComponentParameter(6, "Color", Color.Default);
                        texts.AddComponentParameter(7, "ChildContent", TextFragment(Loc[descriptionKey]));
                        texts.CloseComponent();

                        if (recommended)
                        {
                            texts.OpenComponent<MudChip<string>>(8);
                            texts.AddComponentParameter(9, "Size", Size.Small);
                            texts.AddComponentParameter(10, "Color", Color.Success);
                            texts.AddComponentParameter(11, "Class", "ml-0 mt-1");
                            texts.AddComponentParameter(12, "ChildContent", TextFragment(Loc["DbOptionRecommended"]));
                            texts.CloseComponent();
                        }
                    }));
                    row.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private void RenderInstallSection(RenderTreeBuilder builder)
    {
        // Keyed on status strings. InstallDatabaseAsync sets "installing", "success" and "error".
        // Any value outside the four cases, including null, renders nothing.
        switch (State.DbInstallStatus)
        {
            case "pending":
                builder.OpenComponent<MudAlert>(0);
                builder.AddComponentParameter(1, "Severity", Severity.Info);
                builder.AddComponentParameter(2, "Class", "w-100");
                builder.AddComponentParameter(3, "ChildContent", TextFragment(Loc["PostgresInstallInfo"]));
                builder.CloseComponent();

                builder.OpenComponent<MudButton>(4);
                builder.AddComponentParameter(5, "Variant", Variant.Filled);
                builder.AddComponentParameter(6, "Color", Color.Primary);
                builder.AddComponentParameter(7, "FullWidth", true);
                // The install button is disabled while busy. InstallDatabaseAsync also returns at
                // once if IsBusy is already set.
                builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallDatabaseAsync));
                builder.AddComponentParameter(9, "Disabled", State.IsBusy);
                builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(button =>
                {
                    if (State.IsBusy)
                        button.AddContent(0, Spinner);
                    button.AddContent(1, Loc["InstallPostgresButton"]);
                }));
                builder.CloseComponent();
                break;

            case "installing":
                builder.OpenComponent<MudProgressLinear>(11);
                // Value is a placeholder because Indeterminate is set. The install reports no
                // progress figures, only the DbInstallMessage text shown below.
                builder.AddComponentParameter(12, "Value", 0d);
                builder.AddComponentParameter(13, "Indeterminate", true);
                builder.AddComponentParameter(14, "Color", Color.Primary);
                builder.AddComponentParameter(15, "Class", "mb-2");
                builder.CloseComponent();

                builder.OpenComponent<MudText>(16);
                builder.AddComponentParameter(17, "Typo", Typo.body2);
                builder.AddComponentParameter(18, "Color", Color.Info);
                builder.AddComponentParameter(19, "Align", Align.Center);
                builder.AddComponentParameter(20, "ChildContent", TextFragment(State.DbInstallMessage));
                builder.CloseComponent();
                break;

            case "success":
                builder.OpenComponent<MudAlert>(21);
                builder.AddComponentParameter(22, "Severity", Severity.Success);
                builder.AddComponentParameter(23, "Class", "w-100");
                builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenElement(0, "strong");
                    alert.AddContent(1, Loc["PostgresInstalledSuccess"]);
                    alert.CloseElement();
                }));
                builder.CloseComponent();
                break;

            // On failure the service's message is shown together with fixed shell commands for
            // installing PostgreSQL by hand. They are added as markup, so the <br> splits them
            // onto two lines.
            case "error":
                builder.OpenComponent<MudAlert>(25);
                builder.AddComponentParameter(26, "Severity", Severity.Error);
                builder.AddComponentParameter(27, "Class", "w-100");
                builder.AddComponentParameter(28, "ChildContent", TextFragment(State.DbInstallMessage));
                builder.CloseComponent();

                builder.OpenComponent<MudPaper>(29);
                builder.AddComponentParameter(30, "Class", "pa-3");
                builder.AddComponentParameter(31, "Style", "background:rgba(0,0,0,0.1);font-family:monospace;font-size:12px;");
                builder.AddComponentParameter(32, "ChildContent", (RenderFragment)(paper =>
                    paper.AddMarkupContent(0, "\n                sudo apt install postgresql postgresql-contrib<br>\n                sudo systemctl enable --now postgresql\n            ")));
                builder.CloseComponent();
                break;
        }
    }

    private void RenderExternalSection(RenderTreeBuilder builder)
    {
        // The connection form. Every input writes straight into State through its ValueChanged
        // callback, so the preview and CanTestConnection always see the current values.
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "w-100");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(grid =>
        {
            // Host (sm 8) and port (sm 4) sum to 12 and share a row from the sm breakpoint up.
            // Name and username (6 + 6) share the next row. Entries with no sm value, and every
            // entry below sm, span the full width because xs is always 12.
            grid.AddContent(0, GridItem(8, field =>
            {
                field.OpenComponent<MudTextField<string>>(0);
                field.AddComponentParameter(1, "Label", Loc["DbHost"]);
                field.AddComponentParameter(2, "Variant", Variant.Outlined);
                field.AddComponentParameter(3, "FullWidth", true);
                field.AddComponentParameter(4, "Placeholder", "db.example.com");
                // Immediate updates State on each keystroke rather than on commit. Host and port
                // therefore refresh the preview and the test button's enabled state while the user
                // types.
                field.AddComponentParameter(5, "Immediate", true);
                field.AddComponentParameter(6, "Value", State.ExtHost);
                field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { State.ExtHost = value; State.ClearTest(); }));
                field.CloseComponent();
            }));

            grid.AddContent(1, GridItem(4, field =>
            {
                field.OpenComponent<MudNumericField<int>>(0);
                field.AddComponentParameter(1, "Label", Loc["Port"]);
                field.AddComponentParameter(2, "Variant", Variant.Outlined);
                field.AddComponentParameter(3, "FullWidth", true);
                // Min and Max limit the port to 1..65535 within the field.
                field.AddComponentParameter(4, "Min", 1);
                field.AddComponentParameter(5, "Max", 65535);
                field.AddComponentParameter(6, "Immediate", true);
                field.AddComponentParameter(7, "Value", State.ExtPort);
                field.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { State.ExtPort = value; State.ClearTest(); }));
                field.CloseComponent();
            }));

            grid.AddContent(2, GridItem(6, field =>
            {
                field.OpenComponent<MudTextField<string>>(0);
                field.AddComponentParameter(1, "Label", Loc["DbName"]);
                field.AddComponentParameter(2, "Variant", Variant.Outlined);
                field.AddComponentParameter(3, "FullWidth", true);
                // Required only drives the field's own error text. CanTestConnection separately
                // requires host, database and username to be non-blank; the password may be empty.
                field.AddComponentParameter(4, "Required", true);
                field.AddComponentParameter(5, "RequiredError", Loc["DbNameRequired"]);
                field.AddComponentParameter(6, "Value", State.ExtDatabase);
                field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { State.ExtDatabase = value; State.ClearTest(); }));
                field.CloseComponent();
            }));

            grid.AddContent(3, GridItem(6, field =>
            {
                field.OpenComponent<MudTextField<string>>(0);
                field.AddComponentParameter(1, "Label", Loc["DbUsername"]);
                field.AddComponentParameter(2, "Variant", Variant.Outlined);
                field.AddComponentParameter(3, "FullWidth", true);
                field.AddComponentParameter(4, "Value", State.ExtUsername);
                field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { State.ExtUsername = value; State.ClearTest(); }));
                field.CloseComponent();
            }));

            grid.AddContent(4, GridItem(null, field =>
            {
                field.OpenComponent<MudTextField<string>>(0);
                field.AddComponentParameter(1, "Label", Loc["DbPassword"]);
                field.AddComponentParameter(2, "Variant", Variant.Outlined);
                field.AddComponentParameter(3, "FullWidth", true);
                field.AddComponentParameter(4, "InputType", InputType.Password);
                field.AddComponentParameter(5, "Value", State.ExtPassword);
                field.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { State.ExtPassword = value; State.ClearTest(); }));
                field.CloseComponent();
            }));

            grid.AddContent(5, GridItem(null, field =>
            {
                field.OpenComponent<MudStack>(0);
                field.AddComponentParameter(1, "Row", true);
                field.AddComponentParameter(2, "AlignItems", AlignItems.Center);
                field.AddComponentParameter(3, "Spacing", 2);
                field.AddComponentParameter(4, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudCheckBox<bool>>(0);
                    row.AddComponentParameter(1, "Label", Loc["DbUseSsl"]);
                    row.AddComponentParameter(2, "Value", State.ExtUseSsl);
                    row.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { State.ExtUseSsl = value; State.ClearTest(); }));
                    row.CloseComponent();

                    row.OpenComponent<MudTooltip>(4);
                    row.AddComponentParameter(5, "Text", Loc["DbUseSslHelp"]);
                    row.AddComponentParameter(6, "ChildContent", (RenderFragment)(tooltip =>
                    {
                        tooltip.OpenComponent<MudIcon>(0);
                        tooltip.AddComponentParameter(1, "Icon", InfoIcon);
                        tooltip.AddComponentParameter(2, "Size", Size.Small);
                        tooltip.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                field.CloseComponent();
            }));

            // The root CA field appears only with SSL on. Its value stays in State when SSL is
            // turned off, but the test and apply requests send null for it in that case.
            if (State.ExtUseSsl)
            {
                grid.AddContent(6, GridItem(null, field =>
                {
                    field.OpenComponent<MudTextField<string>>(0);
                    field.AddComponentParameter(1, "Label", Loc["DbRootCaPath"]);
                    field.AddComponentParameter(2, "Variant", Variant.Outlined);
                    field.AddComponentParameter(3, "FullWidth", true);
                    field.AddComponentParameter(4, "HelperText", Loc["DbRootCaPathHelp"]);
                    field.AddComponentParameter(5, "Value", State.ExtRootCaPath);
                    field.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { State.ExtRootCaPath = value; State.ClearTest(); }));
                    field.CloseComponent();
                }));
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(4);
        builder.AddComponentParameter(5, "Class", "pa-3 w-100");
        builder.AddComponentParameter(6, "Style", "background:rgba(0,0,0,0.05);font-family:monospace;font-size:12px;word-break:break-all;");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenElement(0, "code");
            // Built by State from the current form values on every render, so it follows each
            // edit.
            paper.AddContent(1, State.BuildConnectionStringPreview());
            paper.CloseElement();
        }));
        builder.CloseComponent();

        // Four mutually exclusive views follow ExtTest: Idle shows the test button, Testing a
        // progress bar, Success the result, and any other value the failure, plus a retry button.
        if (State.ExtTest == SetupWizardState.TestStatus.Idle)
        {
            builder.OpenComponent<MudButton>(8);
            builder.AddComponentParameter(9, "Variant", Variant.Outlined);
            builder.AddComponentParameter(10, "Color", Color.Primary);
            builder.AddComponentParameter(11, "FullWidth", true);
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnectionAsync));
            // Disabled until host, database and username are filled, and while any operation is
            // busy.
            builder.AddComponentParameter(13, "Disabled", !CanTestConnection() || State.IsBusy);
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(button =>
            {
                if (State.IsBusy)
                    button.AddContent(0, Spinner);
                button.AddContent(1, Loc["DbTestConnection"]);
            }));
            builder.CloseComponent();
        }
        else if (State.ExtTest == SetupWizardState.TestStatus.Testing)
        {
            builder.OpenComponent<MudProgressLinear>(15);
            builder.AddComponentParameter(16, "Indeterminate", true);
            builder.AddComponentParameter(17, "Color", Color.Info);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(18);
            builder.AddComponentParameter(19, "Typo", Typo.body2);
            builder.AddComponentParameter(20, "Align", Align.Center);
            builder.AddComponentParameter(21, "Class", "mt-2");
            builder.AddComponentParameter(22, "ChildContent", TextFragment(Loc["DbTestingConnection"]));
            builder.CloseComponent();
        }
        else if (State.ExtTest == SetupWizardState.TestStatus.Success)
        {
            builder.OpenComponent<MudAlert>(23);
            builder.AddComponentParameter(24, "Severity", Severity.Success);
            builder.AddComponentParameter(25, "Class", "w-100");
            builder.AddComponentParameter(26, "ChildContent", TestResult(Loc["DbTestSuccess"]));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudAlert>(27);
            builder.AddComponentParameter(28, "Severity", Severity.Error);
            builder.AddComponentParameter(29, "Class", "w-100");
            builder.AddComponentParameter(30, "ChildContent", TestResult(Loc["DbTestFailed"]));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(31);
            builder.AddComponentParameter(32, "Variant", Variant.Text);
            builder.AddComponentParameter(33, "Color", Color.Primary);
            builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnectionAsync));
            // Retry is disabled only while busy. If the fields have become incomplete,
            // TestConnectionAsync's own guard returns without testing.
            builder.AddComponentParameter(35, "Disabled", State.IsBusy);
            builder.AddComponentParameter(36, "ChildContent", TextFragment(Loc["DbTestRetry"]));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Shows the heading in bold, then State.ExtTestMessage as smaller text on the next line. The
    /// message is empty when the test threw, because only the service's returned text is stored
    /// there.
    /// </summary>
    private RenderFragment TestResult(string heading) => builder =>
    {
        builder.OpenElement(0, "strong");
        builder.AddContent(1, heading);
        builder.CloseElement();
        builder.AddMarkupContent(2, "<br>\n                ");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "style", "font-size:12px;");
        builder.AddContent(5, State.ExtTestMessage);
        builder.CloseElement();
    };

    /// <summary>
    /// Wraps content in a MudItem that is always full width at xs. An sm span is added only when
    /// one is given, so null means full width at every size.
    /// </summary>
    private static RenderFragment GridItem(int? sm, RenderFragment content) => builder =>
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        if (sm.HasValue)
            builder.AddComponentParameter(2, "sm", sm.Value);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// AddContent with a string writes an encoded text node. A null text renders nothing.
    /// </summary>
    private static RenderFragment TextFragment(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Static because it uses no instance data. The same fragment is reused by every busy button in
    /// the step.
    /// </summary>
    private static readonly RenderFragment Spinner = builder =>
    {
        builder.OpenComponent<MudProgressCircular>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Indeterminate", true);
        builder.AddComponentParameter(3, "Class", "mr-2");
        builder.CloseComponent();
    };

    // ── Selección de backend ────────────────────────────────────────────

    private void SelectBackend(string choice)
    {
        // Only changes the choice. The external form values stay in State, so switching away and
        // back keeps what was typed.
        State.DbChoice = choice;
        // Called on every card click, including a click on the card that is already selected.
        State.ClearTest();
    }

    /// <summary>
    /// The border and background use MudBlazor's palette CSS variables, so the highlight follows
    /// the active theme.
    /// </summary>
    private string GetCardStyle(string choice) =>
        State.DbChoice == choice
            ? "border:2px solid var(--mud-palette-primary);background:rgba(var(--mud-palette-primary-rgb),0.05);cursor:pointer;"
            : "cursor:pointer;";


    // ── Validación PG ───────────────────────────────────────────────────

    private bool CanTestConnection() =>
        !string.IsNullOrWhiteSpace(State.ExtHost)
        && !string.IsNullOrWhiteSpace(State.ExtDatabase)
        && !string.IsNullOrWhiteSpace(State.ExtUsername);

    /// <summary>
    /// The apply rule per choice. For example, with DbChoice "external" and host and database
    /// filled but a blank username, CanTestConnection is false, so Apply stays disabled whatever
    /// ExtTest holds. A null or unknown choice hits the default arm and is never applicable.
    /// </summary>
    private bool CanApply() => State.DbChoice switch
    {
        "sqlite" => true,
        "install" => State.DbInstallStatus == "success",
        "external" => CanTestConnection() && State.ExtTest == SetupWizardState.TestStatus.Success,
        _ => false
    };

    // ── Connection Test (server-side) ───────────────────────────────────

    private async Task TestConnectionAsync()
    {
        // Same rule as the test button's Disabled flag. It is rechecked here because the retry
        // button does not check the fields.
        if (!CanTestConnection() || State.IsBusy) return;
        State.IsBusy = true;
        State.ExtTest = SetupWizardState.TestStatus.Testing;
        State.ExtTestMessage = "";
        State.ClearError();
        // Re-renders before the await so the Testing progress bar is visible while the request
        // runs.
        StateHasChanged();

        try
        {
            // The root CA path is sent only when SSL is on; otherwise it is null, whatever State
            // holds.
            var req = new TestConnectionRequest(
                State.ExtHost, State.ExtPort, State.ExtDatabase,
                State.ExtUsername, State.ExtPassword,
                State.ExtUseSsl, State.ExtUseSsl ? State.ExtRootCaPath : null
            );
            // The tuple order is (success, error, message). The message is used on success and the
            // error on failure, each falling back to a localised text when null.
            var (success, error, message) = await DatabaseSetupService.TestConnectionAsync(req);

            if (success)
            {
                State.ExtTest = SetupWizardState.TestStatus.Success;
                State.ExtTestMessage = message ?? Loc["DbTestSuccess"];
                // Only success raises a snackbar. Failures are shown only in the step's failure
                // alert.
                Snackbar.Add(Loc["DbTestSuccess"], Severity.Success);
            }
            else
            {
                State.ExtTest = SetupWizardState.TestStatus.Failed;
                State.ExtTestMessage = error ?? Loc["DbTestFailed"];
            }
        }
        catch (Exception ex)
        {
            // An exception counts as a failed test. ExtTest becomes Failed so the retry button
            // appears, and the exception goes to ErrorHandler instead of into ExtTestMessage.
            Logger.LogError(ex, "[DatabaseStep] TestConnectionAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            State.ExtTest = SetupWizardState.TestStatus.Failed;
            ErrorHandler.Report("Connection test failed", "DatabaseStep.TestConnectionAsync", null, ex);
        }
        finally
        {
            // Clears IsBusy on every path, so the test, install and apply buttons are re-enabled
            // even after an exception.
            State.IsBusy = false;
            StateHasChanged();
        }
    }

    // ── Install PostgreSQL locally ──────────────────────────────────────

    private async Task InstallDatabaseAsync()
    {
        // Prevents a second install from starting while any operation is busy. CanApply is not
        // consulted here.
        if (State.IsBusy) return;
        State.IsBusy = true;
        State.DbInstallStatus = "installing";
        State.DbInstallMessage = Loc["InstallingPostgres"];
        State.ClearError();
        StateHasChanged();

        try
        {
            State.DbInstallMessage = Loc["DownloadingPostgres"];
            StateHasChanged();

            // The returned connection string is not used in this method. The saved configuration
            // is written later by the install branch of ApplyAndContinueAsync.
            var (success, connStr, error) = await DatabaseSetupService.InstallPostgresAsync();

            if (success)
            {
                // The status becomes "success" before initialisation runs, so Apply becomes
                // possible even if initialisation then fails.
                State.DbInstallStatus = "success";
                State.DbInstallMessage = Loc["PostgresInstalledConfigured"];

                // Init DB with admin password if available
                var adminPwd = await TryEnsureAdminPasswordAsync();

                State.DbInstallMessage = Loc["InitializingDatabase"];
                StateHasChanged();
                try
                {
                    // The admin password from TryEnsureAdminPasswordAsync may be null and is
                    // passed as is. A password returned by initialisation replaces
                    // GeneratedPassword; a failed init that does not throw leaves it unchanged.
                    var (migSuccess, migPwd, migError) = await DatabaseSetupService.InitDatabaseAsync(ServiceProvider, adminPwd);
                    if (migSuccess && migPwd != null)
                        State.GeneratedPassword = migPwd;
                }
                catch (Exception migEx)
                {
                    // Initialisation errors are logged only as warnings and never turn the install
                    // into an error.
                    Logger.LogWarning(migEx, "[DatabaseStep] DB init after install returned error (may already be initialized)");
                }

                // If neither the first-run service nor initialisation produced a password,
                // GeneratedPassword gets a fixed placeholder text instead of staying empty.
                if (string.IsNullOrEmpty(State.GeneratedPassword))
                    State.GeneratedPassword = "(see server console)";
            }
            else
            {
                // The service's error text is shown in the error alert, falling back to a
                // localised message.
                State.DbInstallStatus = "error";
                State.DbInstallMessage = error ?? Loc["InstallationFailed"];
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[DatabaseStep] InstallDatabaseAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // The exception itself goes to ErrorHandler. The status switch makes the section show
            // its error view with the manual install commands.
            State.DbInstallStatus = "error";
            ErrorHandler.Report("PostgreSQL install failed", "DatabaseStep.InstallDatabaseAsync", null, ex);
        }
        finally
        {
            State.IsBusy = false;
            StateHasChanged();
        }
    }

    // ── Apply and continue ──────────────────────────────────────────────

    private async Task ApplyAndContinueAsync()
    {
        // Guards on Applying only, not IsBusy. The Apply button's Disabled flag covers the busy
        // case.
        if (!CanApply() || State.Applying) return;
        State.Applying = true;
        State.ClearError();
        StateHasChanged();

        try
        {
            // Ensure admin password exists (generate if not)
            var adminPwd = await TryEnsureAdminPasswordAsync();

            // Build request (includes password when external)
            ApplyDatabaseRequest req;
            switch (State.DbChoice)
            {
                case "sqlite":
                    // The sqlite request carries only the mode and the fixed file path also shown
                    // in the info alert.
                    req = new ApplyDatabaseRequest("sqlite", "/data/melnevex-controlplane.db", "", 0, "", "", "", false, null);
                    break;
                case "install":
                    // Use the same password the installer created
                    var installedPwd = DatabaseSetupService.ResolvePostgresPassword();
                    // Fixed local host, port, database and user names, with the password the
                    // installer stored, read through ResolvePostgresPassword.
                    req = new ApplyDatabaseRequest(
                        "postgresql", null, "127.0.0.1", 5432, "melnevex",
                        "melnevex", installedPwd, false, null);

                    // Applies here and returns directly, so InitDatabaseAsync is not run again on
                    // this path because InstallDatabaseAsync already ran it. The return still
                    // passes through finally, which resets Applying.
                    var (insOk, insConnStr, insError) = await DatabaseSetupService.ApplyDatabaseAsync(req);
                    if (insOk)
                    {
                        Logger.LogInformation("[DatabaseStep] DB config applied: {Mode}", State.DbChoice);
                        Snackbar.Add(Loc["DbApplySuccess"], Severity.Success);
                        await NotifyAppliedAsync();
                    }
                    else
                    {
                        // On failure no notification is raised, so the wizard stays on this step
                        // with the error reported.
                        ErrorHandler.Report("Database apply failed", "DatabaseStep.ApplyAndContinueAsync", insError);
                    }
                    return;
                case "external":
                    // Uses the same form values that were tested, including the SSL flag and the
                    // CA path only when SSL is on.
                    req = new ApplyDatabaseRequest(
                        "postgresql", null,
                        State.ExtHost, State.ExtPort, State.ExtDatabase,
                        State.ExtUsername, State.ExtPassword,
                        State.ExtUseSsl,
                        State.ExtUseSsl ? State.ExtRootCaPath : null
                    );
                    break;
                default:
                    // CanApply already rejects unknown choices. If this line is reached, the
                    // exception is caught below, logged and reported like any other apply failure.
                    throw new InvalidOperationException("Unknown database choice: " + State.DbChoice);
            }

            // The shared apply call for the sqlite and external cases; the install case has
            // already returned.
            var (success, connStr, error) = await DatabaseSetupService.ApplyDatabaseAsync(req);
            if (success)
            {
                Logger.LogInformation("[DatabaseStep] DB config applied: {Mode}", State.DbChoice);
                Snackbar.Add(Loc["DbApplySuccess"], Severity.Success);
                try
                {
                    // Initialisation runs only after the configuration is saved, so it targets the
                    // newly applied database. Its failure is only logged, and OnApplied still
                    // fires.
                    var (migSuccess, migPwd, migError) = await DatabaseSetupService.InitDatabaseAsync(ServiceProvider, adminPwd);
                    if (migSuccess && migPwd != null)
                        State.GeneratedPassword = migPwd;
                }
                catch (Exception migEx)
                {
                    Logger.LogWarning(migEx, "[DatabaseStep] DB init after apply returned error");
                }
                await NotifyAppliedAsync();
            }
            else
            {
                // The service's error string is reported without an exception object; the user
                // stays on the step.
                ErrorHandler.Report("Database apply failed", "DatabaseStep.ApplyAndContinueAsync", error);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[DatabaseStep] ApplyAndContinueAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Database apply failed", "DatabaseStep.ApplyAndContinueAsync", null, ex);
        }
        finally
        {
            // Always reset, so the Apply button returns to its normal label after success,
            // failure, or the early return of the install case.
            State.Applying = false;
            StateHasChanged();
        }
    }

    // ── Admin password helper ───────────────────────────────────────────

    private async Task<string?> TryEnsureAdminPasswordAsync()
    {
        // Any failure in the reflective lookup or the invoked methods, such as an ambiguous method
        // name or a wrong argument count, is caught below and turned into a null result.
        try
        {
            // Looked up by assembly-qualified name at run time. A type that cannot be loaded ends
            // the lookup with null.
            var type = Type.GetType("BradeTro.Web.Services.Setup.FirstRunService, BradeTro.Web");
            if (type == null) return null;
            // Resolved from the parent-supplied ServiceProvider. GetService returns null when the
            // type is not registered, which also yields null.
            var svc = ServiceProvider.GetService(type);
            if (svc == null) return null;
            var getMethod = type.GetMethod("GetLocalAdminCredentials");
            var createMethod = type.GetMethod("CreateLocalAdmin");

            // Existing credentials take priority. CreateLocalAdmin is invoked only when the getter
            // is missing or returns null, and both are called with no arguments.
            object? cred = getMethod?.Invoke(svc, null);
            cred ??= createMethod?.Invoke(svc, null);

            if (cred != null)
            {
                // PlainPassword is read by name from whatever object came back. A missing property
                // or an empty value falls through to return null.
                var pwd = cred.GetType().GetProperty("PlainPassword")?.GetValue(cred)?.ToString();
                if (!string.IsNullOrEmpty(pwd))
                {
                    // A side effect as well as a return value: every caller's later
                    // GeneratedPassword logic starts from this value.
                    State.GeneratedPassword = pwd;
                    return pwd;
                }
            }
        }
        catch (Exception ex) { Logger.LogWarning(ex, "[DatabaseStep] TryEnsureAdminPasswordAsync: FirstRunService not available yet"); }

        await Task.CompletedTask;
        return null;
    }

    private async Task NotifyAppliedAsync()
    {
        // The HasDelegate check lets the step run with no parent handler bound; nothing is awaited
        // in that case.
        if (OnApplied.HasDelegate)
            await OnApplied.InvokeAsync();
    }
}
