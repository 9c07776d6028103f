/*
 * Lets an administrator change which users hold one role. It loads the role, pages through every
 * user, and keeps two id sets: a snapshot of the server's assignment and a working set that the
 * checkboxes edit. LoadData must run in order (role, all users, then the assigned set checked
 * against those users, departments and visible rows) because each step reads what the one before
 * produced. Filter and selection handlers only change in-memory state, and RecomputeFilter
 * rebuilds the visible rows from _allUsers. SaveChanges posts the working set and, on success,
 * makes it the new snapshot, which clears IsDirty. The markup is built by hand in BuildRenderTree
 * and its Render helpers, which read these fields on every render.
 */
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Application.Roles.Queries.GetRoleById;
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

namespace BradeTro.Web.Pages.Identity.Roles;

/// <summary>
/// Only callers meeting the RolesManage policy reach the page, and the route matches only when the
/// role segment parses as a GUID, so RoleId is never a malformed value.
/// </summary>
[Authorize(Policy = "RolesManage")]
[Route("/admin/roles/{RoleId:guid}/users")]
public class Users : ComponentBase
{
    /// <summary>
    /// Bound from the route segment and reused for the role query, the user-assignment command, the
    /// breadcrumb link and the fallback back link.
    /// </summary>
    [Parameter]
    public Guid RoleId { get; set; }

    /// <summary>
    /// Raw query-string value, never used directly; it only reaches the back button through
    /// BackHref after IsLocalUrl accepts it.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    [Inject]
    private ILogger<Users> Logger { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private UserErrorHandler ErrorHandler { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;

    [Inject]
    private ISender Sender { get; set; } = default!;

    // Filter dropdown values. 'All' is the default and effectively disables the
    // Assignment filter; 'Assigned'/'NotAssigned' use the working-set
    // membership.
    private enum AssignmentFilter
    {
        All,
        Assigned,
        NotAssigned,
    }

    /// <summary>
    /// Stays empty until the role loads; the breadcrumb and the role card show whatever it holds.
    /// </summary>
    private string _roleName = string.Empty;
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the spinner
    /// rather than the "no users found" state.
    /// </summary>
    private bool _isLoading = true;
    private string? _roleDescription;
    private bool _isSystem;
    /// <summary>
    /// Taken from the server's count at load. After a save it is replaced by the number of ids
    /// posted, which counts only users present in the loaded list.
    /// </summary>
    private int _assignedUserCount;
    /// <summary>
    /// When set, an error alert is rendered above the grid; the grid itself is still built.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// Becomes true only when paging reaches the last page. It stays false after a failed page or
    /// the page cap, which hides nothing but disables saving and shows the partial-load warning.
    /// </summary>
    private bool _allUsersLoaded;

    // Full list of users — fetched once at page load, independent of
    // role membership.
    private readonly List<UserListDto> _allUsers = [];

    // Users currently passing the search + assignment + department filters.
    // Drives the MudTable's Items.
    private readonly List<UserListDto> _filteredUsers = [];

    // Normalised (OrdinalIgnoreCase) set of every distinct non-blank
    // Department on the full user list (NOT just the filtered rows) so the
    // dropdown never shrinks as the user filters.
    private readonly List<string> _departments = [];

    // Working set of user-ids the admin has ticked. The list of users
    // actually posted on save is this set.
    private HashSet<Guid> _selectedUserIds = [];

    // Snapshot of the selection as it was last loaded from the server. Drives
    // IsDirty.
    private HashSet<Guid> _savedUserIds = [];

    // Filter state. SearchText drives the free-text search; _departmentFilter
    // is a single-select from the Departments list (null = no filter).
    private string _searchText = string.Empty;
    private string? _departmentFilter;
    private AssignmentFilter _assignmentFilter = AssignmentFilter.All;

    /// <summary>
    /// True while the assignment command is in flight; both header buttons are disabled for that
    /// span, and the flag is reset in a finally block.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Trail used before the role is known; UpdateBreadcrumbs swaps in a four-item trail once the
    /// role name is available.
    /// </summary>
    private List<BreadcrumbItem> _breadcrumbs =
    [
        new("Home", "/"),
        new("Roles", "/admin/roles"),
        new("Users", null, disabled: true)
    ];

    // Back goes to a local ?returnUrl (the list) or the role page.
    private string BackHref =>
        !string.IsNullOrWhiteSpace(ReturnUrl) && IsLocalUrl(ReturnUrl!) ? ReturnUrl! : $"/admin/roles/{RoleId}";

    // Site-relative paths only: a single leading '/' not followed by '/' or '\'.
    private static bool IsLocalUrl(string url) =>
        url.Length > 0
        && url[0] == '/'
        && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))
        && !url.Any(char.IsControl);

    /// <summary>
    /// Assigns a new list rather than editing the old one, inserting the role name as a link back
    /// to the role page. It runs once the role name is known, so the link text is never the empty
    /// placeholder.
    /// </summary>
    private void UpdateBreadcrumbs()
    {
        _breadcrumbs =
        [
            new("Home", "/"),
            new("Roles", "/admin/roles"),
            new(_roleName, $"/admin/roles/{RoleId}"),
            new("Users", null, disabled: true)
        ];
    }

    // Selection differs from what the server already has — drives the
    // unsaved-changes banner. Includes both additions and removals so
    // admins can't accidentally strip a role off a user they meant to keep.
    private bool IsDirty => !_selectedUserIds.SetEquals(_savedUserIds);

