/*
 * Renders the wizard's last page as a read-only summary of the shared ProvisionWizardState and
 * starts the deploy when the wizard validates this step. The summary covers display name, image,
 * storage, password and local endpoint. ValidateAsync invokes the parent's OnApply callback, then
 * reports success only when State.ApplyError is empty afterwards. While State.Applying is true the
 * step reports itself invalid and shows a spinner, and any ApplyError appears as an alert under
 * the table. The storage row follows the same shared-infra test as StorageStep, so both steps
 * agree on whether a named volume or State.VolumePath is shown.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Infra.Wizard;

/// <summary>
/// Step 4: Review everything that will be applied. The Storage
/// step already filled <c>VolumePath</c> with either the default or
/// the user's custom value — the Review just shows the final
/// summary and triggers the deploy when the wizard applies.
/// </summary>
public class ReviewStep : ComponentBase, IWizardStep
{
    /// <summary>
    /// Single source for everything shown here; the step never copies values out, so each render
    /// reflects whatever earlier steps or the apply callback last wrote into it.
    /// </summary>
    [Parameter, EditorRequired] public ProvisionWizardState State { get; set; } = default!;
    /// <summary>
    /// Resolves every label and heading by key, including Title and Description, so it must be set
    /// before the wizard reads those properties.
    /// </summary>
    [Parameter] public ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// Bound by the parent to the code that performs the deploy; ValidateAsync skips it when no
    /// delegate is attached and only reports the current ApplyError.
    /// </summary>
    [Parameter] public EventCallback OnApply { get; set; }

    /// <summary>
    /// Title and Description use the same keys as the heading and help text rendered below, so the
    /// wizard chrome and the page body show matching text.
    /// </summary>
    public string Title => Loc["InfraProvisionStepReview"];
    public string Description => Loc["InfraProvisionReviewHelp"];
    /// <summary>
    /// Disables moving past or re-triggering this step for as long as State.Applying is true; it
    /// does not look at ApplyError, so a failed apply leaves the step valid for another attempt.
    /// </summary>
    public bool IsValid => !State.Applying;

    /// <summary>
    /// Entering and leaving never block here; the only gate on this step is the IsValid check and
    /// the result of ValidateAsync.
    /// </summary>
    public Task<bool> OnEnterAsync() => Task.FromResult(true);
    public Task<bool> OnLeaveAsync() => Task.FromResult(true);

    /// <summary>Wizard's "Apply" button on the last step calls this to
    /// kick off the actual deploy. We rely on the parent wizard to
    /// host the button; this method is what it invokes.</summary>
    public async Task<bool> ValidateAsync()
    {
        // Awaiting the callback before reading ApplyError matters, because the check must see the
        // outcome of this apply and not a value left by an earlier run. With no delegate bound, an
        // empty or null ApplyError gives true straight away.
        if (OnApply.HasDelegate)
            await OnApply.InvokeAsync();
        // Failure display comes from State.ApplyError — see BuildRenderTree.
        return string.IsNullOrEmpty(State.ApplyError);
    }

    /// <summary>
    /// Builds a stack with heading, help text, an outlined summary table, then an optional error
    /// alert and an optional spinner. The integer passed to each builder call is a fixed sequence
    /// number Blazor uses to diff renders, so numbers must stay unique and in the same order when
    /// rows are added.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudStack>(0);
        __builder.AddComponentParameter(1, "Spacing", 3);
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<MudText>(3);
            __builder2.AddComponentParameter(4, "Typo", Typo.h6);
            __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            { __builder3.AddContent(6, Loc["InfraProvisionStepReview"]); }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(7, "\n    ");
            __builder2.OpenComponent<MudText>(8);
            __builder2.AddComponentParameter(9, "Typo", Typo.body2);
            __builder2.AddComponentParameter(10, "Color", Color.Secondary);
            __builder2.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            { __builder3.AddContent(12, Loc["InfraProvisionReviewHelp"]); }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(13, "\n\n    ");
            __builder2.OpenComponent<MudPaper>(14);
            __builder2.AddComponentParameter(15, "Outlined", true);
            __builder2.AddComponentParameter(16, "Class", "pa-3");
            __builder2.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<MudSimpleTable>(18);
                __builder3.AddComponentParameter(19, "Dense", true);
                __builder3.AddComponentParameter(20, "Hover", true);
                __builder3.AddComponentParameter(21, "Bordered", false);
                __builder3.AddComponentParameter(22, "Elevation", 0);
                __builder3.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    // Five rows follow, each a bold label cell and a value cell: service type,
                    // image, storage, password, endpoint.
                    __builder4.OpenElement(24, "tbody");
                    __builder4.OpenElement(25, "tr");
                    __builder4.OpenElement(26, "td");
                    __builder4.AddAttribute(27, "style", "font-weight: 500;");
                    __builder4.AddContent(28, Loc["InfraProvisionServiceType"]);
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(29, "\n                    ");
                    __builder4.OpenElement(30, "td");
                    __builder4.AddContent(31, State.DisplayName);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(32, "\n                ");
                    __builder4.OpenElement(33, "tr");
                    __builder4.OpenElement(34, "td");
                    __builder4.AddAttribute(35, "style", "font-weight: 500;");
                    __builder4.AddContent(36, Loc["InfraProvisionReviewImage"]);
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(37, "\n                    ");
                    __builder4.OpenElement(38, "td");
                    __builder4.OpenElement(39, "code");
                    __builder4.AddContent(40, State.ImageRef);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(41, "\n                ");
                    __builder4.OpenElement(42, "tr");
                    __builder4.OpenElement(43, "td");
                    __builder4.AddAttribute(44, "style", "font-weight: 500;");
                    __builder4.AddContent(45, Loc["InfraProvisionReviewStorage"]);
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(46, "\n                    ");
                    __builder4.OpenElement(47, "td");

                    // For shared infra the data lives in a named volume, so State.VolumePath is
                    // ignored and a volume:directory pair plus a managed badge is shown instead.
                    if (IsSharedInfra(State.ServiceType))
                    {
                        __builder4.OpenElement(48, "code");
                        // Builds the volume name by concatenation, so ServiceType "pg" gives
                        // "melnevex-pg-data:" followed by whatever InfraRegistryService.DataDir
                        // returns for "pg".
                        __builder4.AddContent(49, "melnevex-" + State.ServiceType + "-data:" + InfraRegistryService.DataDir(State.ServiceType));
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(50, "\n                            ");
                        __builder4.OpenComponent<MudChip<string>>(51);
                        __builder4.AddComponentParameter(52, "Size", (Size?)Size.Small);
                        __builder4.AddComponentParameter(53, "Color", (Color?)Color.Info);
                        __builder4.AddComponentParameter(54, "Class", "ml-2");
                        __builder4.AddAttribute(55, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        { __builder5.AddContent(56, Loc["InfraStorageDockerManaged"]); }));
                        __builder4.CloseComponent();
                    }
                    else
                    {
                        __builder4.OpenElement(57, "code");
                        // Non-shared services show the host path StorageStep left in State, either
                        // its default or the admin's own value.
                        __builder4.AddContent(58, State.VolumePath);
                        __builder4.CloseElement();
                    }
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(59, "\n                ");
                    __builder4.OpenElement(60, "tr");
                    __builder4.OpenElement(61, "td");
                    __builder4.AddAttribute(62, "style", "font-weight: 500;");
                    __builder4.AddContent(63, Loc["InfraProvisionReviewPassword"]);
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(64, "\n                    ");
                    __builder4.OpenElement(65, "td");
                    __builder4.OpenComponent<MudStack>(66);
                    __builder4.AddComponentParameter(67, "Row", true);
                    __builder4.AddComponentParameter(68, "AlignItems", (AlignItems?)AlignItems.Center);
                    __builder4.AddComponentParameter(69, "Spacing", 1);
                    __builder4.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                    {
                        __builder5.OpenElement(71, "code");
                        // Re-evaluated on every render, so the cell switches between dots and
                        // clear text as soon as _showPassword changes.
                        __builder5.AddContent(72, MaskedPassword());
                        __builder5.CloseElement();
                        __builder5.AddMarkupContent(73, "\n                            ");
                        __builder5.OpenComponent<MudIconButton>(74);
                        __builder5.AddComponentParameter(75, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>");
                        __builder5.AddComponentParameter(76, "Size", Size.Small);
                        __builder5.AddComponentParameter(77, "Title", Loc["InfraProvisionRevealPassword"]);
                        // Creating the callback with this as receiver makes the component
                        // re-render after the click, which is what updates the masked text; the
                        // lambda only flips the flag.
                        __builder5.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _showPassword = !_showPassword));
                        __builder5.CloseComponent();
                    }));
                    __builder4.CloseComponent();
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(79, "\n                ");
                    __builder4.OpenElement(80, "tr");
                    __builder4.OpenElement(81, "td");
                    __builder4.AddAttribute(82, "style", "font-weight: 500;");
                    __builder4.AddContent(83, Loc["InfraEndpointLabel"]);
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(84, "\n                    ");
                    __builder4.OpenElement(85, "td");
                    __builder4.OpenElement(86, "code");
                    __builder4.AddContent(87, "127.0.0.1:");
                    __builder4.AddContent(88, State.DefaultPort);
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();

            // Apply errors — shown after the table so the
            // user sees what happened.
            if (!string.IsNullOrEmpty(State.ApplyError))
            {
                __builder2.OpenComponent<MudAlert>(89);
                __builder2.AddComponentParameter(90, "Severity", Severity.Error);
                __builder2.AddComponentParameter(91, "Dense", true);
                __builder2.AddAttribute(92, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenElement(93, "strong");
                    __builder3.AddContent(94, Loc["InfraProvisionFailed"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(95, "<br>\n            ");
                    __builder3.OpenElement(96, "span");
                    __builder3.AddAttribute(97, "style", "font-size: 12px; font-family: 'Cascadia Code', 'Consolas', monospace;");
                    __builder3.AddContent(98, State.ApplyError);
                    __builder3.CloseElement();
                }));
                __builder2.CloseComponent();
            }

            // Checked independently of ApplyError, so an error alert and the spinner can both
            // appear in the same render.
            if (State.Applying)
            {
                __builder2.OpenComponent<MudStack>(99);
                __builder2.AddComponentParameter(100, "Row", true);
                __builder2.AddComponentParameter(101, "AlignItems", (AlignItems?)AlignItems.Center);
                __builder2.AddComponentParameter(102, "Spacing", 2);
                __builder2.AddAttribute(103, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudProgressCircular>(104);
                    __builder3.AddComponentParameter(105, "Indeterminate", true);
                    __builder3.AddComponentParameter(106, "Size", Size.Small);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(107, "\n            ");
                    __builder3.OpenComponent<MudText>(108);
                    __builder3.AddComponentParameter(109, "Typo", Typo.body2);
                    __builder3.AddAttribute(110, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    { __builder4.AddContent(111, Loc["InfraProvisionApplying"]); }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Masked output is one dot per character capped at 16, so a 10-character password shows 10
    /// dots, a 30-character one shows 16, and a null password shows nothing. When revealed it
    /// returns the stored value unchanged.
    /// </summary>
    private string MaskedPassword()
    {
        if (!_showPassword)
            return new string('•', Math.Min(16, State.AdminPassword?.Length ?? 0));
        return State.AdminPassword;
    }

    /// <summary>
    /// Membership test against the registry's list of shared service types; it decides which
    /// storage form the summary renders.
    /// </summary>
    private static bool IsSharedInfra(string serviceType) =>
        InfraRegistryService.Types.All.Contains(serviceType);

    /// <summary>
    /// Per-instance toggle that starts false, so the password opens masked each time the component
    /// is created.
    /// </summary>
    private bool _showPassword;
}
