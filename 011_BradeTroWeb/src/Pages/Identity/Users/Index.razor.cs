/*
 * Renders the admin list of user accounts as a hand-built Blazor render tree, and only callers who
 * meet the UsersManage policy can open it. On initialization it sends ListUsersQuery through
 * MediatR page by page, keeps the first page in _result, gathers the users of every page and builds
 * the department choices from them. Every later search or department filter runs in memory over
 * those users, so no further query is sent. BuildRenderTree lays out three sections, and
 * RenderUsers shows one of four states: a
 * spinner, an empty-state prompt, a no-match message or the table. The filter controls write
 * SearchText and _departmentFilter through their callbacks, and each re-render computes the
 * filtered list again from those two values.
 */
using MelneVex.Identity.Application.Users.DTOs;
using MelneVex.Identity.Application.Users.Queries.ListUsers;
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

[Authorize(Policy = "UsersManage")]
[Route("/admin/users")]
public class Index : ComponentBase
{
    /// <summary>
    /// The returnUrl query value is this page's own path, /admin/users, percent-encoded. The
    /// empty-state button in RenderUsers reuses this link.
    /// </summary>
    private const string CreateUserHref = "/admin/users/create?returnUrl=%2Fadmin%2Fusers";
    private const string BulkCreateUsersHref = "/admin/users/bulk-create?returnUrl=%2Fadmin%2Fusers";

    [Inject] private ILogger<Index> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    /// <summary>
    /// Supplies every visible label except the help panel text. Each lookup reads .Value to get the
    /// plain string for AddContent.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;
    [Inject] private ISender Sender { get; set; } = default!;

    /// <summary>
    /// Stays null until the query in OnInitializedAsync returns, and RenderUsers shows a spinner
    /// for that null state. After that it is never replaced, so the list only refreshes when the
    /// page is loaded again.
    /// </summary>
    private PagedResult<UserListDto>? _result;
    /// <summary>
    /// Two-way bound to the search box through Value and ValueChanged in RenderFilters.
    /// GetFilteredUsers treats null, empty or whitespace-only text as no search.
    /// </summary>
    private string SearchText { get; set; } = "";
    /// <summary>
    /// An empty string means no department filter. OnDepartmentFilterChanged turns a null selection
    /// into this empty state.
    /// </summary>
    private string _departmentFilter = "";
    /// <summary>
    /// Filled once in OnInitializedAsync and read by the department select in RenderFilters.
    /// </summary>
    private readonly List<string> _departments = [];
    /// <summary>
    /// Users from every page returned in OnInitializedAsync, read by GetFilteredUsers.
    /// </summary>
    private readonly List<UserListDto> _users = [];

    protected override async Task OnInitializedAsync()
    {
        // Blazor renders once while this await is pending, which is why RenderUsers must handle a
        // null _result. The search box and department filter see the users gathered from every
        // page.
        _result = await Sender.Send(new ListUsersQuery(1, 500));
        _users.AddRange(_result.Items);
        for (var pageNumber = 2; pageNumber <= _result.TotalPages; pageNumber++)
        {
            _users.AddRange((await Sender.Send(new ListUsersQuery(pageNumber, 500))).Items);
        }

        // Drops null and blank departments, then merges names that differ only in letter case,
        // keeping the first spelling seen. Cast<string> only changes the static type, because the
        // nulls are already gone. Example: "Sales", "sales", null and "IT" become "IT" and
        // "Sales".
        var departments = _users
            .Select(u => u.Department)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase);