    /// <summary>
    /// Ids ticked but not on the server. Example: working set {A,B,C} against snapshot {B,C,D}
    /// gives 1 added.
    /// </summary>
    private int _addedCount => _selectedUserIds.Except(_savedUserIds).Count();
    /// <summary>
    /// Ids on the server but unticked. In the same example, {B,C,D} minus {A,B,C} leaves D, so 1
    /// removed.
    /// </summary>
    private int _removedCount => _savedUserIds.Except(_selectedUserIds).Count();

    /// <summary>
    /// Enables the Clear filters button. A whitespace-only search does not count as active,
    /// matching RecomputeFilter, which ignores such text.
    /// </summary>
    private bool HasActiveFilters =>
        !string.IsNullOrWhiteSpace(_searchText)
        || !string.IsNullOrWhiteSpace(_departmentFilter)
        || _assignmentFilter != AssignmentFilter.All;

    // Tri-state for the header select-all checkbox:
    //   - null  → some (but not all) of the filtered rows selected
    //   - true  → every filtered row selected (and the list is non-empty)
    //   - false → no filtered rows selected (or the list is empty)
    private bool? HeaderSelectState
    {
        // Counts only the rows that pass the current filters, so ticked users hidden by a filter
        // have no effect. Example: 5 rows shown with 2 ticked gives null (indeterminate); with all
        // 5 ticked it gives true.
        get
        {
            if (_filteredUsers.Count == 0) return false;
            int taggedCount = _filteredUsers.Count(u => _selectedUserIds.Contains(u.Id));
            if (taggedCount == 0) return false;
            return taggedCount == _filteredUsers.Count ? true : null;
        }
    }

