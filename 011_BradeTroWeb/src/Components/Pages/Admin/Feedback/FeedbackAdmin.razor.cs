/*
 * Renders an admin inbox of feedback submissions as a hand-built render tree and lets admins
 * reload it or change each entry's status. OnInitializedAsync and the refresh button both run
 * LoadAsync, which fills _items and clears _loading. BuildRenderTree reads those two fields to
 * choose between a progress bar, an empty-state panel and one card per item. Each card is built
 * from ItemCard, ItemHeader and ItemFooter. The status dropdown in each header calls
 * UpdateStatusAsync, which saves through IFeedbackService and swaps the updated entry into _items
 * so the next render shows it.
 */
namespace BradeTro.Web.Components.Pages.Admin.Feedback;

using BradeTro.Web.Services.Portal;
using BradeTro.Web.Services.Feedback;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

/// <summary>Admin inbox for user feedback and bug reports.</summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/feedback")]
public class FeedbackAdmin : ComponentBase
{
    /// <summary>
    /// SVG markup handed to MudIcon as the icon content, used both in the page header and in the
    /// empty-state panel.
    /// </summary>
    private const string FeedbackIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g/><path d=\"M12,3c-0.46,0-0.93,0.04-1.4,0.14C7.84,3.67,5.64,5.9,5.12,8.66c-0.48,2.61,0.48,5.01,2.22,6.56C7.77,15.6,8,16.13,8,16.69 V19c0,1.1,0.9,2,2,2h0.28c0.35,0.6,0.98,1,1.72,1s1.38-0.4,1.72-1H14c1.1,0,2-0.9,2-2v-2.31c0-0.55,0.22-1.09,0.64-1.46 C18.09,13.95,19,12.08,19,10C19,6.13,15.87,3,12,3z M14,19h-4v-1h4V19z M14,17h-4v-1h4V17z M12.5,11.41V14h-1v-2.59L9.67,9.59 l0.71-0.71L12,10.5l1.62-1.62l0.71,0.71L12.5,11.41z\"/></g>";

    /// <summary>
    /// SVG markup passed as the refresh button's start icon.
    /// </summary>
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    [Inject]
    private ILogger<FeedbackAdmin> Logger { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private ILocalizationService Loc { get; set; } = default!;

    [Inject]
    private IFeedbackService Feedback { get; set; } = default!;

    /// <summary>
    /// Holds the last successfully loaded list; a failed reload leaves the previous entries in
    /// place.
    /// </summary>
    private List<FeedbackSubmission> _items = [];
    /// <summary>
    /// Starts true so the first render, before loading finishes, shows the progress bar rather than
    /// the empty-state panel; it also disables the refresh button.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Sequence numbers here are literals fixed per source position and continue across the helper
    /// methods, so Blazor's diff can match frames between renders; they must stay constant and
    /// never be computed at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title is the localized page title followed by " - MelneVex".
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["FeedbackAdminTitle"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenComponent<MudContainer>(5);
        builder.AddComponentParameter(6, "MaxWidth", MaxWidth.Large);
        builder.AddComponentParameter(7, "Class", "pa-4");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildPageBody);
        builder.CloseComponent();
    }