        foreach (var department in departments)
        {
            _departments.Add(department);
        }
    }

    private void OnDepartmentFilterChanged(string value)
    {
        // A null value becomes empty, which GetFilteredUsers reads as no department filter.
        // StateHasChanged then re-renders the table with the new filter.
        _departmentFilter = value ?? "";
        StateHasChanged();
    }

    /// <summary>
    /// Called on every render of the users section, and it builds a new list each time. The search
    /// and the department filter are combined with AND.
    /// </summary>
    private List<UserListDto> GetFilteredUsers(PagedResult<UserListDto> result)
    {
        // Each field is checked on its own with a case-insensitive substring match, and a null
        // first or last name never matches. Example: "ann" matches a FirstName of "Joanna". "Ann
        // Lee" matches no one whose name is only split across FirstName and LastName, because no
        // single field contains the space.
        var users = string.IsNullOrWhiteSpace(SearchText)
            ? _users.ToList()
            : _users.Where(u =>
                    u.Email.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    u.Username.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    (u.FirstName?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (u.LastName?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();

        // Needs an exact case-insensitive match, so when a filter is set, users with a null
        // department are always excluded. Example: the filter "sales" keeps a user whose
        // department is "Sales".
        if (!string.IsNullOrEmpty(_departmentFilter))
        {
            users = users
                .Where(u => string.Equals(u.Department, _departmentFilter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        return users;
    }

    /// <summary>
    /// Sequence numbers are literals so the Blazor diff can match frames between renders. They must
    /// stay fixed constants tied to their place in the code and must not be computed. The page has
    /// three parts in order: the header row, the users panel and the help panel.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The browser title is the localized "Users" followed by a fixed server suffix.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Localizer["Users"].Value);
            title.AddContent(3, " - SSO Server");
        }));
        builder.CloseComponent();

        // A row with items pushed to opposite ends: the titles sit on the left and the action
        // buttons on the right.
        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(7, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderHeader);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(10);
        builder.AddComponentParameter(11, "Elevation", 2);
        builder.AddComponentParameter(12, "Class", "pa-4 mb-4");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)RenderUsers);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(14);
        builder.AddComponentParameter(15, "Elevation", 2);
        builder.AddComponentParameter(16, "Class", "pa-4 mt-4");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)RenderHelp);
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        // A tight stack holding a caption-sized breadcrumb that links back to the root path, with
        // the page heading under it.
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 0);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(titles =>
        {
            titles.OpenComponent<MudText>(3);
            titles.AddComponentParameter(4, "Typo", Typo.caption);
            titles.AddComponentParameter(5, "Color", Color.Default);
            titles.AddAttribute(6, "ChildContent", (RenderFragment)(breadcrumb =>
            {
                breadcrumb.OpenElement(7, "a");
                breadcrumb.AddAttribute(8, "href", "/");
                breadcrumb.AddContent(9, Localizer["Home"].Value);
                breadcrumb.CloseElement();
                breadcrumb.AddContent(10, " / ");
                breadcrumb.AddContent(11, Localizer["Users"].Value);
            }));
            titles.CloseComponent();

            titles.OpenComponent<MudText>(12);
            titles.AddComponentParameter(13, "Typo", Typo.h4);
            titles.AddAttribute(14, "ChildContent", (RenderFragment)(heading =>
            {
                heading.AddContent(15, Localizer["Users"].Value);
            }));
            titles.CloseComponent();
        }));
        builder.CloseComponent();

        // The outlined bulk-create button comes before the filled create button, so the create
        // button ends up rightmost.
        builder.OpenComponent<MudButton>(16);
        builder.AddComponentParameter(17, "Variant", Variant.Outlined);
        builder.AddComponentParameter(18, "Color", Color.Secondary);
        builder.AddComponentParameter(19, "Href", BulkCreateUsersHref);
        builder.AddComponentParameter(20, "StartIcon", Icons.Material.Filled.PlaylistAdd);
        builder.AddComponentParameter(21, "Class", "mr-2");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(23, Localizer["BulkCreateUsersTitle"].Value);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(24);
        builder.AddComponentParameter(25, "Variant", Variant.Filled);
        builder.AddComponentParameter(26, "Color", Color.Primary);
        builder.AddComponentParameter(27, "Href", CreateUserHref);
        builder.AddComponentParameter(28, "StartIcon", Icons.Material.Filled.Add);
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(label =>
        {
            // The label is built from two separate localized words joined by a space.
            label.AddContent(30, Localizer["Create"].Value);
            label.AddContent(31, " ");
            label.AddContent(32, Localizer["User"].Value);
        }));
        builder.CloseComponent();
    }

    private void RenderUsers(RenderTreeBuilder builder)
    {
        // This is the loading state while _result is still null.
        if (_result == null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "display: flex; justify-content: center; padding: 40px;");
            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // There are no users at all, so the filters are not shown and the admin is offered a
        // button to create the first user.
        if (!_result.Items.Any())
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "text-align: center; padding: 40px 0;");

            builder.OpenComponent<MudIcon>(6);
            builder.AddComponentParameter(7, "Icon", Icons.Material.Filled.People);
            builder.AddComponentParameter(8, "Size", Size.Large);
            builder.AddComponentParameter(9, "Color", Color.Default);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(10);
            builder.AddComponentParameter(11, "Typo", Typo.body1);
            builder.AddComponentParameter(12, "Color", Color.Default);
            builder.AddComponentParameter(13, "Class", "mt-3 mb-4");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(15, Localizer["NoUsersFound"].Value);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(16);
            builder.AddComponentParameter(17, "Variant", Variant.Filled);
            builder.AddComponentParameter(18, "Color", Color.Primary);
            builder.AddComponentParameter(19, "Href", CreateUserHref);
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(21, Localizer["CreateFirstUser"].Value);
            }));
            builder.CloseComponent();

            builder.CloseElement();
            return;
        }

        // The filters render above the table and also above the no-match message, so the admin can
        // still change a search that matched nothing.
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mb-3");
        builder.OpenComponent<MudStack>(24);
        builder.AddComponentParameter(25, "Row", true);
        builder.AddComponentParameter(26, "Spacing", 2);
        builder.AddAttribute(27, "ChildContent", (RenderFragment)RenderFilters);
        builder.CloseComponent();
        builder.CloseElement();

        var users = GetFilteredUsers(_result);

        // The result has users, but none pass the current search and department filter.
        if (!users.Any())
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "style", "text-align: center; padding: 40px 0;");

            builder.OpenComponent<MudIcon>(30);
            builder.AddComponentParameter(31, "Icon", Icons.Material.Filled.Search);
            builder.AddComponentParameter(32, "Size", Size.Large);
            builder.AddComponentParameter(33, "Color", Color.Default);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(34);
            builder.AddComponentParameter(35, "Typo", Typo.body1);
            builder.AddComponentParameter(36, "Color", Color.Default);
            builder.AddComponentParameter(37, "Class", "mt-3");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(39, Localizer["NoUsersMatchSearch"].Value);
            }));
            builder.CloseComponent();

            builder.CloseElement();
            return;
        }

        builder.OpenComponent<MudTable<UserListDto>>(40);
        // The cast passes the filtered list as the IEnumerable parameter type the table expects.
        builder.AddComponentParameter(41, "Items", (IEnumerable<UserListDto>)users);
        builder.AddComponentParameter(42, "Hover", true);
        builder.AddComponentParameter(43, "Elevation", 0);
        builder.AddAttribute(44, "HeaderContent", (RenderFragment)RenderTableHeader);
        // For each user, the row template returns a fragment that calls RenderUserRow. Its cells
        // must come in the same order as the columns in RenderTableHeader.
        builder.AddAttribute(45, "RowTemplate", (RenderFragment<UserListDto>)(user => row => RenderUserRow(row, user)));
        builder.CloseComponent();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Placeholder", Localizer["SearchUsersPlaceholder"].Value);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Adornment", Adornment.Start);
        builder.AddComponentParameter(4, "AdornmentIcon", Icons.Material.Filled.Search);
        builder.AddComponentParameter(5, "Class", "flex-grow-1");
        builder.AddComponentParameter(6, "Value", SearchText);
        // Creating the callback with this as receiver makes the component re-render after
        // SearchText is set, so the table re-filters as the value changes.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SearchText = value));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<string>>(8);
        builder.AddComponentParameter(9, "Value", _departmentFilter);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, OnDepartmentFilterChanged));
        builder.AddComponentParameter(11, "Label", Localizer["Department"].Value);
        builder.AddComponentParameter(12, "Variant", Variant.Outlined);
        builder.AddComponentParameter(13, "Clearable", true);
        builder.AddComponentParameter(14, "Adornment", Adornment.Start);
        builder.AddComponentParameter(15, "AdornmentIcon", Icons.Material.Filled.Badge);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(options =>
        {
            // Each pass of the loop gets its own department variable, so every item's closures
            // capture their own name rather than the last one.
            foreach (var department in _departments)
            {
                options.OpenComponent<MudSelectItem<string>>(17);
                options.AddComponentParameter(18, "Value", department);
                options.AddAttribute(19, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(20, department);
                }));
                options.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderTableHeader(RenderTreeBuilder builder)
    {
        // Each entry is both the column's localizer key and its position. Seven headers match the
        // seven cells in RenderUserRow.
        string[] columns = ["Email", "Username", "Name", "Department", "Status", "CreatedAt", "Actions"];

        foreach (var column in columns)
        {
            builder.OpenComponent<MudTh>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(2, Localizer[column].Value);
            }));
            builder.CloseComponent();
        }
    }

    private void RenderUserRow(RenderTreeBuilder builder, UserListDto user)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(2);
            cell.AddComponentParameter(3, "Color", Color.Primary);
            cell.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(5, user.Email);
            }));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(cell =>
        {
            cell.AddContent(8, user.Username);
        }));
        builder.CloseComponent();

        // A null FirstName or LastName renders as nothing, so the cell can show just the name that
        // exists plus a stray space.
        builder.OpenComponent<MudTd>(9);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(cell =>
        {
            cell.AddContent(11, user.FirstName);
            cell.AddContent(12, " ");
            cell.AddContent(13, user.LastName);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(14);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(cell =>
        {
            // A department that is null or blank shows a dash in place of a chip. The return exits
            // only this cell's fragment, not RenderUserRow.
            if (!string.IsNullOrWhiteSpace(user.Department))
            {
                cell.OpenComponent<MudChip<string>>(16);
                cell.AddComponentParameter(17, "Size", Size.Small);
                cell.AddComponentParameter(18, "Variant", Variant.Outlined);
                cell.AddComponentParameter(19, "Color", Color.Info);
                cell.AddAttribute(20, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(21, user.Department);
                }));
                cell.CloseComponent();
                return;
            }

            cell.OpenComponent<MudText>(22);
            cell.AddComponentParameter(23, "Typo", Typo.button);
            cell.AddComponentParameter(24, "Color", Color.Secondary);
            cell.AddAttribute(25, "ChildContent", (RenderFragment)(text =>
            {
                text.AddMarkupContent(26, "—");
            }));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(27);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(29);
            // Green and "Active" when IsActive is true, otherwise red and "Inactive". The
            // localizer keys are chosen by the same condition.
            cell.AddComponentParameter(30, "Color", user.IsActive ? Color.Success : Color.Error);
            cell.AddComponentParameter(31, "Size", Size.Small);
            cell.AddComponentParameter(32, "Variant", Variant.Filled);
            cell.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(34, Localizer[user.IsActive ? "Active" : "Inactive"].Value);
            }));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(35);
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(cell =>
        {
            // The date shows as a four-digit year, two-digit month and two-digit day joined by
            // hyphens. The time of day is dropped.
            cell.AddContent(37, user.CreatedAt.ToString("yyyy-MM-dd"));
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(38);
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudStack>(40);
            cell.AddComponentParameter(41, "Row", true);
            cell.AddComponentParameter(42, "Spacing", 1);
            cell.AddAttribute(43, "ChildContent", (RenderFragment)(actions =>
            {
                // Both action buttons show only an icon, with no text. They link to the user's
                // view page and edit page by user.Id.
                actions.OpenComponent<MudButton>(44);
                actions.AddComponentParameter(45, "Variant", Variant.Outlined);
                actions.AddComponentParameter(46, "Color", Color.Primary);
                actions.AddComponentParameter(47, "Size", Size.Small);
                actions.AddComponentParameter(48, "Href", $"/admin/users/{user.Id}");
                actions.AddComponentParameter(49, "StartIcon", Icons.Material.Filled.Visibility);
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(50);
                actions.AddComponentParameter(51, "Variant", Variant.Outlined);
                actions.AddComponentParameter(52, "Size", Size.Small);
                actions.AddComponentParameter(53, "Href", $"/admin/users/{user.Id}/edit");
                actions.AddComponentParameter(54, "StartIcon", Icons.Material.Filled.Edit);
                actions.CloseComponent();
            }));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderHelp(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddComponentParameter(4, "Class", "mb-2");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(heading =>
        {
            heading.OpenComponent<MudIcon>(6);
            heading.AddComponentParameter(7, "Icon", Icons.Material.Filled.Lightbulb);
            heading.AddComponentParameter(8, "Color", Color.Warning);
            heading.CloseComponent();

            heading.OpenComponent<MudText>(9);
            heading.AddComponentParameter(10, "Typo", Typo.h6);
            heading.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
            {
                // The help heading is fixed English and does not go through the localizer.
                text.AddContent(12, "What are Users?");
            }));
            heading.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(13);
        builder.AddComponentParameter(14, "Class", "mb-3");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Class", "mb-2");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
        {
            text.AddMarkupContent(18, "<strong>Users</strong> are the end users who authenticate through this SSO server.");
        }));
        builder.CloseComponent();

        // This is raw HTML built from constant strings. It is inserted into the page as markup,
        // not escaped as text.
        builder.AddMarkupContent(19,
            "<ul class=\"mb-0\">" +
            "<li><strong>Identity:</strong> Each user has a unique email and username for authentication.</li>\n        " +
            "<li><strong>Roles:</strong> Users can be assigned roles that define their access permissions across applications.</li>\n        " +
            "<li><strong>SSO:</strong> Once authenticated, users can access all connected applications without logging in again.</li>" +
            "</ul>");
    }
}
