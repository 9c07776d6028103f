/*
 * Renders a MudBlazor dialog that reports connection-test outcomes from the Results parameter,
 * building the render tree in code instead of from markup. BuildRenderTree lays out the dialog
 * shell and its Close button and hands the content area to BuildBody. BuildBody hands the table to
 * BuildTable, which emits one row per entry in Results. The header always shows. It is followed by
 * either an info alert for an empty list or the table, then a warning when any entry failed or a
 * success note otherwise. All visible text comes from the injected localization service by key.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

/// <summary>
/// Derives from ComponentBase directly and overrides BuildRenderTree, so there is no markup
/// template; layout changes belong in the builder methods below.
/// </summary>
public class TestConnectionDialog : ComponentBase
{
    /// <summary>
    /// The icon constants hold inline SVG markup, which MudIcon, MudChip and MudAlert accept as
    /// their Icon value. HeaderIcon heads the dialog, and the others mark the status chips and
    /// alerts.
    /// </summary>
    private const string HeaderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.9 5c-.17 0-.32.09-.41.23l-.07.15-5.18 11.65c-.16.29-.26.61-.26.96 0 1.11.9 2.01 2.01 2.01.96 0 1.77-.68 1.96-1.59l.01-.03L16.4 5.5c0-.28-.22-.5-.5-.5zM1 9l2 2c2.88-2.88 6.79-4.08 10.53-3.62l1.19-2.68C9.89 3.84 4.74 5.27 1 9zm20 2l2-2c-1.64-1.64-3.55-2.82-5.59-3.57l-.53 2.82c1.5.62 2.9 1.53 4.12 2.75zm-4 4l2-2c-.8-.8-1.7-1.42-2.66-1.89l-.55 2.92c.42.27.83.59 1.21.97zM5 13l2 2c1.13-1.13 2.56-1.79 4.03-2l1.28-2.88c-2.63-.08-5.3.87-7.31 2.88z\"/>";
    private const string InfoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string ErrorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
    private const string WarningIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M12,5.99L19.53,19H4.47L12,5.99 M12,2L1,21h22L12,2L12,2z\"/><polygon points=\"13,16 11,16 11,18 13,18\"/><polygon points=\"13,10 11,10 11,15 13,15\"/></g></g></g>";

    /// <summary>
    /// Supplied as a cascading value when the component is opened as a MudBlazor dialog; Close
    /// calls it, so the component only works when shown that way.
    /// </summary>
    [CascadingParameter]
    public IMudDialogInstance MudDialog { get; set; } = default!;

    [Inject]
    private ILocalizationService Loc { get; set; } = default!;

    /// <summary>
    /// Rows appear in list order. The default empty list renders the no-results alert and no
    /// closing note.
    /// </summary>
    [Parameter]
    public List<ConnectionValidationResult> Results { get; set; } = [];

    /// <summary>
    /// True as soon as one entry has Ok false, and false for an empty list. For example, [ok, ok,
    /// failed] gives true, so the warning replaces the success note.
    /// </summary>
    private bool HasFailure => Results.Any(r => !r.Ok);

    /// <summary>
    /// Always closes with an Ok(true) result, whatever the test outcomes were; this button is the
    /// dialog's only action.
    /// </summary>
    private void Close() => MudDialog.Close(DialogResult.Ok(true));

    /// <summary>
    /// Matches the resource name exactly and case-sensitively, so a name such as "postgresql" in
    /// lower case, or any unlisted service, gets the fallback icon.
    /// </summary>
    private static string IconFor(string resource) => resource switch
    {
        "PostgreSQL" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>",
        "Redis" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 9H9v6h6V9zm-2 4h-2v-2h2v2zm8-2V9h-2V7c0-1.1-.9-2-2-2h-2V3h-2v2h-2V3H9v2H7c-1.1 0-2 .9-2 2v2H3v2h2v2H3v2h2v2c0 1.1.9 2 2 2h2v2h2v-2h2v2h2v-2h2c1.1 0 2-.9 2-2v-2h2v-2h-2v-2h2zm-4 6H7V7h10v10z\"/>",
        "MinIO" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z\"/>",
        "NATS" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z\"/>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 17h-2v-2h2v2zm2.07-7.75l-.9.92C13.45 12.9 13 13.5 13 15h-2v-.5c0-1.1.45-2.1 1.17-2.83l1.24-1.26c.37-.36.59-.86.59-1.41 0-1.1-.9-2-2-2s-2 .9-2 2H8c0-2.21 1.79-4 4-4s4 1.79 4 4c0 .88-.36 1.68-.93 2.25z\"/>",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site so the renderer's diff can match
        // frames across renders; they must not be computed at runtime. The shell uses 0–5 and
        // 122–127, which leaves 6–121 to BuildBody and BuildTable.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Style", "min-width: 560px; max-width: 720px;");
        // The content area is a vertical stack with spacing 3, and its children come from
        // BuildBody.
        builder.AddAttribute(2, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(3);
            content.AddComponentParameter(4, "Spacing", 3);
            content.AddAttribute(5, "ChildContent", (RenderFragment)BuildBody);
            content.CloseComponent();
        }));
        builder.AddAttribute(122, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(123);
            actions.AddComponentParameter(124, "Color", Color.Primary);
            // Passing this as the receiver makes the callback belong to this component, so it
            // re-renders after the click is handled.
            actions.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            actions.AddAttribute(126, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(127, Loc["Close"]);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits three blocks in top-to-bottom order: the header row, the result area (alert or table),
    /// and the closing note.
    /// </summary>
    private void BuildBody(RenderTreeBuilder body)
    {
        body.OpenComponent<MudStack>(6);
        body.AddComponentParameter(7, "Row", true);
        body.AddComponentParameter(8, "AlignItems", AlignItems.Center);
        body.AddComponentParameter(9, "Spacing", 2);
        body.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudIcon>(11);
            header.AddComponentParameter(12, "Icon", HeaderIcon);
            header.AddComponentParameter(13, "Color", Color.Primary);
            header.CloseComponent();
            header.OpenElement(15, "div");
            header.OpenComponent<MudText>(16);
            header.AddComponentParameter(17, "Typo", Typo.h6);
            header.AddAttribute(18, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(19, Loc["NativeInfraTestConnectionResultsTitle"]);
            }));
            header.CloseComponent();
            header.OpenComponent<MudText>(21);
            header.AddComponentParameter(22, "Typo", Typo.caption);
            header.AddComponentParameter(23, "Color", Color.Secondary);
            header.AddAttribute(24, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(25, Loc["NativeInfraTestConnectionResultsSubtitle"]);
            }));
            header.CloseComponent();
            header.CloseElement();
        }));
        body.CloseComponent();

        // An empty list shows an info alert in place of the table, so no empty table headers
        // appear.
        if (Results.Count == 0)
        {
            body.OpenComponent<MudAlert>(26);
            body.AddComponentParameter(27, "Severity", Severity.Info);
            body.AddComponentParameter(28, "Variant", Variant.Outlined);
            body.AddComponentParameter(29, "Icon", InfoIcon);
            body.AddAttribute(30, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(31, Loc["NativeInfraTestConnectionNoResults"]);
            }));
            body.CloseComponent();
        }
        else
        {
            body.OpenComponent<MudSimpleTable>(32);
            body.AddComponentParameter(33, "Hover", true);
            body.AddComponentParameter(34, "Bordered", true);
            body.AddComponentParameter(35, "Dense", true);
            body.AddAttribute(36, "ChildContent", (RenderFragment)BuildTable);
            body.CloseComponent();
        }

        // The warning wins whenever any row failed. Otherwise the success note appears only if
        // there was at least one result. For an empty list, HasFailure is false and Count is 0, so
        // neither note shows and the info alert stands alone.
        if (HasFailure)
        {
            body.OpenComponent<MudAlert>(110);
            body.AddComponentParameter(111, "Severity", Severity.Warning);
            body.AddComponentParameter(112, "Variant", Variant.Outlined);
            body.AddComponentParameter(113, "Icon", WarningIcon);
            body.AddAttribute(114, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(115, Loc["NativeInfraTestConnectionHasFailure"]);
            }));
            body.CloseComponent();
        }
        else if (Results.Count > 0)
        {
            body.OpenComponent<MudAlert>(116);
            body.AddComponentParameter(117, "Severity", Severity.Success);
            body.AddComponentParameter(118, "Variant", Variant.Outlined);
            body.AddComponentParameter(119, "Icon", CheckCircleIcon);
            body.AddAttribute(120, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(121, Loc["NativeInfraTestConnectionAllOk"]);
            }));
            body.CloseComponent();
        }
    }

    /// <summary>
    /// Writes a header with fixed widths of 30%, 15% and 15%, leaving the rest for the detail
    /// column. Then it writes one body row per result, in list order.
    /// </summary>
    private void BuildTable(RenderTreeBuilder table)
    {
        table.OpenElement(37, "thead");
        table.OpenElement(38, "tr");
        table.OpenElement(39, "th");
        table.AddAttribute(40, "style", "width: 30%;");
        table.AddContent(41, Loc["NativeInfraTestConnectionColumnResource"]);
        table.CloseElement();
        table.OpenElement(43, "th");
        table.AddAttribute(44, "style", "width: 15%;");
        table.AddContent(45, Loc["NativeInfraTestConnectionColumnStatus"]);
        table.CloseElement();
        table.OpenElement(47, "th");
        table.AddAttribute(48, "style", "width: 15%;");
        table.AddContent(49, Loc["NativeInfraTestConnectionColumnLatency"]);
        table.CloseElement();
        table.OpenElement(51, "th");
        table.AddContent(52, Loc["NativeInfraTestConnectionColumnDetail"]);
        table.CloseElement();
        table.CloseElement();
        table.CloseElement();

        table.OpenElement(54, "tbody");
        // Each iteration gets a fresh r, so each row's lambdas capture their own result. The same
        // sequence numbers repeat for every row, as is usual for loops; without keys, rows are
        // matched by position.
        foreach (var r in Results)
        {
            table.OpenElement(55, "tr");

            table.OpenElement(56, "td");
            table.OpenComponent<MudStack>(57);
            table.AddComponentParameter(58, "Row", true);
            table.AddComponentParameter(59, "AlignItems", AlignItems.Center);
            table.AddComponentParameter(60, "Spacing", 1);
            table.AddAttribute(61, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudIcon>(62);
                // Looks up the icon per row from the resource name, with unknown names falling
                // back to the default icon.
                cell.AddComponentParameter(63, "Icon", IconFor(r.Resource));
                cell.AddComponentParameter(64, "Size", Size.Small);
                cell.CloseComponent();
                cell.OpenComponent<MudText>(66);
                cell.AddAttribute(67, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(68, r.Resource);
                }));
                cell.CloseComponent();
            }));
            table.CloseComponent();
            table.CloseElement();

            table.OpenElement(70, "td");
            // The status cell shows either a green chip with the check icon or a red chip with the
            // error icon, chosen only by Ok.
            if (r.Ok)
            {
                table.OpenComponent<MudChip<string>>(71);
                table.AddComponentParameter(72, "Size", Size.Small);
                table.AddComponentParameter(73, "Color", Color.Success);
                table.AddComponentParameter(74, "Variant", Variant.Filled);
                table.AddComponentParameter(75, "Icon", CheckCircleIcon);
                table.AddAttribute(76, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(77, Loc["NativeInfraTestConnectionStatusOk"]);
                }));
                table.CloseComponent();
            }
            else
            {
                table.OpenComponent<MudChip<string>>(78);
                table.AddComponentParameter(79, "Size", Size.Small);
                table.AddComponentParameter(80, "Color", Color.Error);
                table.AddComponentParameter(81, "Variant", Variant.Filled);
                table.AddComponentParameter(82, "Icon", ErrorIcon);
                table.AddAttribute(83, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(84, Loc["NativeInfraTestConnectionStatusFailed"]);
                }));
                table.CloseComponent();
            }
            table.CloseElement();

            table.OpenElement(86, "td");
            // Latency is shown only for successful rows. A LatencyMs of 42 renders as "42 ms",
            // while failed rows show a dash in secondary colour.
            if (r.Ok)
            {
                table.OpenComponent<MudText>(87);
                table.AddComponentParameter(88, "Typo", Typo.body2);
                table.AddAttribute(89, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(90, r.LatencyMs);
                    text.AddContent(91, " ms");
                }));
                table.CloseComponent();
            }
            else
            {
                table.OpenComponent<MudText>(92);
                table.AddComponentParameter(93, "Typo", Typo.body2);
                table.AddComponentParameter(94, "Color", Color.Secondary);
                table.AddAttribute(95, "ChildContent", (RenderFragment)(text =>
                {
                    // AddMarkupContent inserts the string as raw markup, unlike AddContent, which
                    // HTML-encodes its text.
                    text.AddMarkupContent(96, "—");
                }));
                table.CloseComponent();
            }
            table.CloseElement();

            table.OpenElement(98, "td");
            if (r.Ok)
            {
                table.OpenComponent<MudText>(99);
                table.AddComponentParameter(100, "Typo", Typo.body2);
                table.AddComponentParameter(101, "Color", Color.Secondary);
                table.AddAttribute(102, "ChildContent", (RenderFragment)(text =>
                {
                    // Successful rows get a localized message with LatencyMs passed as its format
                    // argument.
                    text.AddContent(103, Loc["NativeInfraTestConnectionOkDetail", new object[] { r.LatencyMs }]);
                }));
                table.CloseComponent();
            }
            else
            {
                table.OpenComponent<MudText>(104);
                table.AddComponentParameter(105, "Typo", Typo.body2);
                table.AddComponentParameter(106, "Color", Color.Error);
                // Monospace with break-all lets long unbroken error strings wrap inside the column
                // instead of widening the dialog past its 720px max-width.
                table.AddComponentParameter(107, "Style", "font-family: monospace; word-break: break-all;");
                table.AddAttribute(108, "ChildContent", (RenderFragment)(text =>
                {
                    // AddContent HTML-encodes the error, so any markup inside an error message
                    // displays literally instead of rendering.
                    text.AddContent(109, r.Error);
                }));
                table.CloseComponent();
            }
            table.CloseElement();

            table.CloseElement();
        }
        table.CloseElement();
    }
}
