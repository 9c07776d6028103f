/*
 * Renders a fixed information page in the setup wizard that explains three ways to make the server
 * reachable on the local network. It fills in the domain and server address from the shared
 * SetupWizardState. Every step hook reports success without inspecting anything, so this step
 * never holds the user back. The whole UI is built by hand in BuildRenderTree: one outer MudStack
 * holds a header stack, three outlined option panels and an info alert. State is read on every
 * render, so a changed domain or address shows up on the next render.
 */
using BradeTro.Web.Components.Wizard;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Auth.Wizard;

/// <summary>
/// Thin, informational wizard step. Explains the LAN reachability options and that
/// detailed instructions/test live on the DNS Setup page.
/// </summary>
public class DnsStep : ComponentBase, IWizardStep
{
    /// <summary>
    /// SVG path markup passed to MudIcon through its Icon parameter, in the same form as
    /// MudBlazor's built-in icon constants.
    /// </summary>
    private const string DnsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";

    /// <summary>
    /// Required: BuildRenderTree and EffectiveIp dereference it without a null check, so rendering
    /// the step without binding State throws a NullReferenceException.
    /// </summary>
    [Parameter, EditorRequired] public SetupWizardState State { get; set; } = null!;
    [Parameter] public ILocalizationService? Loc { get; set; }

    /// <summary>
    /// Fixed English strings handed to the wizard through IWizardStep.
    /// </summary>
    public string Title => "DNS";
    public string Description => "Make MelneVex reachable on the LAN";
    /// <summary>
    /// Constant true, because the step has no inputs to validate.
    /// </summary>
    public bool IsValid => true;

    /// <summary>
    /// Each hook returns an already completed task holding true and touches no state, so entering,
    /// leaving or validating this step has no side effects.
    /// </summary>
    public Task<bool> OnEnterAsync() => Task.FromResult(true);
    public Task<bool> OnLeaveAsync() => Task.FromResult(true);
    public Task<bool> ValidateAsync() => Task.FromResult(true);

    private string EffectiveIp => string.IsNullOrEmpty(State.ServerIp) ? State.AutoDetectedIp : State.ServerIp;

    /// <summary>
    /// Sequence numbers 0 to 115 are literal constants, one per call site, which Blazor's diff uses
    /// to match frames between renders. Keep each number fixed to its call and give new calls new
    /// numbers rather than computing them at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Every ChildContent below is a nested RenderFragment lambda that writes into the child's
        // builder, so each Open call must be paired with a Close inside the same lambda.
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(3);
            stack.AddComponentParameter(4, "Spacing", 1);
            stack.AddComponentParameter(5, "AlignItems", (AlignItems?)AlignItems.Center);
            stack.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudIcon>(7);
                header.AddComponentParameter(8, "Icon", DnsIcon);
                header.AddComponentParameter(9, "Size", Size.Large);
                header.AddComponentParameter(10, "Color", Color.Primary);
                header.CloseComponent();
                // Whitespace text between sibling components keeps the inline spacing and carries
                // no content.
                header.AddMarkupContent(11, "\n        ");

