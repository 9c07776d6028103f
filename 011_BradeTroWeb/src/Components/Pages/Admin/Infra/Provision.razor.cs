/*
 * Hosts a four-step wizard page that provisions one shared service type named by the route
 * segment, building its UI by hand through RenderTreeBuilder rather than markup. SeedStateDefaults
 * checks the type against InfraRegistryService.Types.Defaults, fills the shared
 * ProvisionWizardState with display name, port, volume path and a password, and loads localized
 * step titles. Each step component receives that same State object and edits it in place, while
 * step validation and navigation run through the captured step references and inherited
 * WizardPageBase members. Applying on the review step builds an InfraDefinition from State, saves
 * it, and asks the registry to start it while streaming log lines into _applyLogLines. On success
 * it reconciles dependent apps and swaps the navigation bar for a summary.
 */
using BradeTro.Web.Components.Pages.Admin.Infra.Wizard;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BradeTro.Web.Components.Pages.Admin.Infra;

/// <summary>
/// Admin-side provision wizard, hosted on a dedicated route instead of a modal overlay.
/// Hybrid-but-canonical: per-step components (ImageSourceStep, StorageStep, CredentialsStep,
/// ReviewStep) own their UI, while this page owns the seeding, orchestration, and finalization.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/infra/provision/{Service}")]
public class Provision : WizardPageBase<ProvisionWizardState>
{
    /// <summary>
    /// Icon constants hold raw SVG path markup, passed as the icon value to MudBlazor components;
    /// ArrowBackIcon is shared by the header button and the unknown-service button.
    /// </summary>
    private const string ArrowBackIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string CheckCircleIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string ArrowForwardIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>";

    /// <summary>
    /// Route value from /admin/infra/provision/{Service}. It must match a key of
    /// InfraRegistryService.Types.Defaults, or the page shows only the unknown-service alert. It
    /// also picks the PlatformSecrets fallback in ParsePassword.
    /// </summary>
    [Parameter] public string Service { get; set; } = "";

    /// <summary>
    /// Configuration handed to PlatformSecrets whenever a password has to be resolved for an
    /// existing service.
    /// </summary>
    [Inject] private IConfiguration _config { get; set; } = default!;
    [Inject] private ILogger<Provision> Logger { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISharedInfraCatalogService Catalog { get; set; } = default!;
    [Inject] private IInfraRegistryService Registry { get; set; } = default!;

    /// <summary>
    /// Set only after EnsureRunningAsync reports a passed result. Nothing here resets it, so once
    /// true the navigation bar stays replaced by the applied summary for the life of the component.
    /// </summary>
    private bool _applied;
    /// <summary>
    /// Cleared by SeedStateDefaults when Service is blank or unknown; BuildRenderTree then renders
    /// the error view instead of the wizard.
    /// </summary>
    private bool _serviceTypeValid = true;
    /// <summary>
    /// Collects wizard markers, service start-up output and reconciliation output during an apply.
    /// It is cleared at the start of each apply and rendered in the summary's log panel.
    /// </summary>
    private readonly List<string> _applyLogLines = new();
    /// <summary>
    /// Starts as four untitled placeholders so the step count is right before seeding;
    /// SeedStateDefaults replaces them by index with localized titles and help. The count is passed
    /// as TotalSteps, so it must stay in line with the four cases in RenderCurrentStep and the
    /// index switches below.
    /// </summary>
    private readonly List<WizardStepDescriptor> _stepDescriptors = new()
    {
        new WizardStepDescriptor(string.Empty),
        new WizardStepDescriptor(string.Empty),
        new WizardStepDescriptor(string.Empty),
        new WizardStepDescriptor(string.Empty)
    };

    // Per-step component refs for validation.
    private ImageSourceStep? _step0;
    private StorageStep? _step1;
    private CredentialsStep? _step2;
    private ReviewStep? _step3;

    /// <summary>
    /// Busy covers both State.IsBusy and an apply in progress, so the navigation bar shows its busy
    /// state while HandleApplyAsync runs.
    /// </summary>
    protected override bool IsBusy => State.IsBusy || State.Applying;

    protected override List<WizardStepDescriptor> StepDescriptors => _stepDescriptors;

    /// <summary>
    /// Only the current step is rendered, so only its reference is fresh. The fields for other
    /// steps keep whatever instance was last captured, or null if that step has never rendered.
    /// Indexes outside 0 to 3 give null.
    /// </summary>
    protected override IWizardStep? CurrentStepComponent => CurrentStepIndex switch
    {
        0 => _step0,
        1 => _step1,
        2 => _step2,
        3 => _step3,
        _ => null
    };

    /// <summary>
    /// Same index-to-reference mapping as CurrentStepComponent, but for any index the base class
    /// asks about.
    /// </summary>
    protected override IWizardStep? GetStepComponent(int index) => index switch
    {
        0 => _step0,
        1 => _step1,
        2 => _step2,
        3 => _step3,
        _ => null
    };

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diffing can match frames between
    /// renders; when editing, a number must not be reused for a different call site. The page title
    /// is always emitted, and DisplayName is still empty there when the service is unknown.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["InfraProvisionTitle", new object[] { State.DisplayName }]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        // Unknown service type: render the alert and back link only, then stop, so no step
        // component or navigation is built against an unseeded State.
        if (!_serviceTypeValid)
        {
            builder.OpenComponent<MudContainer>(4);
            builder.AddComponentParameter(5, "MaxWidth", MaxWidth.Small);
            builder.AddComponentParameter(6, "Class", "pa-4");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderUnknownService);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudContainer>(20);
        builder.AddComponentParameter(21, "MaxWidth", MaxWidth.Small);
        builder.AddComponentParameter(22, "Class", "mt-4");
        builder.AddAttribute(23, "ChildContent", (RenderFragment)RenderWizard);
        builder.CloseComponent();
    }

