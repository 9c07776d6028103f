/*
 * Shows one flagged application event for display in a dialog: a monospace caption line with the
 * subject, event id and claimed instance id, then a divider, then the payload text in a scrollable
 * pre box with its own style block. Every render reads the Violation parameter and the injected
 * Loc service. Violation must therefore be set before the first render, because a null Violation
 * throws when Subject or PayloadJson is read.
 */
#pragma warning disable CS0414, CS0649, CA1050, CA1848, CA1863, CA1307, MUD0002, CA2007, CA1031, CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8625, CS8629

#nullable disable

namespace BradeTro.Web.Components.Pages.Admin.AppEvents
{
    #line default
    #line hidden
#nullable restore
    public class ViolationPayloadDialog : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Each integer sequence number marks a fixed position that Blazor uses to match frames
        /// between renders, so the numbers must stay constant and ascending in source order.
        /// Reusing or reordering them can make an update patch the wrong frame.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder
            .OpenComponent<global::MudBlazor.MudText>(0);
            __builder
            .AddComponentParameter(1, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(
#nullable restore
#line (5,23) - (5,31) 4 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
global::MudBlazor.Typo.button

#line default
#line hidden
#nullable disable
            ));
            __builder
            .AddComponentParameter(2, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(
#nullable restore
#line (5,59) - (5,67) 4 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
global::MudBlazor.Color.Secondary

#line default
#line hidden
#nullable disable
            ));
            __builder
            .AddComponentParameter(3, "Class", "mb-1");
            __builder
            .AddComponentParameter(4, "Style", "font-family:monospace");
            // Everything between the line breaks is added with AddContent, so subject, event id
            // and instance id are HTML-encoded as plain text and never parsed as markup.
            __builder
            .AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(6, "\n    subject: ");
                __builder2.AddContent(7, 
#nullable restore
#line (6,14) - (6,31) 4 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
Violation.Subject

#line default
#line hidden
#nullable disable
                );
                __builder2.AddMarkupContent(8, "\n    <br> eventId: ");
                __builder2.AddContent(9, 
#nullable restore
#line (7,17) - (7,38) 4 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
Violation.EventId

#line default
#line hidden
#nullable disable
                );
                __builder2.AddMarkupContent(10, "\n    <br> ");
                // The label before the claimed instance id is looked up under the
                // "AppEventsColInstances" key on each render, followed by a literal ": ".
                __builder2.AddContent(11, 
#nullable restore
#line (8,10) - (8,39) 4 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
Loc["AppEventsColInstances"]

#line default
#line hidden
#nullable disable
                );
                __builder2.AddContent(12, ": ");
                __builder2.AddContent(13, 
#nullable restore
#line (8,65) - (8,95) 4 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
Violation.InstanceIdClaimed

#line default
#line hidden
#nullable disable
                );
            }
            ));
            __builder
            .CloseComponent();
            __builder.AddMarkupContent(14, "\n");
            __builder
            .OpenComponent<global::MudBlazor.MudDivider>(15);
            __builder
            .AddComponentParameter(16, "Class", "mb-2");
            __builder
            .CloseComponent();
            __builder.AddMarkupContent(17, "\n");
            __builder.OpenElement(18, "pre");
            __builder.AddAttribute(19, "class", "violation-payload");
            // PayloadText is added as text, so markup-like characters in the JSON are shown
            // literally rather than rendered.
            __builder.AddContent(20, 
#nullable restore
#line (13,19) - (13,35) 4 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
PayloadText

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\n\n\n");
            // With pre-wrap, the payload keeps its own line breaks and indentation while still
            // wrapping. With break-all, long unbroken JSON tokens can wrap, and the 55vh cap with
            // overflow auto makes large payloads scroll inside the box instead of stretching the
            // dialog.
            __builder.AddMarkupContent(22, "<style>\n    .violation-payload {\n        font-size: 0.78rem;\n        white-space: pre-wrap;\n        word-break: break-all;\n        margin: 0;\n        padding: 8px;\n        border-radius: 6px;\n        background: rgba(128, 128, 128, 0.12);\n        max-height: 55vh;\n        overflow: auto;\n    }\n</style>");
        }
        #pragma warning restore 1998
#nullable restore
#line 34 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
       
    [Microsoft.AspNetCore.Components.Parameter]
    public BradeTro.Web.Services.AppEvents.AppEventViolation Violation { get; set; } = default!;

    /// <summary>
    /// Null and empty PayloadJson both show "(no payload)". IsNullOrEmpty does not trim, so a
    /// payload of " " is shown as a blank box rather than the placeholder.
    /// </summary>
    private string PayloadText => string.IsNullOrEmpty(Violation.PayloadJson)
        ? "(no payload)"
        : Violation.PayloadJson;

#line default
#line hidden
#nullable disable

#nullable restore
#line 14 "Components/Pages/Admin/AppEvents/ViolationPayloadDialog.razor"
 
    /// <summary>
    /// The localization service is used only for the instance label in the caption.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private BradeTro.Web.Services.Portal.ILocalizationService Loc { get; set; } = null!;

#line default
#line hidden
#nullable disable

        #line default
        #line hidden
    }
}