    private void BuildPageBody(RenderTreeBuilder body)
    {
        body.OpenComponent<MudStack>(9);
        body.AddComponentParameter(10, "Row", true);
        body.AddComponentParameter(11, "AlignItems", (AlignItems?)AlignItems.Center);
        body.AddComponentParameter(12, "Spacing", 2);
        body.AddComponentParameter(13, "Class", "mb-2");
        body.AddComponentParameter(14, "ChildContent", (RenderFragment)BuildHeader);
        body.CloseComponent();
        body.AddMarkupContent(35, "\n    ");

        body.OpenComponent<MudText>(36);
        body.AddComponentParameter(37, "Typo", Typo.body2);
        body.AddComponentParameter(38, "Color", Color.Secondary);
        body.AddComponentParameter(39, "Class", "mb-3");
        body.AddComponentParameter(40, "ChildContent", (RenderFragment)(intro => intro.AddContent(41, Loc["FeedbackAdminIntro"])));
        body.CloseComponent();

        // Exactly one of three states renders: still loading, loaded with no entries, or one card
        // per entry.
        if (_loading)
        {
            body.OpenComponent<MudProgressLinear>(42);
            body.AddComponentParameter(43, "Indeterminate", true);
            body.AddComponentParameter(44, "Color", Color.Primary);
            body.CloseComponent();
        }
        else if (_items.Count == 0)
        {
            body.OpenComponent<MudPaper>(45);
            body.AddComponentParameter(46, "Outlined", true);
            body.AddComponentParameter(47, "Class", "pa-6");
            body.AddComponentParameter(48, "Style", "text-align:center;");
            body.AddComponentParameter(49, "ChildContent", (RenderFragment)BuildEmptyState);
            body.CloseComponent();
        }
        else
        {
            // Every iteration reuses sequence 60, which is how Blazor expects loops to be written;
            // with no key set, cards are matched by their position in the list.
            foreach (var item in _items)
            {
                body.OpenComponent<MudPaper>(60);
                body.AddComponentParameter(61, "Class", "pa-3 mb-3");
                body.AddComponentParameter(62, "Elevation", 2);
                body.AddComponentParameter(63, "ChildContent", ItemCard(item));
                body.CloseComponent();
            }
        }
    }

    private void BuildHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MudIcon>(15);
        header.AddComponentParameter(16, "Icon", FeedbackIcon);
        header.AddComponentParameter(17, "Color", Color.Primary);
        header.CloseComponent();
        header.AddMarkupContent(18, "\n        ");

        header.OpenComponent<MudText>(19);
        header.AddComponentParameter(20, "Typo", Typo.h5);
        header.AddComponentParameter(21, "Style", "font-weight:600;");
        header.AddComponentParameter(22, "ChildContent", (RenderFragment)(title => title.AddContent(23, Loc["FeedbackAdminTitle"])));
        header.CloseComponent();
        header.AddMarkupContent(24, "\n        ");

        header.OpenComponent<MudSpacer>(25);
        header.CloseComponent();
        header.AddMarkupContent(26, "\n        ");