                header.OpenComponent<MudText>(12);
                header.AddComponentParameter(13, "Typo", Typo.h5);
                header.AddComponentParameter(14, "Style", "font-weight:600;");
                header.AddAttribute(15, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(16, "Make MelneVex reachable on your LAN")));
                header.CloseComponent();
                header.AddMarkupContent(17, "\n        ");

                header.OpenComponent<MudText>(18);
                header.AddComponentParameter(19, "Typo", Typo.body2);
                header.AddComponentParameter(20, "Color", Color.Default);
                header.AddComponentParameter(21, "Align", Align.Center);
                header.AddAttribute(22, "ChildContent", (RenderFragment)(text =>
                {
                    // AddMarkupContent inserts its string as raw HTML, while AddContent encodes
                    // its value as text. State.Domain and EffectiveIp always go through
                    // AddContent, so any markup characters in them are shown literally instead of
                    // being parsed.
                    text.AddMarkupContent(23, "\n            MelneVex owns the wildcard domain ");
                    text.OpenElement(24, "b");
                    text.AddContent(25, "*.\u00A0");
                    text.AddContent(26, State.Domain);
                    text.CloseElement();
                    text.AddMarkupContent(27, " and serves it from\n            ");
                    text.OpenElement(28, "b");
                    text.AddContent(29, EffectiveIp);
                    text.CloseElement();
                    text.AddMarkupContent(30, ". For your other\n            devices (phones, laptops) to reach ");
                    text.OpenElement(31, "code");
                    // With Domain "home.lan", this call and the next render admin.home.lan inside
                    // one code element.
                    text.AddContent(32, "admin.");
                    text.AddContent(33, State.Domain);
                    text.CloseElement();
                    text.AddContent(34, ", ");
                    text.OpenElement(35, "code");
                    text.AddContent(36, "sso.");
                    text.AddContent(37, State.Domain);
                    text.CloseElement();
                    text.AddMarkupContent(38, ",\n            etc., your network must be told to ask MelneVex first.\n        ");
                }));
                header.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(39, "\n\n    ");

            // Options A, B and C share the same outlined MudPaper layout, a subtitle MudText
            // followed by a body MudText, and differ only in their texts and sequence numbers.
            stack.OpenComponent<MudPaper>(40);
            stack.AddComponentParameter(41, "Class", "pa-3");
            stack.AddComponentParameter(42, "Outlined", true);
            stack.AddAttribute(43, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(44);
                paper.AddComponentParameter(45, "Typo", Typo.subtitle2);
                paper.AddAttribute(46, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(47, "Option A - Router DNS (recommended)")));
                paper.CloseComponent();
                paper.AddMarkupContent(48, "\n        ");

                paper.OpenComponent<MudText>(49);
                paper.AddComponentParameter(50, "Typo", Typo.body2);
                paper.AddAttribute(51, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(52, "\n            Set your router's primary DNS to\n            ");
                    // The chip shows EffectiveIp in monospace. Because the value is computed on
                    // each render, a changed ServerIp appears here and in the other two options
                    // without extra wiring.
                    text.OpenComponent<MudChip<string>>(53);
                    text.AddComponentParameter(54, "Size", (Size?)Size.Small);
                    text.AddComponentParameter(55, "Color", (Color?)Color.Primary);
                    text.AddComponentParameter(56, "Style", "font-family:monospace;");
                    text.AddAttribute(57, "ChildContent", (RenderFragment)(chip =>
                        chip.AddContent(58, EffectiveIp)));
                    text.CloseComponent();
                    text.AddMarkupContent(59, "\n            - all LAN devices will resolve *.yourdomain automatically. No per-device config needed.\n        ");
                }));
                paper.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(60, "\n\n    ");

            stack.OpenComponent<MudPaper>(61);
            stack.AddComponentParameter(62, "Class", "pa-3");
            stack.AddComponentParameter(63, "Outlined", true);
            stack.AddAttribute(64, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(65);
                paper.AddComponentParameter(66, "Typo", Typo.subtitle2);
                paper.AddAttribute(67, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(68, "Option B - Set DNS on each device")));
                paper.CloseComponent();
                paper.AddMarkupContent(69, "\n        ");

                paper.OpenComponent<MudText>(70);
                paper.AddComponentParameter(71, "Typo", Typo.body2);
                paper.AddAttribute(72, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(73, "\n            If you can't change the router, set the device's DNS to\n            ");
                    text.OpenComponent<MudChip<string>>(74);
                    text.AddComponentParameter(75, "Size", (Size?)Size.Small);
                    text.AddComponentParameter(76, "Color", (Color?)Color.Primary);
                    text.AddComponentParameter(77, "Style", "font-family:monospace;");
                    text.AddAttribute(78, "ChildContent", (RenderFragment)(chip =>
                        chip.AddContent(79, EffectiveIp)));
                    text.CloseComponent();
                    // The &rarr; entities render as arrows only because this string is markup
                    // content; passed through AddContent they would show as literal entity text.
                    text.AddMarkupContent(80, "\n            individually. Settings &rarr; Network &rarr; DNS (or \"Configure DNS\" on phones).\n        ");
                }));
                paper.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(81, "\n\n    ");

            stack.OpenComponent<MudPaper>(82);
            stack.AddComponentParameter(83, "Class", "pa-3");
            stack.AddComponentParameter(84, "Outlined", true);
            stack.AddAttribute(85, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(86);
                paper.AddComponentParameter(87, "Typo", Typo.subtitle2);
                paper.AddAttribute(88, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(89, "Option C - Add a wildcard record to your existing DNS")));
                paper.CloseComponent();
                paper.AddMarkupContent(90, "\n        ");

                paper.OpenComponent<MudText>(91);
                paper.AddComponentParameter(92, "Typo", Typo.body2);
                paper.AddAttribute(93, "ChildContent", (RenderFragment)(text =>
                    text.AddMarkupContent(94, "\n            If you have a managed DNS server (Windows DNS, BIND, Pi-hole, etc.), add:\n        ")));
                paper.CloseComponent();
                paper.AddMarkupContent(95, "\n        ");

                // The grey inner panel shows the A record to add: the wildcard name, the record
                // type, then the address, in monospace.
                paper.OpenComponent<MudPaper>(96);
                paper.AddComponentParameter(97, "Class", "pa-2 mt-1");
                paper.AddComponentParameter(98, "Elevation", 0);
                paper.AddComponentParameter(99, "Style", "background:var(--mud-palette-background-grey);font-family:monospace;");
                paper.AddAttribute(100, "ChildContent", (RenderFragment)(record =>
                {
                    record.AddMarkupContent(101, "\n            *.&nbsp;");
                    record.AddContent(102, State.Domain);
                    // Non-breaking spaces around the record type keep the name, type and address
                    // together on one line instead of letting them wrap apart.
                    record.AddContent(103, " \u00A0A\u00A0 ");
                    record.AddContent(104, EffectiveIp);
                }));
                paper.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(105, "\n\n    ");

            // The info alert refers to the DNS Setup page as plain text with no link, so nothing
            // here navigates or depends on that page.
            stack.OpenComponent<MudAlert>(106);
            stack.AddComponentParameter(107, "Severity", Severity.Info);
            stack.AddComponentParameter(108, "Dense", true);
            stack.AddComponentParameter(109, "Class", "mt-1");
            stack.AddAttribute(110, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<MudText>(111);
                alert.AddComponentParameter(112, "Typo", Typo.body2);
                alert.AddAttribute(113, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(114, "\n            The exact DNS record to add, the router instructions, and a live test are all available\n            later under ");
                    // The b tags are parsed as HTML because the whole string goes through
                    // AddMarkupContent.
                    text.AddMarkupContent(115, "<b>Infrastructure &rarr; DNS Setup</b>. You can finish that step any time.\n        ");
                }));
                alert.CloseComponent();
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
