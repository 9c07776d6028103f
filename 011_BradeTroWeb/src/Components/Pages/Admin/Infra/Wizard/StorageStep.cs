/*
 * Lets the admin choose the host directory for a service's data, or shows the fixed named volume
 * when the service is shared infrastructure. The choice is written straight into the shared
 * ProvisionWizardState.VolumePath, which the review step later displays. OnEnterAsync and
 * OnAfterRender both fill in a default path when the field is empty for a non-shared service.
 * IsValid and ValidateAsync accept shared infra outright and otherwise require an absolute path. A
 * dismissible alert surfaces State.LastError on this page.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.Infra.Wizard;

/// <summary>
/// Step 3: Where the service's data volume should live. Pre-filled
/// with the default installer-managed path; the admin can override
/// before applying. Keeping it visible in the wizard
/// ensures the admin knows where their data lives.
/// </summary>
public class StorageStep : ComponentBase, IWizardStep
{
    /// <summary>
    /// Shared with the other steps; this step reads ServiceType and LastError and is the one that
    /// writes VolumePath.
    /// </summary>
    [Parameter, EditorRequired] public ProvisionWizardState State { get; set; } = default!;
    [Parameter] public ILocalizationService Loc { get; set; } = default!;

    public string Title => Loc["InfraProvisionStepStorage"];
    public string Description => Loc["InfraProvisionStorageHelp"];
    /// <summary>
    /// Shared services always pass because no path is used for them. Otherwise the path must be
    /// non-blank and start with '/': "/srv/pg" passes, while "data/pg" or "   " fail. The blank
    /// check runs first, so a null path never reaches StartsWith.
    /// </summary>
    public bool IsValid => IsSharedInfra(State.ServiceType) || (!string.IsNullOrWhiteSpace(State.VolumePath) && State.VolumePath.StartsWith('/'));

    /// <summary>
    /// Only an empty or whitespace path is replaced, so a custom value the admin typed earlier
    /// survives going back and forth between steps.
    /// </summary>
    public Task<bool> OnEnterAsync()
    {
        // For user-defined volumes, pre-fill with the default
        // installer path. For shared infra the
        // volume is fixed — the panel doesn't customise it, so we
        // don't need a default.
        if (!IsSharedInfra(State.ServiceType) && string.IsNullOrWhiteSpace(State.VolumePath))
            State.VolumePath = DefaultVolumePath();
        return Task.FromResult(true);
    }

    public Task<bool> OnLeaveAsync() => Task.FromResult(true);
    /// <summary>
    /// Repeats IsValid, so the same rules govern both the enabled state and the final check when
    /// leaving the step.
    /// </summary>
    public Task<bool> ValidateAsync() => Task.FromResult(IsValid);

    /// <summary>
    /// Applies the same default after the first render. Blazor does not re-render on its own after
    /// OnAfterRender, so a value set here shows in the field only on the next render.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender && !IsSharedInfra(State.ServiceType) && string.IsNullOrWhiteSpace(State.VolumePath))
            State.VolumePath = DefaultVolumePath();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudStack>(0);
        __builder.AddComponentParameter(1, "Spacing", 3);
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<MudText>(3);
            __builder2.AddComponentParameter(4, "Typo", Typo.h6);
            __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            { __builder3.AddContent(6, Loc["InfraProvisionStepStorage"]); }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(7, "\n    ");
            __builder2.OpenComponent<MudText>(8);
            __builder2.AddComponentParameter(9, "Typo", Typo.body2);
            __builder2.AddComponentParameter(10, "Color", Color.Secondary);
            __builder2.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            { __builder3.AddContent(12, Loc["InfraProvisionStorageHelp"]); }));
            __builder2.CloseComponent();

            // Same membership test as ReviewStep; the branches are exclusive, so shared services
            // never get an editable path field.
            if (IsSharedInfra(State.ServiceType))
            {
                // Shared infra: no host bind-mount —
                // the named Docker volume holds the data.
                // The user can't pick a path.
                __builder2.OpenComponent<MudPaper>(13);
                __builder2.AddComponentParameter(14, "Outlined", true);
                __builder2.AddComponentParameter(15, "Class", "pa-3");
                __builder2.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudStack>(17);
                    __builder3.AddComponentParameter(18, "Row", true);
                    __builder3.AddComponentParameter(19, "AlignItems", (AlignItems?)AlignItems.Center);
                    __builder3.AddComponentParameter(20, "Spacing", 2);
                    __builder3.AddAttribute(21, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<MudIcon>(22);
                        __builder4.AddComponentParameter(23, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>");
                        __builder4.AddComponentParameter(24, "Color", Color.Primary);
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(25, "\n                ");
                        __builder4.OpenComponent<MudStack>(26);
                        __builder4.AddComponentParameter(27, "Spacing", 0);
                        __builder4.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        {
                            __builder5.OpenComponent<MudText>(29);
                            __builder5.AddComponentParameter(30, "Typo", Typo.subtitle1);
                            __builder5.AddAttribute(31, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                            { __builder6.AddContent(32, Loc["InfraStorageDockerManaged"]); }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(33, "\n                    ");
                            __builder5.OpenComponent<MudText>(34);
                            __builder5.AddComponentParameter(35, "Typo", Typo.body2);
                            __builder5.AddComponentParameter(36, "Color", Color.Secondary);
                            __builder5.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                            { __builder6.AddContent(38, Loc["InfraStorageDockerManagedHelp"]); }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(39, "\n                    ");
                            __builder5.OpenElement(40, "code");
                            __builder5.AddAttribute(41, "style", "margin-top: 6px; font-size: 0.85rem;");
                            // Shows the registry's volume name and data directory joined by a
                            // colon, for example volume name then ":" then the directory, so the
                            // admin sees where the data is mounted.
                            __builder5.AddContent(42, VolumeNameDisplay());
                            __builder5.CloseElement();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
            else
            {
                // Two-way bound to State.VolumePath through Value and ValueChanged; marking it
                // Required only affects the field's own display, while progress is gated by
                // IsValid.
                __builder2.OpenComponent<MudTextField<string>>(43);
                __builder2.AddComponentParameter(44, "Label", Loc["InfraProvisionVolumePath"]);
                __builder2.AddComponentParameter(45, "Variant", Variant.Outlined);
                __builder2.AddComponentParameter(46, "FullWidth", true);
                __builder2.AddComponentParameter(47, "Required", true);
                // The placeholder shows the default path, which is visible only while the field is
                // empty.
                __builder2.AddComponentParameter(48, "Placeholder", DefaultVolumePath());
                __builder2.AddComponentParameter(49, "HelperText", Loc["InfraProvisionStorageHelp"]);
                __builder2.AddComponentParameter(50, "Value", State.VolumePath);
                // Every edit goes straight into State with no trimming, so IsValid and the review
                // summary see exactly what was typed.
                __builder2.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => State.VolumePath = __value));
                __builder2.CloseComponent();
            }

            // Error banner — surfaces provisioning failures (e.g. a
            // residual broken container from a previous run)
            // prominently on the step where the user is paying
            // attention instead of hiding it inside the polling area.
            if (!string.IsNullOrEmpty(State.LastError))
            {
                __builder2.OpenComponent<MudAlert>(52);
                __builder2.AddComponentParameter(53, "Severity", Severity.Error);
                __builder2.AddComponentParameter(54, "Dense", true);
                __builder2.AddComponentParameter(55, "ShowCloseIcon", true);
                // Closing the alert delegates to State.ClearError; the alert disappears on the
                // next render only if that leaves LastError empty.
                __builder2.AddComponentParameter(56, "CloseIconClicked", EventCallback.Factory.Create<MudBlazor.MudAlert>(this, () => State.ClearError()));
                __builder2.AddAttribute(57, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                { __builder3.AddContent(58, State.LastError); }));
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Decides every branch in this step: validity, default filling and which storage panel is
    /// rendered.
    /// </summary>
    private static bool IsSharedInfra(string serviceType) =>
        InfraRegistryService.Types.All.Contains(serviceType);

    /// <summary>
    /// Built from the service type, so "pg" gives "/data/melnevex/pg"; it always starts with '/' and
    /// therefore always satisfies IsValid.
    /// </summary>
    private string DefaultVolumePath() => $"/data/melnevex/{State.ServiceType}";

    /// <summary>
    /// Both parts come from InfraRegistryService, so this text follows the registry's naming
    /// instead of building the volume name locally.
    /// </summary>
    private string VolumeNameDisplay() =>
        $"{InfraRegistryService.VolumeName(State.ServiceType)}:{InfraRegistryService.DataDir(State.ServiceType)}";
}