    /// <summary>
    /// The page renders once with the spinner while this awaits, and again once LoadData completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadData();
    }

    /// <summary>
    /// Order matters. The role must load first because a missing role stops everything. Users must
    /// load before BuildAssignedSet, which checks ids against them. Departments and filtered rows
    /// come last because they read the users and the working set.
    /// </summary>
    private async Task LoadData()
    {
        _isLoading = true;
        _loadError = null;

        // The role query runs through the error handler with a localized failure message and a
        // scope label; this method only checks whether a role came back.
        var role = await ErrorHandler.RunAsync(
            () => Sender.Send(new GetRoleByIdQuery(RoleId)),
            Localizer["FailedToLoadRole"],
            logContext: "Roles.Users.LoadRole");

        // A null role sets the error text and ends loading without fetching users, so the content
        // area then falls through to its "no users found" state under the error alert.
        if (role is null)
        {
            _loadError = Localizer["RoleNotFound"]!;
            _isLoading = false;
            return;
        }

        _roleName = role.Name;
        _roleDescription = role.Description;
        _isSystem = role.IsSystem;
        _assignedUserCount = role.AssignedUserCount;
        // Called only after _roleName is set, so the role breadcrumb carries the real name.
        UpdateBreadcrumbs();

        // Must finish before the assigned set is built; BuildAssignedSet returns an empty set when
        // _allUsers is empty.
        await LoadAllUsersAsync();

        // Seed the working set from the server State. Filtering by the
        // user list we just loaded drops any assigned IDs the admin cannot
        // see (or that were created/deleted between page loads).
        _savedUserIds = BuildAssignedSet(role.AssignedUserIds);
        // A separate copy, so ticking boxes changes only the working set and the snapshot still
        // reflects the server for IsDirty and the added/removed counts.
        _selectedUserIds = new HashSet<Guid>(_savedUserIds);

        // Runs after the working set is seeded because RecomputeFilter's assignment filter reads
        // _selectedUserIds.
        BuildDepartments();
        RecomputeFilter();

        // Cleared even when user paging stopped early; that case is flagged by the warning alert
        // and the disabled Save button instead.
        _isLoading = false;
    }

    // Walk every user page so the grid is complete in one go.
    // Hard-stop after a sanity cap so a buggy response can never wedge the
    // page in an unbounded loop.
    private const int LoadPageSize = 500;

    /// <summary>
    /// Requests pages from 1 upward and appends each page's items to _allUsers. Trace with 1,200
    /// users: page 1 adds 500, page 2 brings the total to 1,000, page 3 returns 200 items (fewer
    /// than 500), so loading stops as complete. With exactly 1,000 users, page 2 already reaches
    /// TotalCount, so no third request is made.
    /// </summary>
    private async Task LoadAllUsersAsync()
    {
        // Cleared first so a repeated load cannot duplicate rows, and the completion flag is reset
        // until the last page is seen.
        _allUsers.Clear();
        _allUsersLoaded = false;
        int page = 1;
        do
        {
            int currentPage = page; // capture before lambda
            var result = await ErrorHandler.RunAsync(
                () => Sender.Send(new ListUsersQuery(currentPage, LoadPageSize)),
                Localizer["FailedToLoadUsers"],
                logContext: "Roles.Users.LoadUsers");

            // A failed page ends paging but keeps the pages already added; the flag stays false,
            // so the rows are shown but saving is blocked.
            if (result is null) return;
            _allUsers.AddRange(result.Items);

            // Either test ends paging. A short page covers a TotalCount that overstates the real
            // number of users, and the count test avoids one extra empty request when the total is
            // an exact multiple of the page size.
            if (result.Items.Count < LoadPageSize || _allUsers.Count >= result.TotalCount)
            {
                _allUsersLoaded = true;
                return;
            }
            // Page numbers are 1-based, matching the first request.
            page++;
        }
        while (page <= 1000);

        // Reached only when every one of the 1000 pages came back full without reaching
        // TotalCount. The logged page value is then 1001, one past the cap, and _allUsersLoaded
        // stays false.
        Logger.LogWarning(
            "Stopped enumerating users for role {RoleId} at page {Page}; TotalCount kept reporting more.",
            RoleId, page);
    }

    /// <summary>
    /// Intersects the server's assigned ids with the ids of the loaded users. Example: assigned
    /// {A,B,X} and loaded {A,B,C} give {A,B}, so X is neither shown as ticked nor posted on save.
    /// An empty user list always yields an empty set, whatever the server reported.
    /// </summary>
    private HashSet<Guid> BuildAssignedSet(IEnumerable<Guid> assignedUserIds)
    {
        // Server already populated AssignedUserIds for GET. Use the
        // User-DTO id set (the users we just loaded) as the allowlist —
        // otherwise a partial response would let the admin save a
        // stale assignment it cannot even see.
        if (_allUsers.Count == 0)
        {
            return [];
        }
        // A HashSet makes each membership test a constant-time lookup instead of scanning the list
        // for every assigned id.
        var known = _allUsers.Select(u => u.Id).ToHashSet();
        return assignedUserIds.Where(known.Contains).ToHashSet();
    }

    // ---------- Filtering ----------

    // Distinct, sorted, case-insensitive departments across the unfiltered
    // user list. Built once after load — stable for the page's lifetime.
    private void BuildDepartments()
    {
        // Cleared so a rebuild replaces the options rather than appending to them.
        _departments.Clear();

        // Blank and null departments are dropped, Cast narrows the type to non-null strings, and
        // duplicates that differ only in case collapse to the first spelling seen before
        // case-insensitive sorting. Example: "sales", "Sales", "HR" gives "HR", "sales".
        var distinct = _allUsers
            .Select(u => u.Department)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase);

        foreach (var d in distinct)
        {
            _departments.Add(d);
        }
    }

    // Recompute _filteredUsers from the full user list and the current
    // filters. Called after filter changes and after discard / save so the
    // table always reflects the working set.
    private void RecomputeFilter()
    {
        // Starts from every loaded user; each active filter below narrows the sequence further, so
        // the filters combine with AND.
        IEnumerable<UserListDto> query = _allUsers;

        if (_assignmentFilter == AssignmentFilter.Assigned)
        {
            // Reads the working set, not the snapshot, so a user ticked but not yet saved already
            // counts as Assigned.
            query = query.Where(u => _selectedUserIds.Contains(u.Id));
        }
        else if (_assignmentFilter == AssignmentFilter.NotAssigned)
        {
            query = query.Where(u => !_selectedUserIds.Contains(u.Id));
        }

        if (!string.IsNullOrWhiteSpace(_departmentFilter))
        {
            // Case-insensitive, so picking "sales" also matches users stored as "Sales"; this
            // agrees with how the dropdown merges spellings.
            query = query.Where(u => string.Equals(
                u.Department, _departmentFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // The term is trimmed, so "  ann " searches for "ann"; text that is only whitespace
            // never gets here.
            string term = _searchText.Trim();
            // A user matches if any of the four fields contains the term, ignoring case; a null
            // field counts as no match rather than throwing.
            query = query.Where(u =>
                (u.Email?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (u.Username?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (u.FirstName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (u.LastName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // The list is refilled in place, so the table always receives the same list instance; the
        // query is evaluated fully here, before the next filter change.
        _filteredUsers.Clear();
        _filteredUsers.AddRange(query);
    }

    private void OnSearchChanged(string value)
    {
        // A null value is stored as empty text, which keeps _searchText non-null for
        // HasActiveFilters and RecomputeFilter.
        _searchText = value ?? string.Empty;
        RecomputeFilter();
    }

    /// <summary>
    /// Null, as when the dropdown is cleared, turns the department filter off.
    /// </summary>
    private void OnDepartmentFilterChanged(string? value)
    {
        _departmentFilter = value;
        RecomputeFilter();
    }

    private void OnAssignmentFilterChanged(AssignmentFilter value)
    {
        _assignmentFilter = value;
        RecomputeFilter();
    }

    /// <summary>
    /// Resets all three filters to their defaults and rebuilds the rows; the working selection is
    /// left untouched.
    /// </summary>
    private void ClearFilters()
    {
        _searchText = string.Empty;
        _departmentFilter = null;
        _assignmentFilter = AssignmentFilter.All;
        RecomputeFilter();
    }

    // ---------- Selection ----------

    private void ToggleUser(Guid userId, bool isSelected)
    {
        // Changes only the working set and does not call RecomputeFilter, so under the Assigned or
        // NotAssigned filter a toggled row stays listed until the filters are next recomputed.
        if (isSelected) _selectedUserIds.Add(userId);
        else _selectedUserIds.Remove(userId);
    }

    // True → tag every filtered row; null/false → untag them.
    private void OnHeaderSelectChanged(bool? isSelected)
    {
        // Only rows passing the filters are changed. Example: with the department filter on one
        // department, unticking the header clears that department's users and keeps ticks on
        // everyone else.
        foreach (var u in _filteredUsers)
        {
            // Any value other than true, including null, clears the rows, so the checkbox acts as
            // select-all or clear-all.
            if (isSelected == true) _selectedUserIds.Add(u.Id);
            else _selectedUserIds.Remove(u.Id);
        }
    }

    private void DiscardChanges()
    {
        // Copies the snapshot rather than sharing it, then recomputes because the assignment
        // filter depends on the working set.
        _selectedUserIds = new HashSet<Guid>(_savedUserIds);
        RecomputeFilter();
    }

    private async Task SaveChanges()
    {
        // Does nothing when the selection is unchanged or the user list is incomplete; the Save
        // button is disabled under the same conditions.
        if (!IsDirty || !_allUsersLoaded) return;

        // Set before the await so the render that happens during the request shows both buttons
        // disabled.
        _isSaving = true;
        try
        {
            // The full working set is posted, not just the added and removed ids.
            var saved = await ErrorHandler.RunAsync(
                async () =>
                {
                    await Sender.Send(new AssignUsersToRoleCommand(
                        RoleId,
                        _selectedUserIds.ToList()));
                },
                Localizer["AssignUsersFailed"],
                logContext: "Roles.Users.SaveChanges");
            // On failure the snapshot is kept, so the page stays dirty and the admin can retry or
            // discard.
            if (!saved) return;

            // A fresh copy becomes the snapshot, so IsDirty turns false and the Save and Discard
            // controls disappear.
            _savedUserIds = new HashSet<Guid>(_selectedUserIds);
            // The count shown on the role card now equals the number of ids just posted.
            _assignedUserCount = _selectedUserIds.Count;
            // Recomputed so the Assigned and NotAssigned filters and any rows toggled before the
            // save reflect the current working set.
            RecomputeFilter();

            Snackbar.Add(Localizer["UsersAssignedSuccess"]!, Severity.Success);
        }
        finally
        {
            // Runs even if the call throws, so the buttons are never left disabled.
            _isSaving = false;
        }
    }

    // ---------- Rendering ----------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that Blazor uses to match elements between renders.
        // Each call site must keep its own unchanging number, and the numbers across the helper
        // methods do not overlap.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, Localizer["AssignUsersToRole"].Value)));
        builder.CloseComponent();

        // The header with the back button and breadcrumbs is rendered in every state, including
        // load errors.
        RenderHeader(builder);

        // Shown whenever LoadData recorded an error; the grid below still renders.
        if (_loadError != null)
        {
            builder.OpenComponent<MudAlert>(22);
            builder.AddComponentParameter(23, "Severity", Severity.Error);
            builder.AddComponentParameter(24, "Class", "mb-4");
            builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(26, _loadError)));
            builder.CloseComponent();
        }

        // Warns only when some users loaded but paging did not finish. If no user loaded at all,
        // the content area shows the empty state instead.
        if (!_isLoading && _allUsers.Count > 0 && !_allUsersLoaded)
        {
            builder.OpenComponent<MudAlert>(27);
            builder.AddComponentParameter(28, "Severity", Severity.Warning);
            builder.AddComponentParameter(29, "Class", "mb-4");
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(31, Localizer["UsersNotFullyLoaded"].Value)));
            builder.CloseComponent();
        }

        // The grid holds the role card and the assignment card side by side on medium screens and
        // above.
        builder.OpenComponent<MudGrid>(32);
        builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(grid =>
        {
            RenderRoleCard(grid);
            RenderAssignCard(grid);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a row of two nested stacks: the back button followed by the breadcrumb trail, aligned
    /// to the left.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(7, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(10);
            header.AddComponentParameter(11, "Row", true);
            header.AddComponentParameter(12, "AlignItems", AlignItems.Center);
            header.AddComponentParameter(13, "Spacing", 2);
            header.AddComponentParameter(14, "ChildContent", (RenderFragment)(nav =>
            {
                nav.OpenComponent<MudIconButton>(15);
                nav.AddComponentParameter(16, "Icon", Icons.Material.Filled.ArrowBack);
                // BackHref is re-evaluated on each render. "/admin/roles" is accepted, while
                // "//host", "/\\host" or an absolute URL falls back to "/admin/roles/{RoleId}".
                nav.AddComponentParameter(17, "Href", BackHref);
                nav.AddComponentParameter(18, "Title", Localizer["BackToRole"]);
                nav.CloseComponent();

                nav.OpenComponent<MudBreadcrumbs>(20);
                nav.AddComponentParameter(21, "Items", (IReadOnlyList<BreadcrumbItem>)_breadcrumbs);
                nav.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Takes the full width on extra-small screens and four of twelve columns from medium up. It
    /// shows the role's name, description, type chip and assigned count.
    /// </summary>
    private void RenderRoleCard(RenderTreeBuilder grid)
    {
        grid.OpenComponent<MudItem>(34);
        grid.AddComponentParameter(35, "xs", 12);
        grid.AddComponentParameter(36, "md", 4);
        grid.AddComponentParameter(37, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudCard>(38);
            item.AddComponentParameter(39, "Elevation", 2);
            item.AddComponentParameter(40, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardContent>(41);
                card.AddComponentParameter(42, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudStack>(43);
                    content.AddComponentParameter(44, "AlignItems", AlignItems.Center);
                    content.AddComponentParameter(45, "Spacing", 2);
                    content.AddComponentParameter(46, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<MudAvatar>(47);
                        stack.AddComponentParameter(48, "Color", Color.Primary);
                        stack.AddComponentParameter(49, "Variant", Variant.Outlined);
                        stack.AddComponentParameter(50, "Size", Size.Large);
                        stack.AddComponentParameter(51, "ChildContent", (RenderFragment)(avatar =>
                        {
                            avatar.OpenComponent<MudIcon>(52);
                            avatar.AddComponentParameter(53, "Icon", Icons.Material.Filled.People);
                            avatar.AddComponentParameter(54, "Size", Size.Large);
                            avatar.CloseComponent();
                        }));
                        stack.CloseComponent();

                        stack.OpenComponent<MudText>(56);
                        stack.AddComponentParameter(57, "Typo", Typo.h5);
                        stack.AddComponentParameter(58, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(59, _roleName)));
                        stack.CloseComponent();

                        stack.OpenComponent<MudText>(61);
                        stack.AddComponentParameter(62, "Typo", Typo.body2);
                        stack.AddComponentParameter(63, "ChildContent", (RenderFragment)(text =>
                            text.AddContent(64, _roleDescription)));
                        stack.CloseComponent();

                        stack.OpenComponent<MudStack>(66);
                        stack.AddComponentParameter(67, "Row", true);
                        stack.AddComponentParameter(68, "Spacing", 1);
                        stack.AddComponentParameter(69, "ChildContent", (RenderFragment)(chips =>
                        {
                            // System roles get a warning chip and return early, so exactly one
                            // chip is rendered; all other roles get the localized custom-role
                            // chip.
                            if (_isSystem)
                            {
                                chips.OpenComponent<MudChip<string>>(70);
                                chips.AddComponentParameter(71, "Color", Color.Warning);
                                chips.AddComponentParameter(72, "Size", Size.Small);
                                chips.AddComponentParameter(73, "ChildContent", (RenderFragment)(chip =>
                                    chip.AddContent(74, "System Role")));
                                chips.CloseComponent();
                                return;
                            }

                            chips.OpenComponent<MudChip<string>>(75);
                            chips.AddComponentParameter(76, "Color", Color.Info);
                            chips.AddComponentParameter(77, "Size", Size.Small);
                            chips.AddComponentParameter(78, "ChildContent", (RenderFragment)(chip =>
                                chip.AddContent(79, Localizer["CustomRole"].Value)));
                            chips.CloseComponent();
                        }));
                        stack.CloseComponent();

                        stack.OpenComponent<MudDivider>(81);
                        stack.AddComponentParameter(82, "Class", "my-3");
                        stack.AddComponentParameter(83, "Style", "width:100%");
                        stack.CloseComponent();

                        stack.OpenComponent<MudText>(85);
                        stack.AddComponentParameter(86, "Typo", Typo.caption);
                        stack.AddComponentParameter(87, "ChildContent", (RenderFragment)(text =>
                        {
                            text.OpenElement(88, "strong");
                            // Shows _assignedUserCount, which comes from the server at load and is
                            // updated after a successful save.
                            text.AddContent(89, _assignedUserCount);
                            text.CloseElement();
                            text.AddContent(90, " ");
                            text.AddContent(91, Localizer["UsersAssignedToRole"].Value);
                        }));
                        stack.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                card.CloseComponent();
            }));
            item.CloseComponent();
        }));
        grid.CloseComponent();
    }

    /// <summary>
    /// Takes eight of twelve columns from medium up. Its header actions and body are method-group
    /// fragments, so they are rebuilt from current state every time the card renders.
    /// </summary>
    private void RenderAssignCard(RenderTreeBuilder grid)
    {
        grid.OpenComponent<MudItem>(93);
        grid.AddComponentParameter(94, "xs", 12);
        grid.AddComponentParameter(95, "md", 8);
        grid.AddComponentParameter(96, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudCard>(97);
            item.AddComponentParameter(98, "Elevation", 2);
            item.AddComponentParameter(99, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardHeader>(100);
                card.AddComponentParameter(101, "CardHeaderAvatar", (RenderFragment)(avatarSlot =>
                {
                    avatarSlot.OpenComponent<MudAvatar>(102);
                    avatarSlot.AddComponentParameter(103, "Color", Color.Primary);
                    avatarSlot.AddComponentParameter(104, "Variant", Variant.Outlined);
                    avatarSlot.AddComponentParameter(105, "ChildContent", (RenderFragment)(avatar =>
                    {
                        avatar.OpenComponent<MudIcon>(106);
                        avatar.AddComponentParameter(107, "Icon", Icons.Material.Filled.People);
                        avatar.CloseComponent();
                    }));
                    avatarSlot.CloseComponent();
                }));
                card.AddComponentParameter(108, "CardHeaderContent", (RenderFragment)(headerContent =>
                {
                    headerContent.OpenComponent<MudText>(109);
                    headerContent.AddComponentParameter(110, "Typo", Typo.h6);
                    headerContent.AddComponentParameter(111, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(112, Localizer["AssignUsers"].Value)));
                    headerContent.CloseComponent();
                }));
                // The actions slot renders nothing while the selection is clean, because
                // RenderHeaderActions returns early.
                card.AddComponentParameter(113, "CardHeaderActions", (RenderFragment)RenderHeaderActions);
                card.CloseComponent();

                card.OpenComponent<MudCardContent>(145);
                card.AddComponentParameter(146, "ChildContent", (RenderFragment)RenderAssignContent);
                card.CloseComponent();
            }));
            item.CloseComponent();
        }));
        grid.CloseComponent();
    }

    /// <summary>
    /// Returns without output when IsDirty is false, so the unsaved-changes text and both buttons
    /// appear only after the selection differs from the snapshot.
    /// </summary>
    private void RenderHeaderActions(RenderTreeBuilder actions)
    {
        if (!IsDirty) return;

        actions.OpenComponent<MudStack>(114);
        actions.AddComponentParameter(115, "Row", true);
        actions.AddComponentParameter(116, "AlignItems", AlignItems.Center);
        actions.AddComponentParameter(117, "Spacing", 2);
        actions.AddComponentParameter(118, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudText>(119);
            stack.AddComponentParameter(120, "Typo", Typo.caption);
            stack.AddComponentParameter(121, "Color", Color.Warning);
            stack.AddComponentParameter(122, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(123, Localizer["UnsavedChanges"].Value);
                text.AddContent(124, " (");
                // The localized pending-changes text receives added and removed counts as its two
                // format arguments, for example 1 and 1 for working set {A,B,C} against snapshot
                // {B,C,D}.
                text.AddContent(125, Localizer["PendingChanges", _addedCount, _removedCount].Value);
                text.AddContent(126, ")");
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(128);
            stack.AddComponentParameter(129, "Variant", Variant.Text);
            stack.AddComponentParameter(130, "Color", Color.Default);
            // Discard is disabled only while saving; it restores the snapshot, and RecomputeFilter
            // then refreshes the rows.
            stack.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardChanges));
            stack.AddComponentParameter(132, "Disabled", _isSaving);
            stack.AddComponentParameter(133, "ChildContent", (RenderFragment)(button =>
                button.AddContent(134, Localizer["DiscardChanges"].Value)));
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(136);
            stack.AddComponentParameter(137, "Variant", Variant.Filled);
            stack.AddComponentParameter(138, "Color", Color.Primary);
            stack.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveChanges));
            // Matches the guard in SaveChanges: no save while a request is in flight or while the
            // user list is incomplete.
            stack.AddComponentParameter(140, "Disabled", _isSaving || !_allUsersLoaded);
            stack.AddComponentParameter(141, "StartIcon", Icons.Material.Filled.Save);
            stack.AddComponentParameter(142, "ChildContent", (RenderFragment)(button =>
                button.AddContent(143, Localizer["SaveChanges"].Value)));
            stack.CloseComponent();
        }));
        actions.CloseComponent();
    }

    /// <summary>
    /// Checks three states in turn: still loading shows a spinner, no loaded users shows an empty
    /// state, and no matching rows shows a search message. Otherwise it renders the filters, the
    /// counts and the table.
    /// </summary>
    private void RenderAssignContent(RenderTreeBuilder content)
    {
        if (_isLoading)
        {
            content.OpenComponent<MudStack>(147);
            content.AddComponentParameter(148, "AlignItems", AlignItems.Center);
            content.AddComponentParameter(149, "Class", "my-4");
            content.AddComponentParameter(150, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudProgressCircular>(151);
                stack.AddComponentParameter(152, "Indeterminate", true);
                stack.CloseComponent();
            }));
            content.CloseComponent();
            return;
        }

        // Reached when the role was missing, the first user page failed, or the system has no
        // users; the filters are not shown in any of these cases.
        if (_allUsers.Count == 0)
        {
            content.OpenComponent<MudStack>(153);
            content.AddComponentParameter(154, "AlignItems", AlignItems.Center);
            content.AddComponentParameter(155, "Class", "my-4");
            content.AddComponentParameter(156, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(157);
                stack.AddComponentParameter(158, "Icon", Icons.Material.Filled.People);
                stack.AddComponentParameter(159, "Size", Size.Large);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(161);
                stack.AddComponentParameter(162, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(163, Localizer["NoUsersFound"].Value)));
                stack.CloseComponent();
            }));
            content.CloseComponent();
            return;
        }

        // Filters render only when users exist, and they stay visible when the current filters
        // match nothing so they can be changed back.
        RenderFilters(content);

        content.OpenComponent<MudText>(226);
        content.AddComponentParameter(227, "Typo", Typo.caption);
        content.AddComponentParameter(228, "Color", Color.Secondary);
        content.AddComponentParameter(229, "Class", "mb-2 d-block");
        content.AddComponentParameter(230, "ChildContent", (RenderFragment)(text =>
        {
            // Filtered count against the total loaded, for example 12 of 40 when a filter is
            // active.
            text.AddContent(231, Localizer["ShowingUsers", _filteredUsers.Count, _allUsers.Count].Value);
            text.AddContent(232, " · ");
            // The selected count covers the whole working set, including ticked users hidden by
            // the current filters.
            text.AddContent(233, Localizer["UsersSelected", _selectedUserIds.Count, _allUsers.Count].Value);
        }));
        content.CloseComponent();

        // With no matching rows, the table and its select-all checkbox are not rendered.
        if (_filteredUsers.Count == 0)
        {
            content.OpenComponent<MudStack>(234);
            content.AddComponentParameter(235, "AlignItems", AlignItems.Center);
            content.AddComponentParameter(236, "Class", "my-4");
            content.AddComponentParameter(237, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(238);
                stack.AddComponentParameter(239, "Icon", Icons.Material.Filled.Search);
                stack.AddComponentParameter(240, "Size", Size.Large);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(242);
                stack.AddComponentParameter(243, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(244, Localizer["NoUsersMatchSearch"].Value)));
                stack.CloseComponent();
            }));
            content.CloseComponent();
            return;
        }

        RenderUserTable(content);
    }

    /// <summary>
    /// Builds a wrapping row of the search field, the department and assignment dropdowns, and the
    /// clear button. Each control calls its handler, which stores the value and recomputes the
    /// rows.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder content)
    {
        content.OpenComponent<MudStack>(164);
        content.AddComponentParameter(165, "Row", true);
        content.AddComponentParameter(166, "Spacing", 2);
        content.AddComponentParameter(167, "AlignItems", AlignItems.Center);
        content.AddComponentParameter(168, "Class", "mb-3");
        content.AddComponentParameter(169, "Wrap", Wrap.Wrap);
        content.AddComponentParameter(170, "ChildContent", (RenderFragment)(filters =>
        {
            filters.OpenComponent<MudTextField<string>>(171);
            filters.AddComponentParameter(172, "Value", _searchText);
            // Immediate makes the field report every keystroke, so the rows are refiltered as the
            // admin types.
            filters.AddComponentParameter(173, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
            filters.AddComponentParameter(174, "Immediate", true);
            filters.AddComponentParameter(175, "Placeholder", Localizer["SearchUsersPlaceholder"].Value);
            filters.AddComponentParameter(176, "Variant", Variant.Outlined);
            filters.AddComponentParameter(177, "Adornment", Adornment.Start);
            filters.AddComponentParameter(178, "AdornmentIcon", Icons.Material.Filled.Search);
            filters.AddComponentParameter(179, "Clearable", true);
            filters.AddComponentParameter(180, "Class", "flex-grow-1");
            filters.AddComponentParameter(181, "Style", "min-width:220px");
            filters.CloseComponent();

            filters.OpenComponent<MudSelect<string>>(183);
            // The department value is null when no department is chosen; clearing the dropdown
            // sends null back through OnDepartmentFilterChanged.
            filters.AddComponentParameter(184, "Value", _departmentFilter);
            filters.AddComponentParameter(185, "ValueChanged", EventCallback.Factory.Create<string>(this, OnDepartmentFilterChanged));
            filters.AddComponentParameter(186, "Label", Localizer["Department"].Value);
            filters.AddComponentParameter(187, "Variant", Variant.Outlined);
            filters.AddComponentParameter(188, "Clearable", true);
            filters.AddComponentParameter(189, "Adornment", Adornment.Start);
            filters.AddComponentParameter(190, "AdornmentIcon", Icons.Material.Filled.Badge);
            filters.AddComponentParameter(191, "Style", "min-width:170px");
            filters.AddComponentParameter(192, "ChildContent", (RenderFragment)(options =>
            {
                // One option per distinct department. The same sequence number inside a loop is
                // allowed because each iteration emits the same structure.
                foreach (var dept in _departments)
                {
                    options.OpenComponent<MudSelectItem<string>>(193);
                    options.AddComponentParameter(194, "Value", dept);
                    options.AddComponentParameter(195, "ChildContent", (RenderFragment)(option =>
                        option.AddContent(196, dept)));
                    options.CloseComponent();
                }
            }));
            filters.CloseComponent();

            // The selected option is kept in _assignmentFilter, and a new choice is applied
            // through OnAssignmentFilterChanged.
            filters.OpenComponent<MudSelect<AssignmentFilter>>(198);
            filters.AddComponentParameter(199, "Value", _assignmentFilter);
            filters.AddComponentParameter(200, "ValueChanged", EventCallback.Factory.Create<AssignmentFilter>(this, OnAssignmentFilterChanged));
            filters.AddComponentParameter(201, "Label", Localizer["Assignment"].Value);
            filters.AddComponentParameter(202, "Variant", Variant.Outlined);
            filters.AddComponentParameter(203, "Style", "min-width:160px");
            filters.AddComponentParameter(204, "ChildContent", (RenderFragment)(options =>
            {
                options.OpenComponent<MudSelectItem<AssignmentFilter>>(205);
                options.AddComponentParameter(206, "Value", AssignmentFilter.All);
                options.AddComponentParameter(207, "ChildContent", (RenderFragment)(option =>
                    option.AddContent(208, Localizer["AllUsers"].Value)));
                options.CloseComponent();

                options.OpenComponent<MudSelectItem<AssignmentFilter>>(210);
                options.AddComponentParameter(211, "Value", AssignmentFilter.Assigned);
                options.AddComponentParameter(212, "ChildContent", (RenderFragment)(option =>
                    option.AddContent(213, Localizer["AssignedOnly"].Value)));
                options.CloseComponent();

                options.OpenComponent<MudSelectItem<AssignmentFilter>>(215);
                options.AddComponentParameter(216, "Value", AssignmentFilter.NotAssigned);
                options.AddComponentParameter(217, "ChildContent", (RenderFragment)(option =>
                    option.AddContent(218, Localizer["NotAssignedOnly"].Value)));
                options.CloseComponent();
            }));
            filters.CloseComponent();

            filters.OpenComponent<MudButton>(220);
            filters.AddComponentParameter(221, "Variant", Variant.Text);
            filters.AddComponentParameter(222, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
            // Disabled when HasActiveFilters is false, so the button is active only while a filter
            // is narrowing the rows.
            filters.AddComponentParameter(223, "Disabled", !HasActiveFilters);
            filters.AddComponentParameter(224, "ChildContent", (RenderFragment)(button =>
                button.AddContent(225, Localizer["ClearFilters"].Value)));
            filters.CloseComponent();
        }));
        content.CloseComponent();
    }

    /// <summary>
    /// Defines the header fragment and a per-user row template, then hands both to a table bound to
    /// _filteredUsers.
    /// </summary>
    private void RenderUserTable(RenderTreeBuilder content)
    {
        RenderFragment headerContent = header =>
        {
            header.OpenComponent<MudTh>(250);
            header.AddComponentParameter(251, "Style", "width:60px");
            header.AddComponentParameter(252, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudCheckBox<bool?>>(253);
                // The header checkbox shows the tri-state value; its changes apply to the filtered
                // rows through OnHeaderSelectChanged.
                cell.AddComponentParameter(254, "Value", HeaderSelectState);
                cell.AddComponentParameter(255, "ValueChanged", EventCallback.Factory.Create<bool?>(this, OnHeaderSelectChanged));
                cell.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<MudTh>(257);
            header.AddComponentParameter(258, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(259, Localizer["User"].Value)));
            header.CloseComponent();

            header.OpenComponent<MudTh>(261);
            header.AddComponentParameter(262, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(263, Localizer["Email"].Value)));
            header.CloseComponent();

            header.OpenComponent<MudTh>(265);
            header.AddComponentParameter(266, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(267, Localizer["Department"].Value)));
            header.CloseComponent();

            header.OpenComponent<MudTh>(269);
            header.AddComponentParameter(270, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(271, Localizer["Status"].Value)));
            header.CloseComponent();
        };

        RenderFragment<UserListDto> rowTemplate = user => row =>
        {
            row.OpenComponent<MudTd>(273);
            row.AddComponentParameter(274, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudCheckBox<bool>>(275);
                // Ticked state is read from the working set on each render. The callback captures
                // this row's user id, so toggling changes only that user.
                cell.AddComponentParameter(276, "Value", _selectedUserIds.Contains(user.Id));
                cell.AddComponentParameter(277, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) => ToggleUser(user.Id, v)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(279);
            row.AddComponentParameter(280, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudStack>(281);
                cell.AddComponentParameter(282, "Row", true);
                cell.AddComponentParameter(283, "AlignItems", AlignItems.Center);
                cell.AddComponentParameter(284, "Spacing", 2);
                cell.AddComponentParameter(285, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudAvatar>(286);
                    stack.AddComponentParameter(287, "Color", Color.Primary);
                    stack.AddComponentParameter(288, "Size", Size.Small);
                    stack.AddComponentParameter(289, "ChildContent", (RenderFragment)(initials =>
                    {
                        // Avatar initials are the first characters of the first and last names; a
                        // null name adds nothing.
                        initials.AddContent(290, user.FirstName?.FirstOrDefault());
                        initials.AddContent(291, user.LastName?.FirstOrDefault());
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(293);
                    stack.AddComponentParameter(294, "ChildContent", (RenderFragment)(name =>
                    {
                        name.AddContent(295, user.FirstName);
                        name.AddContent(296, " ");
                        name.AddContent(297, user.LastName);
                    }));
                    stack.CloseComponent();
                }));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(299);
            row.AddComponentParameter(300, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(301, user.Email)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(303);
            row.AddComponentParameter(304, "ChildContent", (RenderFragment)(cell =>
            {
                // Non-blank departments render as a chip; otherwise a dash is shown so the column
                // is never empty.
                if (!string.IsNullOrWhiteSpace(user.Department))
                {
                    cell.OpenComponent<MudChip<string>>(305);
                    cell.AddComponentParameter(306, "Size", Size.Small);
                    cell.AddComponentParameter(307, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(308, "Color", Color.Info);
                    cell.AddComponentParameter(309, "ChildContent", (RenderFragment)(chip =>
                        chip.AddContent(310, user.Department)));
                    cell.CloseComponent();
                    return;
                }

                cell.OpenComponent<MudText>(311);
                cell.AddComponentParameter(312, "Typo", Typo.caption);
                cell.AddComponentParameter(313, "Color", Color.Secondary);
                cell.AddComponentParameter(314, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(315, "—")));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(317);
            row.AddComponentParameter(318, "ChildContent", (RenderFragment)(cell =>
            {
                // Active users get a success chip and return early; every other user gets the
                // default-coloured inactive chip.
                if (user.IsActive)
                {
                    cell.OpenComponent<MudChip<string>>(319);
                    cell.AddComponentParameter(320, "Color", Color.Success);
                    cell.AddComponentParameter(321, "Size", Size.Small);
                    cell.AddComponentParameter(322, "ChildContent", (RenderFragment)(chip =>
                        chip.AddContent(323, Localizer["Active"].Value)));
                    cell.CloseComponent();
                    return;
                }

                cell.OpenComponent<MudChip<string>>(324);
                cell.AddComponentParameter(325, "Color", Color.Default);
                cell.AddComponentParameter(326, "Size", Size.Small);
                cell.AddComponentParameter(327, "ChildContent", (RenderFragment)(chip =>
                    chip.AddContent(328, Localizer["Inactive"].Value)));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        };

        content.OpenComponent<MudTable<UserListDto>>(245);
        // The table receives the same list instance that RecomputeFilter refills, so it always
        // shows the current filtered rows.
        content.AddComponentParameter(246, "Items", _filteredUsers);
        content.AddComponentParameter(247, "Hover", true);
        content.AddComponentParameter(248, "Dense", true);
        content.AddComponentParameter(249, "HeaderContent", headerContent);
        content.AddComponentParameter(272, "RowTemplate", rowTemplate);
        content.CloseComponent();
    }
}