        header.OpenComponent<MudButton>(27);
        header.AddComponentParameter(28, "Variant", Variant.Text);
        header.AddComponentParameter(29, "Size", Size.Small);
        header.AddComponentParameter(30, "StartIcon", RefreshIcon);
        // An EventCallback bound to this component makes Blazor re-render after the handler's
        // first await and again when it completes, so the progress bar shows during a reload.
        header.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        // Disabling the button while _loading is set stops a second load from starting before the
        // first one finishes.
        header.AddComponentParameter(32, "Disabled", _loading);
        header.AddComponentParameter(33, "ChildContent", (RenderFragment)(label => label.AddContent(34, Loc["Refresh"])));
        header.CloseComponent();
    }

    private void BuildEmptyState(RenderTreeBuilder empty)
    {
        empty.OpenComponent<MudIcon>(50);
        empty.AddComponentParameter(51, "Icon", FeedbackIcon);
        empty.AddComponentParameter(52, "Size", Size.Large);
        empty.AddComponentParameter(53, "Color", Color.Default);
        empty.CloseComponent();
        empty.AddMarkupContent(54, "\n            ");

        empty.OpenComponent<MudText>(55);
        empty.AddComponentParameter(56, "Typo", Typo.h6);
        empty.AddComponentParameter(57, "Class", "mt-2");
        empty.AddComponentParameter(58, "ChildContent", (RenderFragment)(text => text.AddContent(59, Loc["Feedback.Empty"])));
        empty.CloseComponent();
    }

    /// <summary>
    /// Returns a fragment that closes over item, so each card renders its own entry even though all
    /// cards share the same sequence numbers.
    /// </summary>
    private RenderFragment ItemCard(FeedbackSubmission item) => card =>
    {
        card.OpenComponent<MudStack>(64);
        card.AddComponentParameter(65, "Row", true);
        card.AddComponentParameter(66, "AlignItems", (AlignItems?)AlignItems.Center);
        card.AddComponentParameter(67, "Spacing", 2);
        card.AddComponentParameter(68, "Class", "mb-1");
        card.AddComponentParameter(69, "ChildContent", ItemHeader(item));
        card.CloseComponent();

        // The message is skipped when it is blank or equal (ordinal comparison) to the summary, so
        // a submission whose message repeats its summary shows that text only once.
        if (!string.IsNullOrWhiteSpace(item.Message) && item.Message != item.Summary)
        {
            card.OpenComponent<MudText>(94);
            card.AddComponentParameter(95, "Typo", Typo.body2);
            card.AddComponentParameter(96, "Style", "white-space:pre-wrap;");
            card.AddComponentParameter(97, "ChildContent", (RenderFragment)(text => text.AddContent(98, item.Message)));
            card.CloseComponent();
        }

        card.OpenComponent<MudStack>(99);
        card.AddComponentParameter(100, "Row", true);
        card.AddComponentParameter(101, "AlignItems", (AlignItems?)AlignItems.Center);
        card.AddComponentParameter(102, "Spacing", 2);
        card.AddComponentParameter(103, "Class", "mt-1");
        card.AddComponentParameter(104, "ChildContent", ItemFooter(item));
        card.CloseComponent();
    };

    private RenderFragment ItemHeader(FeedbackSubmission item) => header =>
    {
        header.OpenComponent<MudChip<string>>(70);
        header.AddComponentParameter(71, "Size", (Size?)Size.Small);
        // Only the exact, case-sensitive category "Bug" gets the error color; every other
        // category, including "bug", uses Primary.
        header.AddComponentParameter(72, "Color", (Color?)(item.Category == "Bug" ? Color.Error : Color.Primary));
        header.AddComponentParameter(73, "ChildContent", (RenderFragment)(chip => chip.AddContent(74, item.Category)));
        header.CloseComponent();
        header.AddMarkupContent(75, "\n                    ");

        header.OpenComponent<MudText>(76);
        header.AddComponentParameter(77, "Typo", Typo.subtitle2);
        header.AddComponentParameter(78, "Style", "font-weight:600;");
        header.AddComponentParameter(79, "Class", "flex-grow-1");
        header.AddComponentParameter(80, "ChildContent", (RenderFragment)(text => text.AddContent(81, item.Summary)));
        header.CloseComponent();
        header.AddMarkupContent(82, "\n                    ");

        header.OpenComponent<MudSelect<string>>(83);
        // The select is controlled: it shows item.Status and reports picks through ValueChanged.
        // If a save fails, the list still holds the old record, so the next render sets the old
        // value back.
        header.AddComponentParameter(84, "Value", item.Status);
        header.AddComponentParameter(85, "Variant", Variant.Outlined);
        header.AddComponentParameter(86, "Immediate", true);
        header.AddComponentParameter(87, "Style", "max-width: 180px");
        // The lambda captures this card's entry, so the status update targets the right
        // submission.
        header.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<string>(this, async s => await UpdateStatusAsync(item, s)));
        header.AddComponentParameter(89, "ChildContent", (RenderFragment)(options =>
        {
            // One option per value in FeedbackService.Statuses, each labelled through StatusLabel.
            foreach (var s in FeedbackService.Statuses)
            {
                options.OpenComponent<MudSelectItem<string>>(90);
                options.AddComponentParameter(91, "Value", s);
                options.AddComponentParameter(92, "ChildContent", (RenderFragment)(label => label.AddContent(93, StatusLabel(s))));
                options.CloseComponent();
            }
        }));
        header.CloseComponent();
    };

    private RenderFragment ItemFooter(FeedbackSubmission item) => footer =>
    {
        footer.OpenComponent<MudText>(105);
        footer.AddComponentParameter(106, "Typo", Typo.caption);
        footer.AddComponentParameter(107, "Color", Color.Secondary);
        // The creation time goes through ToLocalTime, which uses the time zone of the process
        // doing the render. It is formatted as four-digit year, month and day, then 24-hour hours
        // and minutes, and passed as an argument to the localized meta string.
        footer.AddComponentParameter(108, "ChildContent", (RenderFragment)(text =>
            text.AddContent(109, Loc["FeedbackAdminMeta", item.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")])));
        footer.CloseComponent();

        // The sender line and the source-page line are left out entirely when those fields are
        // null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(item.UserName))
        {
            footer.OpenComponent<MudText>(110);
            footer.AddComponentParameter(111, "Typo", Typo.caption);
            footer.AddComponentParameter(112, "Color", Color.Secondary);
            footer.AddComponentParameter(113, "ChildContent", (RenderFragment)(text => text.AddContent(114, Loc["FeedbackAdminBy", item.UserName])));
            footer.CloseComponent();
        }

        if (!string.IsNullOrWhiteSpace(item.Page))
        {
            footer.OpenComponent<MudText>(115);
            footer.AddComponentParameter(116, "Typo", Typo.caption);
            footer.AddComponentParameter(117, "Color", Color.Secondary);
            footer.AddComponentParameter(118, "ChildContent", (RenderFragment)(text => text.AddContent(119, Loc["FeedbackAdminFrom", item.Page])));
            footer.CloseComponent();
        }

        footer.OpenComponent<MudChip<string>>(120);
        footer.AddComponentParameter(121, "Size", (Size?)Size.Small);
        footer.AddComponentParameter(122, "Variant", (Variant?)Variant.Outlined);
        // Relayed entries get a success-colored chip with the relayed text; all others get a
        // default-colored chip with the local-only text.
        footer.AddComponentParameter(123, "Color", (Color?)(item.Relayed ? Color.Success : Color.Default));
        footer.AddComponentParameter(124, "ChildContent", (RenderFragment)(chip =>
            chip.AddContent(125, item.Relayed ? Loc["FeedbackAdminRelayed"] : Loc["FeedbackAdminLocalOnly"])));
        footer.CloseComponent();
    };

    /// <summary>
    /// Loading runs during initialization, and the first render happens while _loading is still
    /// true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Service errors are logged and swallowed, so the page shows no error state. The finally block
    /// always clears _loading, so the refresh button is re-enabled whether the load succeeded or
    /// failed.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var rows = await Feedback.ListAsync(500);
            // The rows are copied into a list so UpdateStatusAsync can replace an entry by its
            // index.
            _items = rows.ToList();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[feedback-admin] load failed");
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task UpdateStatusAsync(FeedbackSubmission item, string status)
    {
        // Picking the status that is already set does nothing: no service call and no snackbar.
        if (string.Equals(item.Status, status, StringComparison.Ordinal))
        {
            return;
        }

        // The service reports success as a boolean, and only true changes local state.
        var ok = await Feedback.UpdateStatusAsync(item.Id, status);
        if (ok)
        {
            // The with expression builds a copy carrying the new status. The copy replaces the
            // original at the same index, found through IndexOf and the entry's Equals, so card
            // order is unchanged.
            _items[_items.IndexOf(item)] = item with { Status = status };
            Snackbar.Add(Loc["FeedbackAdminStatusSaved"], Severity.Success);
        }
        else
        {
            // On failure the list is left as it was, so the dropdown falls back to the stored
            // status on the next render.
            Snackbar.Add(Loc["FeedbackAdminStatusFailed"], Severity.Error);
        }
    }

    /// <summary>
    /// Known status values map to their localization keys; any other value is shown as the raw
    /// status string. For example, an unrecognised value "Archived" would display as "Archived".
    /// </summary>
    private string StatusLabel(string status) => status switch
    {
        "New" => Loc["Feedback.Status.New"],
        "UnderReview" => Loc["Feedback.Status.UnderReview"],
        "Planned" => Loc["Feedback.Status.Planned"],
        "Done" => Loc["Feedback.Status.Done"],
        "Declined" => Loc["Feedback.Status.Declined"],
        _ => status
    };
}