    /// <summary>
    /// The error text includes the raw route value, so the operator sees which type was rejected.
    /// </summary>
    private void RenderUnknownService(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(8);
        builder.AddComponentParameter(9, "Severity", Severity.Error);
        builder.AddComponentParameter(10, "Class", "mb-3");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(alert =>
            alert.AddContent(12, Loc["InfraProvisionUnknownService", new object[] { Service }])));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(14);
        builder.AddComponentParameter(15, "Variant", Variant.Outlined);
        builder.AddComponentParameter(16, "Href", "/admin/infra");
        builder.AddComponentParameter(17, "StartIcon", ArrowBackIcon);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(button =>
            button.AddContent(19, Loc["BackToInfra"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the header, the step header, an optional error alert and the current step inside an
    /// error boundary. It ends with either the navigation bar or, after a successful apply, the
    /// summary.
    /// </summary>
    private void RenderWizard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(24);
        builder.AddComponentParameter(25, "Spacing", 1);
        builder.AddComponentParameter(26, "Class", "mb-4");
        builder.AddAttribute(27, "ChildContent", (RenderFragment)RenderPageHeader);
        builder.CloseComponent();

        builder.OpenComponent<WizardStepHeader>(49);
        builder.AddComponentParameter(50, "CurrentStep", CurrentStepIndex);
        builder.AddComponentParameter(51, "Steps", _stepDescriptors);
        // Step header clicks go to the inherited GoToStepAsync, just as Back and Continue below go
        // to HandleBackAsync and HandleNextAsync.
        builder.AddComponentParameter(52, "OnStepClick", EventCallback.Factory.Create<int>(this, GoToStepAsync));
        builder.CloseComponent();

        // Closing the alert sets GlobalError to null, so it shows again only when a new error is
        // assigned.
        if (!string.IsNullOrEmpty(GlobalError))
        {
            builder.OpenComponent<MudAlert>(53);
            builder.AddComponentParameter(54, "Severity", Severity.Error);
            builder.AddComponentParameter(55, "Class", "mb-3");
            builder.AddComponentParameter(56, "ShowCloseIcon", true);
            builder.AddComponentParameter(57, "CloseIconClicked",
                EventCallback.Factory.Create<MudAlert>(this, () => { GlobalError = null; }));
            builder.AddAttribute(58, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudText>(59);
                alert.AddComponentParameter(60, "Typo", Typo.subtitle2);
                alert.AddAttribute(61, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(62, Loc["InfraProvisionFailed"])));
                alert.CloseComponent();

                alert.OpenComponent<MudText>(64);
                alert.AddComponentParameter(65, "Typo", Typo.body2);
                alert.AddAttribute(66, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(67, GlobalError)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The ErrorBoundary keeps an exception thrown while rendering a step from tearing down the
        // whole page; RenderStepError shows the message in its place.
        builder.OpenComponent<ErrorBoundary>(68);
        builder.AddAttribute(69, "ChildContent", (RenderFragment)RenderCurrentStep);
        builder.AddAttribute(87, "ErrorContent", (RenderFragment<Exception>)RenderStepError);
        builder.CloseComponent();

        // Before a successful apply, the navigation bar is shown and the method returns early, so
        // the summary is never rendered alongside it.
        if (!_applied)
        {
            builder.OpenComponent<WizardNavigation>(101);
            builder.AddComponentParameter(102, "CurrentStep", CurrentStepIndex);
            builder.AddComponentParameter(103, "TotalSteps", _stepDescriptors.Count);
            builder.AddComponentParameter(104, "IsNextEnabled", IsNextEnabled);
            builder.AddComponentParameter(105, "IsBusy", IsBusy);
            builder.AddComponentParameter(106, "PrevLabel", Loc["Back"]);
            builder.AddComponentParameter(107, "NextLabel", Loc["Continue"]);
            builder.AddComponentParameter(108, "FinalLabel", Loc["InfraProvisionApply"]);
            builder.AddComponentParameter(109, "BusyLabel", Loc["InfraProvisionApplying"]);
            builder.AddComponentParameter(110, "OnPrev", EventCallback.Factory.Create(this, HandleBackAsync));
            builder.AddComponentParameter(111, "OnNext", EventCallback.Factory.Create(this, HandleNextAsync));
            builder.CloseComponent();
            return;
        }

        // After a successful apply, the summary panel replaces navigation, so the wizard cannot be
        // stepped again from this view.
        builder.OpenComponent<MudPaper>(112);
        builder.AddComponentParameter(113, "Outlined", true);
        builder.AddComponentParameter(114, "Class", "pa-3 mt-3");
        builder.AddAttribute(115, "ChildContent", (RenderFragment)RenderAppliedSummary);
        builder.CloseComponent();
    }

    /// <summary>
    /// The back arrow navigates to the infra list without saving anything held in State.
    /// </summary>
    private void RenderPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(28);
        builder.AddComponentParameter(29, "Row", true);
        builder.AddComponentParameter(30, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(31, "Spacing", 2);
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudIconButton>(33);
            row.AddComponentParameter(34, "Icon", ArrowBackIcon);
            row.AddComponentParameter(35, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/admin/infra")));
            row.CloseComponent();

            row.OpenComponent<MudText>(37);
            row.AddComponentParameter(38, "Typo", Typo.h4);
            row.AddComponentParameter(39, "Style", "font-weight:600;");
            row.AddAttribute(40, "ChildContent", (RenderFragment)(text =>
                text.AddContent(41, Loc["InfraProvisionTitle", new object[] { State.DisplayName }])));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(43);
        builder.AddComponentParameter(44, "Typo", Typo.body1);
        builder.AddComponentParameter(45, "Color", Color.Default);
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(text =>
            text.AddContent(47, Loc["InfraProvisionSubtitle", new object[] { State.DisplayName }])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each step gets the same State instance and the localization service, and its reference is
    /// captured for validation. Only the review step gets OnApply, wired to HandleApplyAsync. An
    /// index outside 0 to 3 renders nothing.
    /// </summary>
    private void RenderCurrentStep(RenderTreeBuilder builder)
    {
        switch (CurrentStepIndex)
        {
            case 0:
                builder.OpenComponent<ImageSourceStep>(70);
                builder.AddComponentParameter(71, "State", State);
                builder.AddComponentParameter(72, "Loc", Loc);
                builder.AddComponentReferenceCapture(73, step => _step0 = (ImageSourceStep)step);
                builder.CloseComponent();
                break;
            case 1:
                builder.OpenComponent<StorageStep>(74);
                builder.AddComponentParameter(75, "State", State);
                builder.AddComponentParameter(76, "Loc", Loc);
                builder.AddComponentReferenceCapture(77, step => _step1 = (StorageStep)step);
                builder.CloseComponent();
                break;
            case 2:
                builder.OpenComponent<CredentialsStep>(78);
                builder.AddComponentParameter(79, "State", State);
                builder.AddComponentParameter(80, "Loc", Loc);
                builder.AddComponentReferenceCapture(81, step => _step2 = (CredentialsStep)step);
                builder.CloseComponent();
                break;
            case 3:
                builder.OpenComponent<ReviewStep>(82);
                builder.AddComponentParameter(83, "State", State);
                builder.AddComponentParameter(84, "Loc", Loc);
                builder.AddComponentParameter(85, "OnApply", EventCallback.Factory.Create(this, HandleApplyAsync));
                builder.AddComponentReferenceCapture(86, step => _step3 = (ReviewStep)step);
                builder.CloseComponent();
                break;
        }
    }

    /// <summary>
    /// Error content for the boundary: a fixed heading plus the exception message.
    /// </summary>
    private RenderFragment RenderStepError(Exception ex) => builder =>
    {
        builder.OpenComponent<MudAlert>(88);
        builder.AddComponentParameter(89, "Severity", Severity.Error);
        builder.AddComponentParameter(90, "Class", "mb-3");
        builder.AddAttribute(91, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<MudText>(92);
            alert.AddComponentParameter(93, "Typo", Typo.subtitle2);
            alert.AddAttribute(94, "ChildContent", (RenderFragment)(text =>
                text.AddContent(95, "Step crashed")));
            alert.CloseComponent();

            alert.OpenComponent<MudText>(97);
            alert.AddComponentParameter(98, "Typo", Typo.body2);
            alert.AddAttribute(99, "ChildContent", (RenderFragment)(text =>
                text.AddContent(100, ex.Message)));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Success view: a saved message, the next-step hint, the collected log when there is one, and
    /// a link back to the catalog.
    /// </summary>
    private void RenderAppliedSummary(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(116);
        builder.AddComponentParameter(117, "Spacing", 2);
        builder.AddAttribute(118, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(119);
            stack.AddComponentParameter(120, "Row", true);
            stack.AddComponentParameter(121, "AlignItems", AlignItems.Center);
            stack.AddComponentParameter(122, "Spacing", 2);
            stack.AddAttribute(123, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIcon>(124);
                row.AddComponentParameter(125, "Icon", CheckCircleIcon);
                row.AddComponentParameter(126, "Color", Color.Success);
                row.CloseComponent();

                row.OpenComponent<MudText>(128);
                row.AddComponentParameter(129, "Typo", Typo.subtitle1);
                row.AddAttribute(130, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(131, Loc["InfraProvisionSaved", new object[] { State.DisplayName }])));
                row.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(133);
            stack.AddComponentParameter(134, "Typo", Typo.body2);
            stack.AddAttribute(135, "ChildContent", (RenderFragment)(text =>
                text.AddContent(136, Loc["InfraProvisionNextStep", new object[] { State.DisplayName }])));
            stack.CloseComponent();

            // The log panel is left out when nothing was logged. When shown, it has a fixed
            // maximum height and scrolls.
            if (_applyLogLines.Count > 0)
            {
                stack.OpenComponent<MudPaper>(137);
                stack.AddComponentParameter(138, "Outlined", true);
                stack.AddComponentParameter(139, "Class", "pa-2");
                stack.AddComponentParameter(140, "Style",
                    "background: rgba(0,0,0,0.04); font-family: monospace; font-size: 0.78rem; max-height: 220px; overflow-y: auto;");
                stack.AddAttribute(141, "ChildContent", (RenderFragment)(log =>
                {
                    foreach (var line in _applyLogLines)
                    {
                        log.OpenElement(142, "div");
                        log.AddContent(143, line);
                        log.CloseElement();
                    }
                }));
                stack.CloseComponent();
            }

            stack.OpenComponent<MudStack>(144);
            stack.AddComponentParameter(145, "Row", true);
            stack.AddComponentParameter(146, "Spacing", 2);
            stack.AddAttribute(147, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(148);
                actions.AddComponentParameter(149, "Variant", Variant.Filled);
                actions.AddComponentParameter(150, "Color", Color.Primary);
                actions.AddComponentParameter(151, "StartIcon", ArrowForwardIcon);
                actions.AddComponentParameter(152, "Href", "/admin/infra");
                actions.AddAttribute(153, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(154, Loc["InfraProvisionGoToCatalog"])));
                actions.CloseComponent();
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Seeds State from the route value, and the order matters. The type check comes first because
    /// every later step indexes Defaults with Service. The reconfigure block runs last, so values
    /// from the saved definition override the generated or resolved password and the default volume
    /// path. Returning early on an unknown type leaves the step descriptors untitled, which only
    /// holds up because the wizard is not rendered in that case.
    /// </summary>
    protected override void SeedStateDefaults()
    {
        if (string.IsNullOrWhiteSpace(Service) ||
            !InfraRegistryService.Types.Defaults.ContainsKey(Service))
        {
            _serviceTypeValid = false;
            return;
        }

        var (displayName, defaultPort, secondaryPort) = InfraRegistryService.Types.Defaults[Service];
        State.ServiceType = Service;
        State.DisplayName = displayName;
        State.DefaultPort = defaultPort;

        // The volume path is defaulted only when blank, so a value already in State is kept; for
        // Service "redis" the default is /data/melnevex/redis.
        if (string.IsNullOrWhiteSpace(State.VolumePath))
            State.VolumePath = $"/data/melnevex/{Service}";

        // Whether a definition is already saved decides the password source: none saved means a
        // new service with a generated secret, a saved one means the secret comes from
        // configuration.
        var existing = Registry.GetDefinitionAsync(Service).GetAwaiter().GetResult();
        var hasExisting = existing is not null;

        // Generate a password for new services (avoid blank secrets on apply)
        if (string.IsNullOrWhiteSpace(State.AdminPassword) && !hasExisting)
            State.AdminPassword = RandomNumberGenerator.GetHexString(24, lowercase: true);

        // For existing services: hydrate a blank password from PlatformSecrets
        if (hasExisting && string.IsNullOrWhiteSpace(State.AdminPassword))
        {
            // Each known type maps to its PlatformSecrets resolver; a null result or an unlisted
            // type leaves the password empty.
            State.AdminPassword = Service switch
            {
                "postgres" => PlatformSecrets.ResolvePostgresPassword(_config) ?? "",
                "redis" => PlatformSecrets.ResolveRedisPassword(_config) ?? "",
                "minio" => PlatformSecrets.ResolveMinioRootPassword(_config) ?? "",
                "nats" => PlatformSecrets.ResolveNatsToken(_config) ?? "",
                _ => ""
            };
        }

        // Hydrate from existing definition if reconfigure flag is set.
        try
        {
            // The query is scanned for any parameter that starts with reconfigure=, whatever its
            // value, so ?reconfigure=1 and ?x=2&reconfigure= both turn hydration on. Anything
            // thrown in this block, including by the second registry lookup, is swallowed, and the
            // values seeded above stay.
            var uri = new Uri(Navigation.Uri);
            var query = uri.Query.TrimStart('?');
            var isReconfigure = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Any(p => p.StartsWith("reconfigure=", StringComparison.Ordinal));
            if (isReconfigure)
            {
                var def = Registry.GetDefinitionAsync(Service).GetAwaiter().GetResult();
                if (def is not null)
                {
                    State.ImageRef = def.Image ?? "";
                    // A saved port of zero or less falls back to the catalog default port.
                    State.DefaultPort = def.Port > 0 ? def.Port : defaultPort;
                    State.VolumePath = ParseHostPath(def.VolumeMounts);
                    // Overwrites any password set above with the one recovered from the saved
                    // definition; ParsePassword sets the lookup order.
                    State.AdminPassword = ParsePassword(def);
                }
            }
        }
        catch
        {
            // Malformed NavigationManager.Uri — keep defaults; the page still works.
        }

        // Step titles and help texts are localized here, after the type check, and replace the
        // placeholders by position.
        _stepDescriptors[0] = new WizardStepDescriptor(Loc["InfraProvisionStepImage"], Loc["InfraProvisionImageHelp"]);
        _stepDescriptors[1] = new WizardStepDescriptor(Loc["InfraProvisionStepStorage"], Loc["InfraProvisionStorageHelp"]);
        _stepDescriptors[2] = new WizardStepDescriptor(Loc["InfraProvisionStepCredentials"], Loc["InfraProvisionPasswordHelp"]);
        _stepDescriptors[3] = new WizardStepDescriptor(Loc["InfraProvisionStepReview"], Loc["InfraProvisionReviewHelp"]);
    }

    /// <summary>
    /// Runs when the review step raises OnApply, and the Applying flag blocks re-entry, so a second
    /// click during an apply returns at once. The steps run in order: build the definition, save
    /// it, start the service, then reconcile dependents only on a passed result. The finally block
    /// always clears Applying and re-renders.
    /// </summary>
    private async Task HandleApplyAsync()
    {
        if (State.Applying) return;
        State.Applying = true;
        State.ApplyError = null;
        _applyLogLines.Clear();
        // Render once before the first await, so the busy state and the emptied log appear at
        // once.
        StateHasChanged();

        try
        {
            var def = BuildDefinitionFromState();
            _applyLogLines.Add($"[wizard] saving definition for {State.ServiceType}");

            // The save runs through the inherited ErrorHandler with a per-type operation name, for
            // example Infra.Provision.Save.redis. If it throws, the start step is skipped and the
            // outer catch records the message.
            await ErrorHandler.RunAsync(
                () => Registry.SaveDefinitionAsync(State.ServiceType, def),
                Loc["InfraProvisionFailed"],
                $"Infra.Provision.Save.{State.ServiceType}");

            _applyLogLines.Add($"[wizard] starting service {State.ServiceType}");
            StateHasChanged();

            // The log callback may run outside the renderer's context, so each line re-renders
            // through InvokeAsync rather than a direct StateHasChanged call.
            var result = await ErrorHandler.RunAsync(
                () => Registry.EnsureRunningAsync(State.ServiceType, def,
                    line => { _applyLogLines.Add(line); InvokeAsync(StateHasChanged); }),
                Loc["InfraProvisionFailed"],
                $"Infra.Provision.EnsureRunning.{State.ServiceType}");

            // Only a non-null, passed result counts as applied. A failed result stores its error,
            // or the generic failure text when it gives none. A null result sets neither, and the
            // wizard stays on the review step.
            if (result is not null && result.Passed)
            {
                State.SavedEndpoint = $"127.0.0.1:{State.DefaultPort}";
                _applied = true;

                // Reconcile dependent apps so newly-provisioned/updated shared infra
                // is visible to apps that declared a hard/soft dependency on this type.
                try
                {
                    // Reconciliation output is appended to the same log, and a non-empty summary
                    // string gets a [wizard] prefix.
                    var reconcileResult = await Catalog.ReconcileDependentAppsAsync(
                        State.ServiceType,
                        line => { _applyLogLines.Add(line); InvokeAsync(StateHasChanged); },
                        CancellationToken.None,
                        true);
                    if (!string.IsNullOrEmpty(reconcileResult))
                        _applyLogLines.Add($"[wizard] {reconcileResult}");
                }
                catch (Exception ex)
                {
                    // A reconciliation failure is logged as a warning and shown in the log, but
                    // does not undo the applied state, because the service start has already
                    // passed.
                    _applyLogLines.Add($"[wizard] WARNING: app reconciliation failed: {ex.Message}");
                    Logger.LogWarning(ex, "[Provision] ReconcileDependentApps failed for {Type}", State.ServiceType);
                }
            }
            else if (result is not null)
            {
                State.ApplyError = result.Error ?? Loc["InfraProvisionFailed"];
            }
        }
        catch (Exception ex)
        {
            // An exception from building, saving or starting is logged with its type name and
            // message, and the message becomes State.ApplyError; _applied stays false.
            Logger.LogError(ex,
                "[Provision] Apply failed for {Type}: {ExType}: {ExMessage}",
                State.ServiceType, ex.GetType().Name, ex.Message);
            State.ApplyError = ex.Message;
        }
        finally
        {
            State.Applying = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Maps State to the container definition for the type. Port and SecondaryPort come from the
    /// catalog defaults for the type, not from State. The password goes into the env var named per
    /// type, and minio also gets a fixed root user of admin. The container name is melnevex- plus the
    /// type, for example melnevex-nats. Indexing Defaults throws if ServiceType is not a key, which
    /// SeedStateDefaults rules out before the wizard renders.
    /// </summary>
    private InfraDefinition BuildDefinitionFromState()
    {
        var (_, port, secondaryPort) = InfraRegistryService.Types.Defaults[State.ServiceType];
        var env = new Dictionary<string, string>();

        switch (State.ServiceType)
        {
            case "postgres":
                env["POSTGRES_PASSWORD"] = State.AdminPassword;
                break;
            case "redis":
                env["REDIS_PASSWORD"] = State.AdminPassword;
                break;
            case "minio":
                env["MINIO_ROOT_USER"] = "admin";
                env["MINIO_ROOT_PASSWORD"] = State.AdminPassword;
                break;
            case "nats":
                env["NATS_TOKEN"] = State.AdminPassword;
                break;
        }

        // Only minio and nats get a start command, each pointing its data at /data; redis,
        // postgres and any other type get a null command.
        string? command = State.ServiceType switch
        {
            "redis" => null,
            "minio" => "server /data --console-address :9001",
            "nats" => "--jetstream --store_dir /data --http_port 8222",
            _ => null
        };

        return new InfraDefinition
        {
            Image = State.ImageRef,
            ContainerName = $"melnevex-{State.ServiceType}",
            Port = port,
            SecondaryPort = secondaryPort,
            EnvironmentVariables = env,
            Command = command,
            Type = "container"
        };
    }

    /// <summary>
    /// Delegates to InfraRegistryService.DataDir for the given type.
    /// </summary>
    private static string ContainerDataPath(string serviceType) =>
        InfraRegistryService.DataDir(serviceType);

    /// <summary>
    /// Recovers the host side of the first volume mount, in host:container form; for example,
    /// /data/melnevex/redis:/data gives /data/melnevex/redis. Only the first entry is read. A null or
    /// empty list, or a null entry, gives an empty string, and an entry with no colon or a leading
    /// colon is returned whole.
    /// </summary>
    private static string ParseHostPath(IReadOnlyList<string>? mounts)
    {
        if (mounts is null || mounts.Count == 0) return "";
        var first = mounts[0] ?? "";
        var colonIdx = first.IndexOf(':');
        return colonIdx > 0 ? first[..colonIdx] : first;
    }

    /// <summary>
    /// Recovers the admin secret from a saved definition. Host-native definitions use PASSWORD,
    /// then TOKEN, then empty. Container definitions try the per-type env vars in a fixed order and
    /// take the first key present, even when its value is empty. Next comes parsing REDIS_ARGS, and
    /// last the PlatformSecrets resolver chosen by the route value.
    /// </summary>
    private string ParsePassword(InfraDefinition def)
    {
        var env = def.EnvironmentVariables ?? new();
        if (def.Type == "host-native")
            return env.GetValueOrDefault("PASSWORD") ?? env.GetValueOrDefault("TOKEN", "");

        if (env.TryGetValue("POSTGRES_PASSWORD", out var pgPwd)) return pgPwd;
        if (env.TryGetValue("MINIO_ROOT_PASSWORD", out var minioPwd)) return minioPwd;
        if (env.TryGetValue("NATS_TOKEN", out var natsToken)) return natsToken;
        if (env.TryGetValue("REDIS_PASSWORD", out var redisPwd)) return redisPwd;

        // Both argument forms are accepted: "--requirepass abc" gives abc from the following
        // token, and "--requirepass=abc" gives abc from the suffix. A trailing --requirepass with
        // nothing after it is skipped.
        if (env.TryGetValue("REDIS_ARGS", out var redisArgs))
        {
            var parts = redisArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                if (i + 1 < parts.Length && string.Equals(parts[i], "--requirepass", StringComparison.Ordinal))
                    return parts[i + 1];
                if (parts[i].StartsWith("--requirepass=", StringComparison.Ordinal))
                    return parts[i]["--requirepass=".Length..];
            }
        }

        // Same resolver mapping as in SeedStateDefaults, keyed on the route value rather than the
        // definition's type.
        return Service switch
        {
            "postgres" => PlatformSecrets.ResolvePostgresPassword(_config) ?? "",
            "redis" => PlatformSecrets.ResolveRedisPassword(_config) ?? "",
            "minio" => PlatformSecrets.ResolveMinioRootPassword(_config) ?? "",
            "nats" => PlatformSecrets.ResolveNatsToken(_config) ?? "",
            _ => ""
        };
    }
}
