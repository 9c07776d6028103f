/*
 * Renders the admin bulk account creation page entirely in code and sends the entered accounts as
 * a single MediatR command. The paste tab parses free text into BulkUserEntry records, and the
 * generate tab builds numbered placeholder addresses; both go to the server as one
 * BulkCreateUsersCommand. The returned per-entry results are stored for the results table. All UI
 * state lives in private fields: ValueChanged callbacks write the inputs, _isSubmitting disables
 * the buttons and shows a spinner, and _results decides whether the results panel exists. Parsing
 * and the preview list are computed properties, so they are worked out again on every render and
 * stay in step with the inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelneVex.Identity.Application.Users.Commands.BulkCreateUsers;
using MelneVex.Platform.Services.Services;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Pages.Identity.Users;

/// <summary>
/// Only users who satisfy the "UsersManage" policy reach this route. The class derives from
/// ComponentBase directly and draws its whole UI in the BuildRenderTree override below.
/// </summary>
[Authorize(Policy = "UsersManage")]
[Route("/admin/users/bulk-create")]
public class BulkCreate : ComponentBase
{
    /// <summary>
    /// Injected properties are set by the framework before the first render; the null! initializers
    /// only satisfy nullable analysis.
    /// </summary>
    [Inject] private ILogger<BulkCreate> Logger { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = null!;
    /// <summary>
    /// Both submit handlers dispatch their BulkCreateUsersCommand through this sender.
    /// </summary>
    [Inject] private ISender Sender { get; set; } = null!;

    /// <summary>
    /// Holds the raw textarea contents, one entry per line; while it yields no valid line, the
    /// paste submit button stays disabled.
    /// </summary>
    private string _rawLines = "";
    /// <summary>
    /// Bound to the switch in BuildSubmitRow and sent with either tab's command; both tabs call
    /// that method, so they share this one value.
    /// </summary>
    private bool _createDeactivated = true;
    /// <summary>
    /// True from the start of a submit until its finally block. While true it disables both create
    /// buttons and shows a spinner inside them.
    /// </summary>
    private bool _isSubmitting;
    /// <summary>
    /// Null hides the results panel entirely; an empty list, set after a failed send, still shows
    /// it.
    /// </summary>
    private IReadOnlyList<BulkCreateUserResult>? _results;

    /// <summary>
    /// Nullable because the number field can be cleared; a null count is treated as 0 by the
    /// preview.
    /// </summary>
    private int? _generateCount = 10;
    private string _generatePrefix = "employee";

    /// <summary>
    /// Recomputed on every read and capped at 20 addresses whatever the count: a count of 50 gives
    /// rows 1 to 20, and a null or negative count gives none. It uses the same prefix rule as
    /// HandleGenerateSubmit, so the preview matches the first addresses that would be sent.
    /// </summary>
    private List<string> _generatePreview =>
        Enumerable.Range(1, System.Math.Clamp(_generateCount ?? 0, 0, 20))
            .Select(i => $"{(string.IsNullOrWhiteSpace(_generatePrefix) ? "employee" : SanitizePrefix(_generatePrefix))}{i}@example.com")
            .ToList();

    /// <summary>
    /// Trims the input, keeps only letters and digits, and falls back to "employee" when nothing is
    /// left. For example, "  sales-team 2 " becomes "salesteam2" and "--" becomes "employee". The
    /// filter runs twice, once for the length test and once for the result. char.IsLetterOrDigit
    /// also accepts non-ASCII letters, so accented prefixes pass through.
    /// </summary>
    private static string SanitizePrefix(string value) =>
        new string((value ?? "").Trim().Where(char.IsLetterOrDigit).ToArray()).Length is 0 ? "employee" : new string((value ?? "").Trim().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Parses _rawLines afresh on every read, so the count caption, the disabled check and
    /// HandleSubmit all see the current text; nothing is cached between renders.
    /// </summary>
    private List<BulkUserEntry> _parsedEntries
    {
        get
        {
            var entries = new List<BulkUserEntry>();
            // Splitting on '\n' alone leaves a trailing '\r' from CRLF line endings; the Trim
            // below removes it.
            var lines = _rawLines.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // Lines holding only spaces or a '\r' survive RemoveEmptyEntries, so they are
                // skipped here.
                if (string.IsNullOrWhiteSpace(trimmed)) continue;
                var parts = trimmed.Split(',', System.StringSplitOptions.TrimEntries);
                // parts always has at least one element, because a non-blank line split on commas
                // yields at least one field.
                var email = parts[0].Trim();
                // The only address check is that '@' is present, so a line like "x, Ann" is
                // dropped silently and not counted. Duplicate addresses are not removed here.
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) continue;
                // Fields beyond the fourth are ignored. A line holding only an address gets null
                // first name, last name and department.
                entries.Add(new BulkUserEntry(
                    Email: email,
                    FirstName: parts.Length > 1 ? parts[1] : null,
                    LastName: parts.Length > 2 ? parts[2] : null,
                    Department: parts.Length > 3 ? parts[3] : null));
            }
            return entries;
        }
    }

    /// <summary>
    /// Sends the parsed lines as one command and stores the per-entry results. With no valid lines
    /// it returns early and leaves _results null, so no results panel appears.
    /// </summary>
    private async Task HandleSubmit()
    {
        _isSubmitting = true;
        // Clearing the old results first hides the previous table while the new request is
        // running.
        _results = null;
        try
        {
            // Read once into a local because every read of _parsedEntries parses the text again.
            var entries = _parsedEntries;
            if (entries.Count == 0) return;
            var results = await Sender.Send(new BulkCreateUsersCommand(entries, _createDeactivated));
            _results = results;
        }
        catch (System.Exception ex)
        {
            // Any exception from Sender.Send is logged with its type and message and turned into
            // an empty result list instead of reaching the renderer.
            Logger.LogError(ex, "[Users.BulkCreate] HandleSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _results = [];
        }
        finally
        {
            // Also runs on the early return above, so the button is re-enabled on every path.
            _isSubmitting = false;
        }
    }

    /// <summary>
    /// Builds entries prefix1 through prefixN on a fixed domain, with only Email set, and sends
    /// them as one command.
    /// </summary>
    private async Task HandleGenerateSubmit()
    {
        // Clamped to 1..500, so a count of 600 would send 500 and a null count becomes 0 and then
        // 1; the button is disabled outside that range anyway.
        var count = System.Math.Clamp(_generateCount ?? 0, 1, 500);
        // Uses the same prefix rule as _generatePreview: a prefix of "Team A" gives TeamA1, TeamA2
        // and so on.
        var prefix = string.IsNullOrWhiteSpace(_generatePrefix) ? "employee" : SanitizePrefix(_generatePrefix);
        _isSubmitting = true;
        _results = null;
        try
        {
            var entries = new List<BulkUserEntry>();
            // Numbering starts at 1 and is not zero-padded, so number 10 follows number 9
            // directly.
            for (var i = 1; i <= count; i++)
            {
                entries.Add(new BulkUserEntry(
                    Email: $"{prefix}{i}@example.com"));
            }
            var results = await Sender.Send(new BulkCreateUsersCommand(entries, _createDeactivated));
            _results = results;
        }
        catch (System.Exception ex)
        {
            Logger.LogError(ex, "[Users.BulkCreate] HandleGenerateSubmit: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // An empty list keeps the results panel visible after a failure, unlike the null set
            // at the start.
            _results = [];
        }
        finally
        {
            _isSubmitting = false;
        }
    }

    /// <summary>
    /// Filled from the returnUrl query string parameter; its only use is the Back button target.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// Falls back to the user list when returnUrl is missing, blank or rejected by IsLocalUrl.
    /// </summary>
    private string BackHref =>
        !string.IsNullOrWhiteSpace(ReturnUrl) && IsLocalUrl(ReturnUrl) ? ReturnUrl : "/admin/users";

    private static bool IsLocalUrl(string url) =>
        url.Length > 0
        && url[0] == '/'
        && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))
        && !url.Any(char.IsControl);

    /// <summary>
    /// Sequence numbers are fixed literals grouped by helper (0–23 here, then the 100s, 200s and so
    /// on), so Blazor's diff can match frames across renders. Each literal must stay tied to its
    /// source position and must not be computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Localizer["BulkCreateUsersTitle"].Value);
            title.AddContent(3, " - MelneVex Control Center");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildHeader);
        builder.CloseComponent();

        // On large screens the tabs take 8 of the 12 grid columns and the format help takes 4; on
        // smaller screens each spans the full width.
        builder.OpenComponent<MudGrid>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(12);
            grid.AddComponentParameter(13, "xs", 12);
            grid.AddComponentParameter(14, "lg", 8);
            grid.AddAttribute(15, "ChildContent", (RenderFragment)BuildTabs);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(16);
            grid.AddComponentParameter(17, "xs", 12);
            grid.AddComponentParameter(18, "lg", 4);
            grid.AddAttribute(19, "ChildContent", (RenderFragment)BuildFormatHelp);
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        // Copied to a local so the results fragment renders the list this render saw, even if
        // _results is reassigned before the fragment runs.
        var results = _results;
        if (results != null)
        {
            builder.OpenComponent<MudPaper>(20);
            builder.AddComponentParameter(21, "Elevation", 2);
            builder.AddComponentParameter(22, "Class", "pa-4 mt-4");
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(paper => BuildResults(paper, results)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Uses sequence 0 inside its own fragment, which has its own sequence space, so the helper can
    /// be reused at any position.
    /// </summary>
    private RenderFragment LocalizedContent(string key) =>
        content => content.AddContent(0, Localizer[key].Value);

    private void BuildHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MudStack>(100);
        header.AddComponentParameter(101, "Spacing", 0);
        header.AddAttribute(102, "ChildContent", (RenderFragment)(titles =>
        {
            titles.OpenComponent<MudText>(103);
            titles.AddComponentParameter(104, "Typo", Typo.overline);
            titles.AddComponentParameter(105, "Color", Color.Default);
            titles.AddAttribute(106, "ChildContent", (RenderFragment)(crumbs =>
            {
                crumbs.OpenElement(107, "a");
                crumbs.AddAttribute(108, "href", "/");
                crumbs.AddContent(109, Localizer["Home"].Value);
                crumbs.CloseElement();
                crumbs.AddContent(110, " / ");
                crumbs.AddContent(111, Localizer["Users"].Value);
            }));
            titles.CloseComponent();

            titles.OpenComponent<MudText>(112);
            titles.AddComponentParameter(113, "Typo", Typo.h4);
            titles.AddAttribute(114, "ChildContent", LocalizedContent("BulkCreateUsersTitle"));
            titles.CloseComponent();
        }));
        header.CloseComponent();

        header.OpenComponent<MudButton>(115);
        header.AddComponentParameter(116, "Variant", Variant.Outlined);
        header.AddComponentParameter(117, "Href", BackHref);
        header.AddComponentParameter(118, "StartIcon", Icons.Material.Filled.ArrowBack);
        header.AddAttribute(119, "ChildContent", LocalizedContent("Back"));
        header.CloseComponent();
    }

    /// <summary>
    /// Both panels read and write the same fields, so switching tabs keeps the pasted text, the
    /// count and the prefix.
    /// </summary>
    private void BuildTabs(RenderTreeBuilder item)
    {
        item.OpenComponent<MudTabs>(200);
        item.AddComponentParameter(201, "Elevation", 0);
        item.AddComponentParameter(202, "Rounded", true);
        item.AddComponentParameter(203, "ApplyEffectsToContainer", true);
        item.AddComponentParameter(204, "PanelClass", "pa-4");
        item.AddComponentParameter(205, "Class", "mb-4");
        item.AddAttribute(206, "ChildContent", (RenderFragment)(panels =>
        {
            panels.OpenComponent<MudTabPanel>(207);
            panels.AddComponentParameter(208, "Text", Localizer["BulkCreateUsersPasteTab"].Value);
            panels.AddComponentParameter(209, "Icon", Icons.Material.Filled.ContentPaste);
            panels.AddAttribute(210, "ChildContent", (RenderFragment)BuildPasteTab);
            panels.CloseComponent();

            panels.OpenComponent<MudTabPanel>(211);
            panels.AddComponentParameter(212, "Text", Localizer["BulkCreateUsersGenerateTab"].Value);
            panels.AddComponentParameter(213, "Icon", Icons.Material.Filled.AutoAwesome);
            panels.AddAttribute(214, "ChildContent", (RenderFragment)BuildGenerateTab);
            panels.CloseComponent();
        }));
        item.CloseComponent();
    }

    /// <summary>
    /// The count caption and the disabled check each parse _rawLines again, so both update as the
    /// user types. The button stays disabled until at least one line contains '@'.
    /// </summary>
    private void BuildPasteTab(RenderTreeBuilder panel)
    {
        panel.OpenComponent<MudText>(300);
        panel.AddComponentParameter(301, "Typo", Typo.body2);
        panel.AddComponentParameter(302, "Color", Color.Secondary);
        panel.AddComponentParameter(303, "Class", "mb-3");
        panel.AddAttribute(304, "ChildContent", LocalizedContent("BulkCreateUsersHelp"));
        panel.CloseComponent();

        panel.OpenComponent<MudTextField<string>>(305);
        panel.AddComponentParameter(306, "Variant", Variant.Outlined);
        panel.AddComponentParameter(307, "Placeholder", "john.smith@company.com, John, Smith, Engineering\njane.doe@company.com, Jane, Doe, Engineering");
        panel.AddComponentParameter(308, "Lines", 10);
        panel.AddComponentParameter(309, "Value", _rawLines);
        // The callback targets this component, so each change triggers a re-render that refreshes
        // the count caption.
        panel.AddComponentParameter(310, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _rawLines = value));
        panel.CloseComponent();

        panel.OpenComponent<MudText>(311);
        panel.AddComponentParameter(312, "Typo", Typo.caption);
        panel.AddComponentParameter(313, "Color", Color.Default);
        panel.AddAttribute(314, "ChildContent", (RenderFragment)(count =>
            count.AddContent(315, Localizer["BulkCreateUsersCount", _parsedEntries.Count].Value)));
        panel.CloseComponent();

        // Sequence 316 becomes the region opened in BuildSubmitRow; the frames inside it are
        // numbered from 0.
        BuildSubmitRow(panel, 316, HandleSubmit, _isSubmitting || _parsedEntries.Count == 0);
    }

    private void BuildGenerateTab(RenderTreeBuilder panel)
    {
        panel.OpenComponent<MudText>(400);
        panel.AddComponentParameter(401, "Typo", Typo.body2);
        panel.AddComponentParameter(402, "Color", Color.Secondary);
        panel.AddComponentParameter(403, "Class", "mb-3");
        panel.AddAttribute(404, "ChildContent", LocalizedContent("BulkCreateUsersGenerateHelp"));
        panel.CloseComponent();

        panel.OpenComponent<MudGrid>(405);
        panel.AddComponentParameter(406, "Spacing", 3);
        panel.AddAttribute(407, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<MudItem>(408);
            fields.AddComponentParameter(409, "xs", 12);
            fields.AddComponentParameter(410, "md", 4);
            fields.AddAttribute(411, "ChildContent", (RenderFragment)(count =>
            {
                // Typed as int? to match _generateCount, so the field can hold an empty value.
                count.OpenComponent<MudTextField<int?>>(412);
                count.AddComponentParameter(413, "Label", Localizer["BulkCreateUsersCountLabel"].Value);
                count.AddComponentParameter(414, "Type", "number");
                count.AddComponentParameter(415, "Variant", Variant.Outlined);
                count.AddComponentParameter(416, "Value", _generateCount);
                count.AddComponentParameter(417, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => _generateCount = value));
                count.CloseComponent();
            }));
            fields.CloseComponent();

            fields.OpenComponent<MudItem>(418);
            fields.AddComponentParameter(419, "xs", 12);
            fields.AddComponentParameter(420, "md", 8);
            fields.AddAttribute(421, "ChildContent", (RenderFragment)(prefix =>
            {
                prefix.OpenComponent<MudTextField<string>>(422);
                prefix.AddComponentParameter(423, "Label", Localizer["BulkCreateUsersPrefixLabel"].Value);
                prefix.AddComponentParameter(424, "Placeholder", "employee");
                prefix.AddComponentParameter(425, "Variant", Variant.Outlined);
                prefix.AddComponentParameter(426, "Value", _generatePrefix);
                prefix.AddComponentParameter(427, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _generatePrefix = value));
                prefix.CloseComponent();
            }));
            fields.CloseComponent();
        }));
        panel.CloseComponent();

        panel.OpenComponent<MudText>(428);
        panel.AddComponentParameter(429, "Typo", Typo.caption);
        panel.AddComponentParameter(430, "Color", Color.Default);
        panel.AddComponentParameter(431, "Class", "mt-2");
        panel.AddAttribute(432, "ChildContent", LocalizedContent("BulkCreateUsersGeneratePreview"));
        panel.CloseComponent();

        panel.OpenComponent<MudPaper>(433);
        panel.AddComponentParameter(434, "Outlined", true);
        panel.AddComponentParameter(435, "Class", "pa-3 mt-2");
        panel.AddComponentParameter(436, "Style", "max-height: 140px; overflow: auto;");
        panel.AddAttribute(437, "ChildContent", (RenderFragment)(preview =>
        {
            // Lists at most 20 addresses even when the submit will send up to 500.
            foreach (var email in _generatePreview)
            {
                preview.OpenComponent<MudText>(438);
                preview.AddComponentParameter(439, "Typo", Typo.caption);
                preview.AddComponentParameter(440, "Color", Color.Default);
                preview.AddAttribute(441, "ChildContent", (RenderFragment)(text => text.AddContent(442, email)));
                preview.CloseComponent();
            }
        }));
        panel.CloseComponent();

        // Disabled when the count is null or outside 1..500, the same range HandleGenerateSubmit
        // clamps to.
        BuildSubmitRow(panel, 443, HandleGenerateSubmit, _isSubmitting || _generateCount is not (>= 1 and <= 500));
    }

    /// <summary>
    /// Called from both tabs. OpenRegion gives the inner frames their own sequence space, so the
    /// same literals 0–23 can serve two call sites with different outer sequence numbers without
    /// clashing.
    /// </summary>
    private void BuildSubmitRow(RenderTreeBuilder builder, int sequence, Func<Task> onClick, bool disabled)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(4, "Class", "mt-3");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudSwitch<bool>>(6);
            row.AddComponentParameter(7, "Color", Color.Success);
            row.AddComponentParameter(8, "Label", Localizer["BulkCreateUsersDeactivated"].Value);
            row.AddComponentParameter(9, "Value", _createDeactivated);
            row.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _createDeactivated = value));
            row.CloseComponent();

            row.OpenComponent<MudSpacer>(11);
            row.CloseComponent();

            row.OpenComponent<MudButton>(12);
            row.AddComponentParameter(13, "Variant", Variant.Filled);
            row.AddComponentParameter(14, "Color", Color.Primary);
            // The handler's target is this component, so Blazor re-renders it after the first
            // await, which shows the spinner, and again once the returned task completes.
            row.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            row.AddComponentParameter(16, "Disabled", disabled);
            row.AddComponentParameter(17, "StartIcon", Icons.Material.Filled.PersonAdd);
            row.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
            {
                // Reads _isSubmitting when the fragment renders, so during either submit the
                // spinner appears on the buttons of both tabs.
                if (_isSubmitting)
                {
                    content.OpenComponent<MudProgressCircular>(19);
                    content.AddComponentParameter(20, "Size", Size.Small);
                    content.AddComponentParameter(21, "Indeterminate", true);
                    content.AddComponentParameter(22, "Class", "mr-2");
                    content.CloseComponent();
                }
                content.AddContent(23, Localizer["BulkCreateUsersCreate"].Value);
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void BuildFormatHelp(RenderTreeBuilder item)
    {
        item.OpenComponent<MudPaper>(600);
        item.AddComponentParameter(601, "Elevation", 2);
        item.AddComponentParameter(602, "Class", "pa-4");
        item.AddAttribute(603, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(604);
            paper.AddComponentParameter(605, "Typo", Typo.h6);
            paper.AddComponentParameter(606, "Class", "mb-2");
            paper.AddAttribute(607, "ChildContent", LocalizedContent("BulkCreateUsersFormat"));
            paper.CloseComponent();

            paper.OpenComponent<MudSimpleTable>(608);
            paper.AddComponentParameter(609, "Dense", true);
            paper.AddAttribute(610, "ChildContent", (RenderFragment)(table =>
            {
                table.OpenElement(611, "tbody");

                table.OpenElement(612, "tr");
                // The example column is constant HTML added as raw markup. The description column
                // goes through AddContent, which encodes the localized text.
                table.AddMarkupContent(613, "<td><code>email</code></td>");
                table.OpenElement(614, "td");
                table.AddContent(615, Localizer["BulkCreateUsersFormatEmail"].Value);
                table.CloseElement();
                table.CloseElement();

                table.OpenElement(616, "tr");
                table.AddMarkupContent(617, "<td><code>email, First, Last</code></td>");
                table.OpenElement(618, "td");
                table.AddContent(619, Localizer["BulkCreateUsersFormatName"].Value);
                table.CloseElement();
                table.CloseElement();

                table.OpenElement(620, "tr");
                table.AddMarkupContent(621, "<td><code>email, First, Last, Dept</code></td>");
                table.OpenElement(622, "td");
                table.AddContent(623, Localizer["BulkCreateUsersFormatDept"].Value);
                table.CloseElement();
                table.CloseElement();

                table.CloseElement();
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudAlert>(624);
            paper.AddComponentParameter(625, "Severity", Severity.Info);
            paper.AddComponentParameter(626, "Class", "mt-3");
            paper.AddComponentParameter(627, "Dense", true);
            paper.AddAttribute(628, "ChildContent", LocalizedContent("BulkCreateUsersNote"));
            paper.CloseComponent();
        }));
        item.CloseComponent();
    }

    /// <summary>
    /// Shows a heading and a summary of created and failed counts, then one table row per result,
    /// in the order the command returned them.
    /// </summary>
    private void BuildResults(RenderTreeBuilder paper, IReadOnlyList<BulkCreateUserResult> results)
    {
        paper.OpenComponent<MudText>(700);
        paper.AddComponentParameter(701, "Typo", Typo.h6);
        paper.AddComponentParameter(702, "Class", "mb-3");
        paper.AddAttribute(703, "ChildContent", LocalizedContent("BulkCreateUsersResults"));
        paper.CloseComponent();

        paper.OpenComponent<MudAlert>(704);
        // Success severity when every entry was created, Warning as soon as any entry failed or,
        // with an empty list, the send failed.
        paper.AddComponentParameter(705, "Severity", results.Count > 0 && results.All(r => r.Created) ? Severity.Success : Severity.Warning);
        paper.AddComponentParameter(706, "Class", "mb-3");
        paper.AddAttribute(707, "ChildContent", (RenderFragment)(summary =>
            summary.AddContent(708, Localizer["BulkCreateUsersSummary", results.Count(r => r.Created), results.Count(r => !r.Created)].Value)));
        paper.CloseComponent();

        // MudTable takes the list as Items and renders RowTemplate once per result.
        paper.OpenComponent<MudTable<BulkCreateUserResult>>(709);
        paper.AddComponentParameter(710, "Items", results);
        paper.AddComponentParameter(711, "Hover", true);
        paper.AddComponentParameter(712, "Elevation", 0);
        paper.AddAttribute(713, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(714);
            header.AddAttribute(715, "ChildContent", LocalizedContent("Email"));
            header.CloseComponent();

            header.OpenComponent<MudTh>(716);
            header.AddAttribute(717, "ChildContent", LocalizedContent("Status"));
            header.CloseComponent();

            header.OpenComponent<MudTh>(718);
            header.AddAttribute(719, "ChildContent", LocalizedContent("Actions"));
            header.CloseComponent();
        }));
        paper.AddAttribute(720, "RowTemplate", (RenderFragment<BulkCreateUserResult>)(result => row =>
        {
            row.OpenComponent<MudTd>(721);
            row.AddAttribute(722, "ChildContent", (RenderFragment)(cell => cell.AddContent(723, result.Email)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(724);
            row.AddAttribute(725, "ChildContent", (RenderFragment)(cell =>
            {
                // A failed row shows the result's Error text as a caption beneath the red chip.
                if (result.Created)
                {
                    cell.OpenComponent<MudChip<string>>(726);
                    cell.AddComponentParameter(727, "Color", (Color?)Color.Success);
                    cell.AddComponentParameter(728, "Size", (Size?)Size.Small);
                    cell.AddComponentParameter(729, "Variant", (Variant?)Variant.Filled);
                    cell.AddAttribute(730, "ChildContent", LocalizedContent("Created"));
                    cell.CloseComponent();
                }
                else
                {
                    cell.OpenComponent<MudChip<string>>(731);
                    cell.AddComponentParameter(732, "Color", (Color?)Color.Error);
                    cell.AddComponentParameter(733, "Size", (Size?)Size.Small);
                    cell.AddComponentParameter(734, "Variant", (Variant?)Variant.Filled);
                    cell.AddAttribute(735, "ChildContent", LocalizedContent("Failed"));
                    cell.CloseComponent();

                    cell.OpenComponent<MudText>(736);
                    cell.AddComponentParameter(737, "Typo", Typo.caption);
                    cell.AddComponentParameter(738, "Color", Color.Error);
                    cell.AddAttribute(739, "ChildContent", (RenderFragment)(error => error.AddContent(740, result.Error)));
                    cell.CloseComponent();
                }
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(741);
            row.AddAttribute(742, "ChildContent", (RenderFragment)(cell =>
            {
                // The edit button appears only for rows that were created and carry a user id;
                // other rows get an empty actions cell.
                if (result.Created && result.UserId.HasValue)
                {
                    cell.OpenComponent<MudButton>(743);
                    cell.AddComponentParameter(744, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(745, "Color", Color.Primary);
                    cell.AddComponentParameter(746, "Size", Size.Small);
                    cell.AddComponentParameter(747, "Href", $"/admin/users/{result.UserId}/edit");
                    cell.AddComponentParameter(748, "StartIcon", Icons.Material.Filled.Edit);
                    cell.AddAttribute(749, "ChildContent", LocalizedContent("Edit"));
                    cell.CloseComponent();
                }
            }));
            row.CloseComponent();
        }));
        paper.CloseComponent();
    }
}
