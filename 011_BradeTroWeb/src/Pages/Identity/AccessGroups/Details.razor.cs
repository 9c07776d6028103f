/*
 * Renders and drives the admin view of one access group: it reads the group through a MediatR
 * query and changes it through add, remove and delete commands. On start it builds the breadcrumb
 * trail and loads the group. Every successful add or remove sends one command, shows a toast and
 * then reloads the whole group, so cards, counts and checkboxes show the stored state rather than
 * local edits. Two inline pick dialogs list candidate clients and users, and each list is filtered
 * by its search box on every keystroke. The _isProcessing and _isDeleting flags disable controls
 * while work runs, and the markup is built by hand in BuildRenderTree, with each render helper
 * using its own range of fixed sequence numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelneVex.Identity.Application.AccessGroups.DTOs;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Pages.Identity.AccessGroups;

/// <summary>
///     Page component for viewing access group details.
/// </summary>
[Authorize(Policy = "ClientsManage")]
[Route("/admin/access-groups/{AccessGroupId:guid}")]
public class Details : ComponentBase
{
    /// <summary>
    /// The Blazor container assigns these injected services before OnInitializedAsync runs. The
    /// null! initializers only quiet nullable warnings, so none of these services may be read from
    /// a constructor.
    /// </summary>
    [Inject] ILogger<Details> Logger { get; set; } = null!;
    [Inject] MelneVex.Platform.Services.Services.UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] BradeTro.Web.Services.Identity.ToastService ToastService { get; set; } = null!;
    [Inject] IDialogService DialogService { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] MelneVex.Platform.Services.Domain.IAppInstanceRepository AppInstances { get; set; } = null!;
    [Inject] NavigationManager Navigation { get; set; } = null!;
    [Inject] ISender Sender { get; set; } = null!;
    [Inject] BradeTro.Web.Services.Portal.ILocalizationService Loc { get; set; } = null!;

    /// <summary>
    /// Bound from the route segment. The :guid constraint means a URL whose segment is not a GUID
    /// never reaches this page, so every query and command here receives a parsed Guid.
    /// </summary>
    [Parameter]
    public Guid AccessGroupId { get; set; }

    /// <summary>
    /// Filled from the returnUrl query-string value, or null when that value is absent. It reaches
    /// the markup only through BackHref, which checks it before using it as a link.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    /// <summary>
    ///     Resolved back button URL — uses returnUrl if it points within this app, otherwise goes to list.
    /// </summary>
    string BackHref => !string.IsNullOrWhiteSpace(ReturnUrl) && IsLocalUrl(ReturnUrl)
        ? ReturnUrl
        : "/admin/access-groups";

    /// <summary>
    /// Accepts a relative path that starts with exactly one '/', and rejects the "//" and "/\"
    /// prefixes, which browsers read as a link to another host. Otherwise it accepts only an
    /// absolute URL that begins with the app's base URI, compared without regard to case. For
    /// example, "/admin/users" passes, while "//x" and a bare "admin/users" both fail, so BackHref
    /// falls back to the list page.
    /// </summary>
    bool IsLocalUrl(string url) =>
        (url.StartsWith('/') && !url.StartsWith("//") && !url.StartsWith("/\\"))
        || url.StartsWith(Navigation.BaseUri, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once per component instance. The breadcrumbs must be built before LoadAccessGroup runs,
    /// because that method overwrites index 2 of this list and would fail on a shorter one. Blazor
    /// renders at the first await, so the spinner from the initial _loading value is what shows
    /// while the query is pending.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The third crumb is disabled, has no link and holds a localized placeholder;
        // LoadAccessGroup replaces it with the group's name once the group is found.
        _breadcrumbs = new List<MudBlazor.BreadcrumbItem>
        {
            new MudBlazor.BreadcrumbItem(Loc["Home"], href: "/"),
            new MudBlazor.BreadcrumbItem(Loc["AccessGroups"], href: "/admin/access-groups"),
            new MudBlazor.BreadcrumbItem(Loc["Details"], href: null, disabled: true)
        };

        await LoadAccessGroup();
    }

    /// <summary>
    /// Fetches the group and copies its name, description, client ids, members and dates into page
    /// state. A null result sets _notFound and returns without touching the earlier values. The
    /// finally block clears _loading on every path, including that early return and an exception
    /// from the query, so the page never stays on the spinner after the call ends. Called at start
    /// and after each successful add or remove.
    /// </summary>
    async Task LoadAccessGroup()
    {
        _loading = true;
        try
        {
            var result = await Sender.Send(new MelneVex.Identity.Application.AccessGroups.Queries.GetAccessGroupByIdQuery(AccessGroupId));
            if (result == null)
            {
                _notFound = true;
                return;
            }

            _name = result.Name;
            _description = result.Description;
            _allowedClients = result.AllowedClients;
            _users = result.Users;
            _createdAt = result.CreatedAt;
            _updatedAt = result.UpdatedAt;

            // Update breadcrumb
            _breadcrumbs[2] = new MudBlazor.BreadcrumbItem(_name, href: null, disabled: true);
        }
        finally
        {
            _loading = false;
        }
    }

    // ===== Client Selection Modal =====

    async Task ShowAddClientModal()
    {
        // Raising _isProcessing disables the header add buttons and the pick-list checkboxes while
        // the list loads. Resetting the search term means each opening starts with the full,
        // unfiltered list.
        _isProcessing = true;
        _clientSearchTerm = "";
        try
        {
            var clients = await AppInstances.ListDeployedWithSsoAsync();
            // Only instances that carry an SSO client become options. A null display name falls
            // back to the client id, and the options are sorted by the shown name, so an unnamed
            // client sorts by its id.
            var options = clients
                .Where(i => i.SsoClient is not null)
                .Select(i => new ClientOption
                {
                    ClientId = i.SsoClient!.ClientId,
                    DisplayName = i.SsoClient.DisplayName ?? i.SsoClient.ClientId
                })
                .OrderBy(c => c.DisplayName)
                .ToList();

            // ToDictionary needs unique client ids. A duplicate id throws, which lands in the
            // catch below: it sets the page error and leaves the dialog closed. This map also
            // turns ids into names on the clients card, so those chips show raw ids until this
            // method has succeeded once.
            _clientNames = options.ToDictionary(c => c.ClientId, c => c.DisplayName);
            _availableClients = options;
            // The visibility flag is raised here only after both the options and the name map are
            // set, so the dialog opens over a complete list.
            _showAddClientModal = true;
        }
        catch (Exception ex)
        {
            // A load failure only fills the page's error alert. No toast is shown and the dialog
            // stays closed.
            _errorMessage = Loc.Format("ErrorLoadingClients", ex.Message);
        }
        finally
        {
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Recomputed on every access, so the dialog re-filters whenever _clientSearchTerm changes. An
    /// empty term returns every option. Otherwise an option is kept when its id or display name
    /// contains the term, ignoring case; for example, "port" keeps an option whose display name is
    /// "Portal".
    /// </summary>
    IEnumerable<ClientOption> FilteredAvailableClients =>
        (_availableClients ?? Enumerable.Empty<ClientOption>())
            .Where(c => string.IsNullOrEmpty(_clientSearchTerm) ||
                        c.ClientId.Contains(_clientSearchTerm, StringComparison.OrdinalIgnoreCase) ||
                        c.DisplayName.Contains(_clientSearchTerm, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Acts only when the checkbox disagrees with the loaded assignment, so checking an already
    /// assigned client or unchecking an unassigned one sends nothing. The check uses List.Contains,
    /// an exact ordinal match on the id. Unchecking goes through RemoveClient and its confirmation
    /// prompt.
    /// </summary>
    async Task ToggleClient(string clientId, bool isChecked)
    {
        var isCurrentlyAssigned = _allowedClients?.Contains(clientId) ?? false;
        if (isChecked && !isCurrentlyAssigned)
            await AddClient(clientId);
        else if (!isChecked && isCurrentlyAssigned)
            await RemoveClient(clientId);
    }

    /// <summary>
    /// Clears both alerts and sends the add command. It then reloads the group so the client
    /// appears as a chip, in the count and as checked in the dialog.
    /// </summary>
    async Task AddClient(string clientId)
    {
        _isProcessing = true;
        _errorMessage = null;
        _successMessage = null;

        try
        {
            await Sender.Send(new MelneVex.Identity.Application.AccessGroups.Commands.AddClientToAccessGroupCommand(AccessGroupId, clientId));
            // The toast names the client by display name when _clientNames knows it, and otherwise
            // by the raw id.
            var clientName = _clientNames.GetValueOrDefault(clientId, clientId);
            await ToastService.ShowSuccessAsync(Loc["ClientAddedToast"], Loc.Format("ClientAddedMsg", clientName));
            // The reload is what moves the checkbox: its Value is bound to the loaded client list,
            // not to the click that fired this method.
            await LoadAccessGroup();
        }
        catch (Exception ex)
        {
            // On failure the message appears both in the page alert and in an error toast. The
            // group is not reloaded, so the view keeps its previous state.
            _errorMessage = Loc.Format("ErrorAddingClient", ex.Message);
            await ToastService.ShowErrorAsync(Loc["Error"], ex.Message);
        }
        finally
        {
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Asks for confirmation before anything changes. It is reached from a dialog checkbox and from
    /// the close icon on a client chip. The name is resolved first so the prompt and the toast both
    /// use the display name when it is known.
    /// </summary>
    async Task RemoveClient(string clientId)
    {
        var clientName = _clientNames.GetValueOrDefault(clientId, clientId);
        // Passing null as the no-button text leaves only the Remove and Cancel choices.
        var confirmed = await DialogService.ShowMessageBox(
            Loc["RemoveClient"],
            Loc.Format("RemoveClientConfirm", clientName),
            Loc["Remove"],
            null,
            Loc["Cancel"]);

        // Any answer other than true, such as Cancel or dismissing the box, returns before any
        // flag or alert is touched, so the group and page state stay exactly as they were.
        if (confirmed != true) return;

        _isProcessing = true;
        _errorMessage = null;
        _successMessage = null;

        try
        {
            // Removal is sent by group id and client id. On success the same toast-then-reload
            // sequence as AddClient refreshes the chips and counts.
            await Sender.Send(new MelneVex.Identity.Application.AccessGroups.Commands.RemoveClientFromAccessGroupCommand(AccessGroupId, clientId));
            await ToastService.ShowSuccessAsync(Loc["ClientRemovedToast"], Loc.Format("ClientRemovedMsg", clientName));
            await LoadAccessGroup();
        }
        catch (Exception ex)
        {
            // The log entry carries the exception type and message as structured fields, along
            // with the exception itself, before the error is shown to the user.
            Logger.LogError(ex, "[AccessGroups.Details] RemoveClient: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = Loc.Format("ErrorRemovingClient", ex.Message);
            await ToastService.ShowErrorAsync(Loc["Error"], ex.Message);
        }
        finally
        {
            _isProcessing = false;
        }
    }

    // ===== User Selection Modal =====

    async Task ShowAddUserModal()
    {
        // Same pattern as the client pick list: the processing flag disables the add controls
        // during the load, and the search term starts empty on each open.
        _isProcessing = true;
        _userSearchTerm = "";
        try
        {
            // Sends ListUsersQuery with the fixed arguments 1 and 1000. The dialog offers only the
            // items this single call returns.
            var result = await Sender.Send(new MelneVex.Identity.Application.Users.Queries.ListUsers.ListUsersQuery(1, 1000));
            // Copies each item's id, email, names and active flag into UserInfo rows. The list is
            // replaced on every open, so it reflects users as they were when the dialog was
            // opened.
            _availableUsers = result.Items.Select(u => new UserInfo
            {
                Id = u.Id,
                Email = u.Email,
                FirstName = u.FirstName,
                LastName = u.LastName,
                IsActive = u.IsActive
            }).ToList();
            // Set only after _availableUsers is filled, so the dialog never opens over an empty or
            // stale list from this call.
            _showAddUserModal = true;
        }
        catch (Exception ex)
        {
            _errorMessage = Loc.Format("ErrorLoadingUsers", ex.Message);
        }
        finally
        {
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Matches on the email or on the name joined as "First Last", both ignoring case. A null name
    /// part becomes empty in the interpolation, so a user with only a last name "Lee" is matched
    /// against " Lee". Searching "ann lee" matches the first name "Ann" and last name "Lee" across
    /// the joining space.
    /// </summary>
    IEnumerable<UserInfo> FilteredAvailableUsers =>
        (_availableUsers ?? Enumerable.Empty<UserInfo>())
            .Where(u => string.IsNullOrEmpty(_userSearchTerm) ||
                        u.Email.Contains(_userSearchTerm, StringComparison.OrdinalIgnoreCase) ||
                        $"{u.FirstName} {u.LastName}".Contains(_userSearchTerm, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Membership is checked by user id against the loaded members, and a command is sent only when
    /// the checkbox state differs. Removal passes the email so the confirmation can name the user.
    /// </summary>
    async Task ToggleUser(UserInfo user, bool isChecked)
    {
        var isCurrentlyAssigned = _users?.Any(u => u.Id == user.Id) ?? false;
        if (isChecked && !isCurrentlyAssigned)
            await AddUserToGroup(user.Id);
        else if (!isChecked && isCurrentlyAssigned)
            await RemoveUserFromGroup(user.Id, user.Email);
    }

    /// <summary>
    /// Follows the AddClient sequence: clear alerts, send, toast, reload. The success toast is a
    /// fixed message with no user name in it.
    /// </summary>
    async Task AddUserToGroup(Guid userId)
    {
        _isProcessing = true;
        _errorMessage = null;
        _successMessage = null;

        try
        {
            // The command takes the user id first and the group id second, the reverse of the
            // order used by the client commands.
            await Sender.Send(new MelneVex.Identity.Application.AccessGroups.Commands.AssignUserToAccessGroupCommand(userId, AccessGroupId));
            await ToastService.ShowSuccessAsync(Loc["UserAddedToast"], Loc["UserAddedMsg"]);
            await LoadAccessGroup();
        }
        catch (Exception ex)
        {
            _errorMessage = Loc.Format("ErrorAddingUser", ex.Message);
            await ToastService.ShowErrorAsync(Loc["Error"], ex.Message);
        }
        finally
        {
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Confirms first, then removes the user. The email serves only as display text in the prompt
    /// and toast; the command itself uses the id.
    /// </summary>
    async Task RemoveUserFromGroup(Guid userId, string email)
    {
        var confirmed = await DialogService.ShowMessageBox(
            Loc["RemoveUser"],
            Loc.Format("RemoveUserConfirm", email),
            Loc["Remove"],
            null,
            Loc["Cancel"]);

        // Anything but an explicit true ends the call with no command sent and no flags changed.
        if (confirmed != true) return;

        _isProcessing = true;
        _errorMessage = null;
        _successMessage = null;

        try
        {
            await Sender.Send(new MelneVex.Identity.Application.AccessGroups.Commands.RemoveUserFromAccessGroupCommand(userId, AccessGroupId));
            await ToastService.ShowSuccessAsync(Loc["UserRemovedToast"], Loc.Format("UserRemovedMsg", email));
            // The reload drops the member from the table and the count, and unchecks the matching
            // row in the user dialog.
            await LoadAccessGroup();
        }
        catch (Exception ex)
        {
            _errorMessage = Loc.Format("ErrorRemovingUser", ex.Message);
            await ToastService.ShowErrorAsync(Loc["Error"], ex.Message);
        }
        finally
        {
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Shows the ConfirmDialog component, with a message naming the group, at large and full width.
    /// It waits for that dialog to close and deletes only on an explicit confirm.
    /// </summary>
    async Task DeleteGroup()
    {
        var dialogParameters = new DialogParameters
        {
            ["Message"] = Loc.Format("DeleteAccessGroupConfirm", _name),
            ["ConfirmText"] = Loc["Delete"]
        };

        var dialog = await DialogService.ShowAsync<BradeTro.Web.Components.Dialogs.ConfirmDialog>(
            Loc["DeleteAccessGroupTitle"], dialogParameters,
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });

        var result = await dialog.Result;
        // Continues only when a result exists and Canceled is false. A null result or a true
        // Canceled both return here before _isDeleting is touched.
        if (result?.Canceled != false) return;

        // _isDeleting disables the delete button for as long as the command runs, so the button
        // cannot start a second delete.
        _isDeleting = true;
        _errorMessage = null;

        try
        {
            await Sender.Send(new MelneVex.Identity.Application.AccessGroups.Commands.DeleteAccessGroupCommand(AccessGroupId));
            await ToastService.ShowSuccessAsync(Loc["AccessGroupDeletedToast"], Loc.Format("AccessGroupDeletedMsg", _name));
            // The success toast is raised before leaving for the list page. forceLoad is false, so
            // the move happens inside the running app without a full page reload, and the finally
            // block still resets _isDeleting.
            Navigation.NavigateTo("/admin/access-groups", false);
        }
        catch (Exception ex)
        {
            // On failure the user stays on the page, and the error appears in the page alert, in a
            // toast and in the log.
            Logger.LogError(ex, "[AccessGroups.Details] DeleteGroup: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = Loc.Format("ErrorDeletingAccessGroup", ex.Message);
            await ToastService.ShowErrorAsync(Loc["Error"], ex.Message);
        }
        finally
        {
            _isDeleting = false;
        }
    }

    // ===== Markup =====

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tab title is the group name followed by a fixed suffix. Sequence numbers start at 0
        // here, and each helper takes its own hundred range (overview 100s, clients 200s, members
        // 300s, danger zone 400s, dialogs 500s and 600s). This keeps the numbers distinct and
        // stable, so Blazor's diffing can match frames between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _name ?? Loc["AccessGroup"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        // The header row is drawn in every state, including loading and not found, so the back
        // button and breadcrumbs are always there.
        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(7, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(10);
            header.AddComponentParameter(11, "Row", true);
            header.AddComponentParameter(12, "AlignItems", AlignItems.Center);
            header.AddComponentParameter(13, "Spacing", 2);
            header.AddAttribute(14, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIconButton>(15);
                row.AddComponentParameter(16, "Icon", Icons.Material.Filled.ArrowBack);
                // BackHref is evaluated afresh on each render from the current ReturnUrl.
                row.AddComponentParameter(17, "Href", BackHref);
                row.AddComponentParameter(18, "Title", Loc["Back"]);
                row.CloseComponent();

                row.OpenComponent<MudBreadcrumbs>(19);
                row.AddComponentParameter(20, "Items", _breadcrumbs);
                row.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // Exactly one of three bodies renders: the spinner while loading, the warning when the
        // group was not found, and the full page otherwise.
        if (_loading)
        {
            builder.OpenComponent<MudStack>(21);
            builder.AddComponentParameter(22, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(23, "Class", "my-8");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudProgressCircular>(25);
                stack.AddComponentParameter(26, "Indeterminate", true);
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_notFound)
        {
            builder.OpenComponent<MudAlert>(27);
            builder.AddComponentParameter(28, "Severity", Severity.Warning);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(alert => alert.AddContent(30, Loc["AccessGroupNotFound"])));
            builder.CloseComponent();
        }
        else
        {
            // The error alert stays until the next add, remove or delete clears _errorMessage.
            // Opening a pick list does not clear it.
            if (_errorMessage != null)
            {
                builder.OpenComponent<MudAlert>(31);
                builder.AddComponentParameter(32, "Severity", Severity.Error);
                builder.AddComponentParameter(33, "Class", "mb-4");
                builder.AddAttribute(34, "ChildContent", (RenderFragment)(alert => alert.AddContent(35, _errorMessage)));
                builder.CloseComponent();
            }

            if (_successMessage != null)
            {
                builder.OpenComponent<MudAlert>(36);
                builder.AddComponentParameter(37, "Severity", Severity.Success);
                builder.AddComponentParameter(38, "Class", "mb-4");
                builder.AddComponentParameter(39, "OnClose", "() => _successMessage = null");
                builder.AddAttribute(40, "ChildContent", (RenderFragment)(alert => alert.AddContent(41, _successMessage)));
                builder.CloseComponent();
            }

            // MudGrid uses twelve columns. Each item spans the full width on extra-small screens,
            // and from medium width up the overview takes 4 columns and the clients and members
            // column takes 8.
            builder.OpenComponent<MudGrid>(42);
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(44);
                grid.AddComponentParameter(45, "xs", 12);
                grid.AddComponentParameter(46, "md", 4);
                grid.AddAttribute(47, "ChildContent", (RenderFragment)RenderOverviewColumn);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(48);
                grid.AddComponentParameter(49, "xs", 12);
                grid.AddComponentParameter(50, "md", 8);
                grid.AddAttribute(51, "ChildContent", (RenderFragment)(column =>
                {
                    RenderClientsCard(column);
                    RenderMembersCard(column);
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();

            // The danger zone is drawn only when a group has loaded, so delete can never be
            // offered for a group that was not found.
            RenderDangerZone(builder);
        }

        // Both dialogs stay in the tree in every state, outside the loading branches. Their
        // Visible flags alone decide whether they show.
        RenderAddClientDialog(builder);
        RenderAddUserDialog(builder);
    }

    /// <summary>
    /// Draws two cards. The first shows a group icon, the name, and either the description or a
    /// localized no-description text. The second is a table of dates and counts.
    /// </summary>
    void RenderOverviewColumn(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(100);
        builder.AddComponentParameter(101, "Elevation", 2);
        builder.AddComponentParameter(102, "Class", "mb-4");
        builder.AddAttribute(103, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardContent>(104);
            card.AddAttribute(105, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudStack>(106);
                content.AddComponentParameter(107, "AlignItems", AlignItems.Center);
                content.AddComponentParameter(108, "Spacing", 2);
                content.AddAttribute(109, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudAvatar>(110);
                    stack.AddComponentParameter(111, "Color", Color.Success);
                    stack.AddComponentParameter(112, "Variant", Variant.Outlined);
                    stack.AddComponentParameter(113, "Size", Size.Large);
                    stack.AddComponentParameter(114, "Style", "width:80px;height:80px;font-size:2rem;");
                    stack.AddAttribute(115, "ChildContent", (RenderFragment)(avatar =>
                    {
                        avatar.OpenComponent<MudIcon>(116);
                        avatar.AddComponentParameter(117, "Icon", Icons.Material.Filled.Group);
                        avatar.AddComponentParameter(118, "Size", Size.Large);
                        avatar.CloseComponent();
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(119);
                    stack.AddComponentParameter(120, "Typo", Typo.h5);
                    stack.AddAttribute(121, "ChildContent", (RenderFragment)(text => text.AddContent(122, _name)));
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(123);
                    stack.AddComponentParameter(124, "Typo", Typo.body2);
                    stack.AddComponentParameter(125, "Align", Align.Center);
                    stack.AddAttribute(126, "ChildContent", (RenderFragment)(text => text.AddContent(127, _description ?? Loc["NoDescription"])));
                    stack.CloseComponent();
                }));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudCard>(128);
        builder.AddComponentParameter(129, "Elevation", 2);
        builder.AddAttribute(130, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(131);
            card.AddAttribute(132, "CardHeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(133);
                header.AddComponentParameter(134, "Typo", Typo.h6);
                header.AddAttribute(135, "ChildContent", (RenderFragment)(text => text.AddContent(136, Loc["Details"])));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(137);
            card.AddAttribute(138, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudSimpleTable>(139);
                content.AddComponentParameter(140, "Dense", true);
                content.AddComponentParameter(141, "Hover", true);
                content.AddAttribute(142, "ChildContent", (RenderFragment)(table =>
                {
                    table.OpenElement(143, "tbody");

                    table.OpenElement(144, "tr");
                    table.OpenElement(145, "td");
                    table.AddAttribute(146, "style", "width:40%");
                    table.AddContent(147, Loc["CreatedAt"]);
                    table.CloseElement();
                    table.OpenElement(148, "td");
                    // The DateTimeOffset is written as year-month-day and 24-hour hours:minutes,
                    // in the offset stored in the value, with no conversion to the viewer's time
                    // zone.
                    table.AddContent(149, _createdAt.ToString("yyyy-MM-dd HH:mm"));
                    table.CloseElement();
                    table.CloseElement();

                    // The updated row appears only when the group has an update time; otherwise
                    // the table goes straight from created to the counts.
                    if (_updatedAt.HasValue)
                    {
                        table.OpenElement(150, "tr");
                        table.OpenElement(151, "td");
                        table.AddContent(152, Loc["UpdatedAt"]);
                        table.CloseElement();
                        table.OpenElement(153, "td");
                        table.AddContent(154, _updatedAt.Value.ToString("yyyy-MM-dd HH:mm"));
                        table.CloseElement();
                        table.CloseElement();
                    }

                    table.OpenElement(155, "tr");
                    table.OpenElement(156, "td");
                    table.AddContent(157, Loc["AllowedClients"]);
                    table.CloseElement();
                    table.OpenElement(158, "td");
                    table.OpenComponent<MudChip<string>>(159);
                    table.AddComponentParameter(160, "Color", Color.Success);
                    table.AddComponentParameter(161, "Size", Size.Small);
                    // The count falls back to 0 when the loaded client list is null.
                    table.AddAttribute(162, "ChildContent", (RenderFragment)(chip => chip.AddContent(163, _allowedClients?.Count ?? 0)));
                    table.CloseComponent();
                    table.CloseElement();
                    table.CloseElement();

                    table.OpenElement(164, "tr");
                    table.OpenElement(165, "td");
                    table.AddContent(166, Loc["Members"]);
                    table.CloseElement();
                    table.OpenElement(167, "td");
                    table.OpenComponent<MudChip<string>>(168);
                    table.AddComponentParameter(169, "Color", Color.Info);
                    table.AddComponentParameter(170, "Size", Size.Small);
                    table.AddAttribute(171, "ChildContent", (RenderFragment)(chip => chip.AddContent(172, _users?.Count ?? 0)));
                    table.CloseComponent();
                    table.CloseElement();
                    table.CloseElement();

                    table.CloseElement();
                }));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The header's Add button is disabled while _isProcessing is set. The body shows either one
    /// closable chip per allowed client, or a warning followed by a second Add button.
    /// </summary>
    void RenderClientsCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(200);
        builder.AddComponentParameter(201, "Elevation", 2);
        builder.AddComponentParameter(202, "Class", "mb-4");
        builder.AddAttribute(203, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(204);
            card.AddAttribute(205, "CardHeaderAvatar", (RenderFragment)(avatarSlot =>
            {
                avatarSlot.OpenComponent<MudAvatar>(206);
                avatarSlot.AddComponentParameter(207, "Color", Color.Primary);
                avatarSlot.AddComponentParameter(208, "Variant", Variant.Outlined);
                avatarSlot.AddAttribute(209, "ChildContent", (RenderFragment)(avatar =>
                {
                    avatar.OpenComponent<MudIcon>(210);
                    avatar.AddComponentParameter(211, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/></g><g><g><g><path d=\"M20,18c1.1,0,2-0.9,2-2V6c0-1.1-0.9-2-2-2H4C2.9,4,2,4.9,2,6v10c0,1.1,0.9,2,2,2H0v2h24v-2H20z M4,6h16v10H4V6z\"/></g></g></g>");
                    avatar.CloseComponent();
                }));
                avatarSlot.CloseComponent();
            }));
            card.AddAttribute(212, "CardHeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(213);
                header.AddComponentParameter(214, "Typo", Typo.h6);
                header.AddAttribute(215, "ChildContent", (RenderFragment)(text => text.AddContent(216, Loc["AllowedClients"])));
                header.CloseComponent();
            }));
            card.AddAttribute(217, "CardHeaderActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(218);
                actions.AddComponentParameter(219, "Variant", Variant.Outlined);
                actions.AddComponentParameter(220, "Color", Color.Primary);
                actions.AddComponentParameter(221, "Size", Size.Small);
                actions.AddComponentParameter(222, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddClientModal));
                actions.AddComponentParameter(223, "Disabled", _isProcessing);
                actions.AddComponentParameter(224, "StartIcon", Icons.Material.Filled.Add);
                actions.AddAttribute(225, "ChildContent", (RenderFragment)(text => text.AddContent(226, Loc["AddClient"])));
                actions.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(227);
            card.AddAttribute(228, "ChildContent", (RenderFragment)(content =>
            {
                // A null list and an empty list both take the warning branch.
                if (_allowedClients != null && _allowedClients.Any())
                {
                    content.OpenComponent<MudStack>(229);
                    content.AddComponentParameter(230, "Row", true);
                    content.AddComponentParameter(231, "Spacing", 1);
                    content.AddComponentParameter(232, "Style", "flex-wrap: wrap; gap: 8px;");
                    content.AddAttribute(233, "ChildContent", (RenderFragment)(chips =>
                    {
                        foreach (var clientId in _allowedClients)
                        {
                            // The label comes from _clientNames, so before the pick list has
                            // loaded once, each chip shows its raw client id.
                            var clientName = _clientNames.GetValueOrDefault(clientId, clientId);
                            // Every chip reuses the same sequence numbers. That is expected inside
                            // a loop, where Blazor matches repeated frames by their order.
                            chips.OpenComponent<MudChip<string>>(234);
                            chips.AddComponentParameter(235, "Color", Color.Success);
                            chips.AddComponentParameter(236, "Size", Size.Small);
                            // The lambda captures this iteration's clientId, because foreach gives
                            // each iteration its own variable. Closing a chip therefore removes
                            // that client, after the same confirmation as unchecking it in the
                            // dialog.
                            chips.AddComponentParameter(237, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () => RemoveClient(clientId)));
                            chips.AddComponentParameter(238, "CloseIcon", Icons.Material.Filled.Close);
                            chips.AddAttribute(239, "ChildContent", (RenderFragment)(chip => chip.AddContent(240, clientName)));
                            chips.CloseComponent();
                        }
                    }));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudAlert>(241);
                    content.AddComponentParameter(242, "Severity", Severity.Warning);
                    content.AddComponentParameter(243, "Dense", true);
                    content.AddAttribute(244, "ChildContent", (RenderFragment)(alert => alert.AddContent(245, Loc["NoClientsAssignedWarning"])));
                    content.CloseComponent();

                    content.OpenComponent<MudButton>(246);
                    content.AddComponentParameter(247, "Variant", Variant.Outlined);
                    content.AddComponentParameter(248, "Color", Color.Primary);
                    content.AddComponentParameter(249, "Size", Size.Small);
                    content.AddComponentParameter(250, "Class", "mt-3");
                    content.AddComponentParameter(251, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddClientModal));
                    content.AddComponentParameter(252, "StartIcon", Icons.Material.Filled.Add);
                    content.AddAttribute(253, "ChildContent", (RenderFragment)(text => text.AddContent(254, Loc["AddClient"])));
                    content.CloseComponent();
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The header shows the member count and an Add button disabled during processing. The body is
    /// a table of members, or a no-members text with a second Add button.
    /// </summary>
    void RenderMembersCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(300);
        builder.AddComponentParameter(301, "Elevation", 2);
        builder.AddAttribute(302, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(303);
            card.AddAttribute(304, "CardHeaderAvatar", (RenderFragment)(avatarSlot =>
            {
                avatarSlot.OpenComponent<MudAvatar>(305);
                avatarSlot.AddComponentParameter(306, "Color", Color.Primary);
                avatarSlot.AddComponentParameter(307, "Variant", Variant.Outlined);
                avatarSlot.AddAttribute(308, "ChildContent", (RenderFragment)(avatar =>
                {
                    avatar.OpenComponent<MudIcon>(309);
                    avatar.AddComponentParameter(310, "Icon", Icons.Material.Filled.Group);
                    avatar.CloseComponent();
                }));
                avatarSlot.CloseComponent();
            }));
            card.AddAttribute(311, "CardHeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(312);
                header.AddComponentParameter(313, "Typo", Typo.h6);
                header.AddAttribute(314, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(315, Loc["Members"]);
                    text.AddContent(316, " (");
                    // The count falls back to 0 when the loaded member list is null.
                    text.AddContent(317, _users?.Count ?? 0);
                    text.AddContent(318, ")");
                }));
                header.CloseComponent();
            }));
            card.AddAttribute(319, "CardHeaderActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(320);
                actions.AddComponentParameter(321, "Variant", Variant.Outlined);
                actions.AddComponentParameter(322, "Color", Color.Primary);
                actions.AddComponentParameter(323, "Size", Size.Small);
                actions.AddComponentParameter(324, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddUserModal));
                actions.AddComponentParameter(325, "Disabled", _isProcessing);
                actions.AddComponentParameter(326, "StartIcon", Icons.Material.Filled.Add);
                actions.AddAttribute(327, "ChildContent", (RenderFragment)(text => text.AddContent(328, Loc["AddUser"])));
                actions.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(329);
            card.AddAttribute(330, "ChildContent", (RenderFragment)(content =>
            {
                if (_users != null && _users.Any())
                {
                    // The table is bound to the loaded list. Each reload assigns a new list, and
                    // the table picks it up on the next render.
                    content.OpenComponent<MudTable<AccessGroupUserDto>>(331);
                    content.AddComponentParameter(332, "Items", _users);
                    content.AddComponentParameter(333, "Dense", true);
                    content.AddComponentParameter(334, "Hover", true);
                    content.AddComponentParameter(335, "Elevation", 0);
                    content.AddAttribute(336, "HeaderContent", (RenderFragment)(head =>
                    {
                        head.OpenComponent<MudTh>(337);
                        head.AddAttribute(338, "ChildContent", (RenderFragment)(th => th.AddContent(339, Loc["Name"])));
                        head.CloseComponent();

                        head.OpenComponent<MudTh>(340);
                        head.AddAttribute(341, "ChildContent", (RenderFragment)(th => th.AddContent(342, Loc["Email"])));
                        head.CloseComponent();

                        head.OpenComponent<MudTh>(343);
                        head.AddAttribute(344, "ChildContent", (RenderFragment)(th => th.AddContent(345, Loc["Status"])));
                        head.CloseComponent();

                        head.OpenComponent<MudTh>(346);
                        head.AddComponentParameter(347, "Style", "width:80px;");
                        head.AddAttribute(348, "ChildContent", (RenderFragment)(th => th.AddContent(349, Loc["Actions"])));
                        head.CloseComponent();
                    }));
                    // RowTemplate is a RenderFragment<T>: the outer lambda receives one member and
                    // returns the fragment that draws that member's row.
                    content.AddAttribute(350, "RowTemplate", (RenderFragment<AccessGroupUserDto>)(member => row =>
                    {
                        row.OpenComponent<MudTd>(351);
                        row.AddAttribute(352, "ChildContent", (RenderFragment)(td =>
                        {
                            td.OpenComponent<MudLink>(353);
                            // The name links to the user's admin page by id. A null first or last
                            // name renders as nothing on its side of the single space.
                            td.AddComponentParameter(354, "Href", $"/admin/users/{member.Id}");
                            td.AddComponentParameter(355, "Color", Color.Primary);
                            td.AddComponentParameter(356, "Underline", Underline.Hover);
                            td.AddAttribute(357, "ChildContent", (RenderFragment)(link =>
                            {
                                link.AddContent(358, member.FirstName);
                                link.AddContent(359, " ");
                                link.AddContent(360, member.LastName);
                            }));
                            td.CloseComponent();
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(361);
                        row.AddAttribute(362, "ChildContent", (RenderFragment)(td => td.AddContent(363, member.Email)));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(364);
                        row.AddAttribute(365, "ChildContent", (RenderFragment)(td =>
                        {
                            // Active members get a success-coloured chip, and inactive ones a
                            // plain chip with the default colour.
                            if (member.IsActive)
                            {
                                td.OpenComponent<MudChip<string>>(366);
                                td.AddComponentParameter(367, "Color", Color.Success);
                                td.AddComponentParameter(368, "Size", Size.Small);
                                td.AddAttribute(369, "ChildContent", (RenderFragment)(chip => chip.AddContent(370, Loc["Active"])));
                                td.CloseComponent();
                            }
                            else
                            {
                                td.OpenComponent<MudChip<string>>(371);
                                td.AddComponentParameter(372, "Size", Size.Small);
                                td.AddAttribute(373, "ChildContent", (RenderFragment)(chip => chip.AddContent(374, Loc["Inactive"])));
                                td.CloseComponent();
                            }
                        }));
                        row.CloseComponent();

                        row.OpenComponent<MudTd>(375);
                        row.AddAttribute(376, "ChildContent", (RenderFragment)(td =>
                        {
                            td.OpenComponent<MudIconButton>(377);
                            td.AddComponentParameter(378, "Icon", Icons.Material.Filled.Close);
                            td.AddComponentParameter(379, "Size", Size.Small);
                            td.AddComponentParameter(380, "Color", Color.Error);
                            // Passes this row's id and email, so removal goes through the same
                            // confirmation as unchecking the user in the dialog.
                            td.AddComponentParameter(381, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveUserFromGroup(member.Id, member.Email)));
                            td.AddComponentParameter(382, "Title", Loc["RemoveFromGroup"]);
                            td.CloseComponent();
                        }));
                        row.CloseComponent();
                    }));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudText>(383);
                    content.AddAttribute(384, "ChildContent", (RenderFragment)(text => text.AddContent(385, Loc["NoMembersInGroup"])));
                    content.CloseComponent();

                    content.OpenComponent<MudButton>(386);
                    content.AddComponentParameter(387, "Variant", Variant.Outlined);
                    content.AddComponentParameter(388, "Color", Color.Primary);
                    content.AddComponentParameter(389, "Size", Size.Small);
                    content.AddComponentParameter(390, "Class", "mt-3");
                    content.AddComponentParameter(391, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddUserModal));
                    content.AddComponentParameter(392, "StartIcon", Icons.Material.Filled.Add);
                    content.AddAttribute(393, "ChildContent", (RenderFragment)(text => text.AddContent(394, Loc["AddUser"])));
                    content.CloseComponent();
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A separate panel with a border coloured from MudBlazor's error palette variable. It holds an
    /// icon, a title, a help caption and the delete button.
    /// </summary>
    void RenderDangerZone(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(400);
        builder.AddComponentParameter(401, "Class", "pa-3 mt-4");
        builder.AddComponentParameter(402, "Style", "border:1px solid var(--mud-palette-error);");
        builder.AddAttribute(403, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(404);
            paper.AddComponentParameter(405, "Row", true);
            paper.AddComponentParameter(406, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(407, "Spacing", 2);
            paper.AddComponentParameter(408, "Class", "mb-1");
            paper.AddAttribute(409, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudIcon>(410);
                title.AddComponentParameter(411, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M12,5.99L19.53,19H4.47L12,5.99 M12,2L1,21h22L12,2L12,2z\"/><polygon points=\"13,16 11,16 11,18 13,18\"/><polygon points=\"13,10 11,10 11,15 13,15\"/></g></g></g>");
                title.AddComponentParameter(412, "Color", Color.Error);
                title.AddComponentParameter(413, "Size", Size.Small);
                title.CloseComponent();

                title.OpenComponent<MudText>(414);
                title.AddComponentParameter(415, "Typo", Typo.subtitle2);
                title.AddComponentParameter(416, "Color", Color.Error);
                title.AddAttribute(417, "ChildContent", (RenderFragment)(text => text.AddContent(418, Loc["DangerZone"])));
                title.CloseComponent();
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(419);
            paper.AddComponentParameter(420, "Typo", Typo.caption);
            paper.AddComponentParameter(421, "Color", Color.Secondary);
            paper.AddComponentParameter(422, "Class", "mb-3");
            paper.AddAttribute(423, "ChildContent", (RenderFragment)(text => text.AddContent(424, Loc["AccessGroupDeleteDangerHelp"])));
            paper.CloseComponent();

            paper.OpenComponent<MudButton>(425);
            paper.AddComponentParameter(426, "Variant", Variant.Filled);
            paper.AddComponentParameter(427, "Color", Color.Error);
            paper.AddComponentParameter(428, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteGroup));
            // Disabled only while the delete command is in flight.
            paper.AddComponentParameter(429, "Disabled", _isDeleting);
            paper.AddComponentParameter(430, "StartIcon", Icons.Material.Filled.Delete);
            paper.AddAttribute(431, "ChildContent", (RenderFragment)(text => text.AddContent(432, Loc["DeleteAccessGroup"])));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The dialog is declared inline rather than opened through DialogService. Visible and
    /// VisibleChanged form a two-way binding: when the dialog changes its own visibility, the
    /// callback writes the new state back to _showAddClientModal, so the next render does not
    /// reopen it.
    /// </summary>
    void RenderAddClientDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(500);
        // Both pick dialogs share _dialogOptions, which gives full width up to the ExtraExtraLarge
        // maximum.
        builder.AddComponentParameter(501, "Options", _dialogOptions);
        builder.AddComponentParameter(502, "Visible", _showAddClientModal);
        builder.AddComponentParameter(503, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => { _showAddClientModal = visible; }));
        builder.AddAttribute(504, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(505);
            title.AddComponentParameter(506, "Typo", Typo.h6);
            title.AddAttribute(507, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(508, Loc["AddClientTo"]);
                text.AddContent(509, " ");
                text.AddContent(510, _name);
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(511, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(512);
            content.AddComponentParameter(513, "Placeholder", Loc["SearchClients"]);
            content.AddComponentParameter(514, "Variant", Variant.Outlined);
            content.AddComponentParameter(515, "Class", "mb-3");
            content.AddComponentParameter(516, "Adornment", Adornment.Start);
            content.AddComponentParameter(517, "AdornmentIcon", Icons.Material.Filled.Search);
            // Immediate makes ValueChanged fire on each keystroke instead of on blur, so the list
            // below filters while the user types.
            content.AddComponentParameter(518, "Immediate", true);
            content.AddComponentParameter(519, "Value", _clientSearchTerm);
            // Storing the term is enough: the event callback re-renders this component, which
            // reads FilteredAvailableClients again with the new term.
            content.AddComponentParameter(520, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _clientSearchTerm = value; }));
            content.CloseComponent();

            // The spinner stands in whenever _availableClients is null.
            if (_availableClients == null)
            {
                content.OpenComponent<MudStack>(521);
                content.AddComponentParameter(522, "AlignItems", AlignItems.Center);
                content.AddAttribute(523, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudProgressCircular>(524);
                    stack.AddComponentParameter(525, "Indeterminate", true);
                    stack.AddComponentParameter(526, "Size", Size.Small);
                    stack.CloseComponent();
                }));
                content.CloseComponent();
            }
            else if (!FilteredAvailableClients.Any())
            {
                content.OpenComponent<MudText>(527);
                content.AddAttribute(528, "ChildContent", (RenderFragment)(text => text.AddContent(529, Loc["NoClientsFound"])));
                content.CloseComponent();
            }
            else
            {
                foreach (var client in FilteredAvailableClients)
                {
                    // The client is tested against the loaded ids ignoring case. The result sets
                    // both the checkbox value and the Assigned chip.
                    var isAssigned = _allowedClients?.Any(x => x.Equals(client.ClientId, StringComparison.OrdinalIgnoreCase)) ?? false;

                    content.OpenComponent<MudStack>(530);
                    content.AddComponentParameter(531, "Row", true);
                    content.AddComponentParameter(532, "AlignItems", AlignItems.Center);
                    content.AddComponentParameter(533, "Class", "pa-2");
                    content.AddComponentParameter(534, "Style", "border-bottom: 1px solid var(--mud-palette-divider)");
                    content.AddAttribute(535, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<MudCheckBox<bool>>(536);
                        row.AddComponentParameter(537, "Value", isAssigned);
                        // The lambda captures this iteration's option, so a click toggles the
                        // client shown on its own row.
                        row.AddComponentParameter(538, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => ToggleClient(client.ClientId, v)));
                        // Disabled during any command or list load, so only one toggle can run at
                        // a time.
                        row.AddComponentParameter(539, "Disabled", _isProcessing);
                        row.CloseComponent();

                        row.OpenComponent<MudStack>(540);
                        row.AddComponentParameter(541, "Spacing", 0);
                        row.AddComponentParameter(542, "Style", "flex-grow:1");
                        row.AddAttribute(543, "ChildContent", (RenderFragment)(info =>
                        {
                            info.OpenComponent<MudStack>(544);
                            info.AddComponentParameter(545, "Row", true);
                            info.AddComponentParameter(546, "AlignItems", AlignItems.Center);
                            info.AddComponentParameter(547, "Spacing", 1);
                            info.AddAttribute(548, "ChildContent", (RenderFragment)(line =>
                            {
                                line.OpenComponent<MudText>(549);
                                line.AddComponentParameter(550, "Style", "font-weight:bold");
                                line.AddAttribute(551, "ChildContent", (RenderFragment)(text => text.AddContent(552, client.DisplayName)));
                                line.CloseComponent();

                                if (isAssigned)
                                {
                                    line.OpenComponent<MudChip<string>>(553);
                                    line.AddComponentParameter(554, "Color", Color.Success);
                                    line.AddComponentParameter(555, "Size", Size.Small);
                                    line.AddAttribute(556, "ChildContent", (RenderFragment)(chip => chip.AddContent(557, Loc["Assigned"])));
                                    line.CloseComponent();
                                }
                            }));
                            info.CloseComponent();

                            info.OpenComponent<MudText>(558);
                            info.AddComponentParameter(559, "Typo", Typo.caption);
                            info.AddComponentParameter(560, "Color", Color.Default);
                            info.AddAttribute(561, "ChildContent", (RenderFragment)(text => text.AddContent(562, client.ClientId)));
                            info.CloseComponent();
                        }));
                        row.CloseComponent();
                    }));
                    content.CloseComponent();
                }
            }
        }));
        builder.AddAttribute(563, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(564);
            // Close only hides the dialog. The loaded options and the search term stay until the
            // next open replaces the options and resets the term.
            actions.AddComponentParameter(565, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAddClientModal = false; }));
            actions.AddAttribute(566, "ChildContent", (RenderFragment)(text => text.AddContent(567, Loc["Close"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Same structure as the client dialog, with members matched by user id and each row labelled
    /// by name and email.
    /// </summary>
    void RenderAddUserDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(600);
        builder.AddComponentParameter(601, "Options", _dialogOptions);
        builder.AddComponentParameter(602, "Visible", _showAddUserModal);
        builder.AddComponentParameter(603, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => { _showAddUserModal = visible; }));
        builder.AddAttribute(604, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(605);
            title.AddComponentParameter(606, "Typo", Typo.h6);
            title.AddAttribute(607, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(608, Loc["AddUserTo"]);
                text.AddContent(609, " ");
                text.AddContent(610, _name);
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(611, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(612);
            content.AddComponentParameter(613, "Placeholder", Loc["SearchUsersPlaceholder"]);
            content.AddComponentParameter(614, "Variant", Variant.Outlined);
            content.AddComponentParameter(615, "Class", "mb-3");
            content.AddComponentParameter(616, "Adornment", Adornment.Start);
            content.AddComponentParameter(617, "AdornmentIcon", Icons.Material.Filled.Search);
            content.AddComponentParameter(618, "Immediate", true);
            content.AddComponentParameter(619, "Value", _userSearchTerm);
            // Each keystroke stores the term and re-renders, and FilteredAvailableUsers is
            // evaluated again.
            content.AddComponentParameter(620, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _userSearchTerm = value; }));
            content.CloseComponent();

            if (_availableUsers == null)
            {
                content.OpenComponent<MudStack>(621);
                content.AddComponentParameter(622, "AlignItems", AlignItems.Center);
                content.AddAttribute(623, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudProgressCircular>(624);
                    stack.AddComponentParameter(625, "Indeterminate", true);
                    stack.AddComponentParameter(626, "Size", Size.Small);
                    stack.CloseComponent();
                }));
                content.CloseComponent();
            }
            else if (!FilteredAvailableUsers.Any())
            {
                content.OpenComponent<MudText>(627);
                content.AddAttribute(628, "ChildContent", (RenderFragment)(text => text.AddContent(629, Loc["NoUsersFound"])));
                content.CloseComponent();
            }
            else
            {
                foreach (var user in FilteredAvailableUsers)
                {
                    // Membership is decided by Guid id against the loaded members, and it drives
                    // both the checkbox and the Member chip.
                    var isAssigned = _users?.Any(u => u.Id == user.Id) ?? false;

                    content.OpenComponent<MudStack>(630);
                    content.AddComponentParameter(631, "Row", true);
                    content.AddComponentParameter(632, "AlignItems", AlignItems.Center);
                    content.AddComponentParameter(633, "Class", "pa-2");
                    content.AddComponentParameter(634, "Style", "border-bottom: 1px solid var(--mud-palette-divider)");
                    content.AddAttribute(635, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<MudCheckBox<bool>>(636);
                        row.AddComponentParameter(637, "Value", isAssigned);
                        // Passes the whole row, so ToggleUser has both the id for the command and
                        // the email for the confirmation.
                        row.AddComponentParameter(638, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => ToggleUser(user, v)));
                        // Shares _isProcessing with the client dialog, so no user toggle can start
                        // while any other command or load runs.
                        row.AddComponentParameter(639, "Disabled", _isProcessing);
                        row.CloseComponent();

                        row.OpenComponent<MudStack>(640);
                        row.AddComponentParameter(641, "Spacing", 0);
                        row.AddComponentParameter(642, "Style", "flex-grow:1");
                        row.AddAttribute(643, "ChildContent", (RenderFragment)(info =>
                        {
                            info.OpenComponent<MudStack>(644);
                            info.AddComponentParameter(645, "Row", true);
                            info.AddComponentParameter(646, "AlignItems", AlignItems.Center);
                            info.AddComponentParameter(647, "Spacing", 1);
                            info.AddAttribute(648, "ChildContent", (RenderFragment)(line =>
                            {
                                line.OpenComponent<MudText>(649);
                                line.AddComponentParameter(650, "Style", "font-weight:bold");
                                line.AddAttribute(651, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(652, user.FirstName);
                                    text.AddContent(653, " ");
                                    text.AddContent(654, user.LastName);
                                }));
                                line.CloseComponent();

                                if (isAssigned)
                                {
                                    line.OpenComponent<MudChip<string>>(655);
                                    line.AddComponentParameter(656, "Color", Color.Success);
                                    line.AddComponentParameter(657, "Size", Size.Small);
                                    line.AddAttribute(658, "ChildContent", (RenderFragment)(chip => chip.AddContent(659, Loc["Member"])));
                                    line.CloseComponent();
                                }
                            }));
                            info.CloseComponent();

                            info.OpenComponent<MudText>(660);
                            info.AddComponentParameter(661, "Typo", Typo.caption);
                            info.AddComponentParameter(662, "Color", Color.Default);
                            info.AddAttribute(663, "ChildContent", (RenderFragment)(text => text.AddContent(664, user.Email)));
                            info.CloseComponent();
                        }));
                        row.CloseComponent();
                    }));
                    content.CloseComponent();
                }
            }
        }));
        builder.AddAttribute(665, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(666);
            // Hides the dialog and leaves the loaded user list in place until the next open
            // replaces it.
            actions.AddComponentParameter(667, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAddUserModal = false; }));
            actions.AddAttribute(668, "ChildContent", (RenderFragment)(text => text.AddContent(669, Loc["Close"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// These fields hold the group as last loaded by LoadAccessGroup; each load overwrites all of
    /// them together.
    /// </summary>
    string? _description;
    /// <summary>
    /// Client ids the group allows, as loaded. The clients card, the dialog checkboxes and the
    /// count all read from here.
    /// </summary>
    List<string>? _allowedClients;
    /// <summary>
    /// Members as loaded. Both the table and the user dialog's checkboxes read their state from
    /// this list.
    /// </summary>
    List<AccessGroupUserDto>? _users;
    /// <summary>
    /// Holds its default value until a load succeeds, and it is shown only after one has.
    /// </summary>
    DateTimeOffset _createdAt;
    DateTimeOffset? _updatedAt;
    /// <summary>
    /// Set when the query returns null. It switches the page body to the not-found warning.
    /// </summary>
    bool _notFound;
    /// <summary>
    /// True while a command or a pick-list load runs. It disables the checkboxes and the header add
    /// buttons.
    /// </summary>
    bool _isProcessing;
    /// <summary>
    /// True only while the delete command runs.
    /// </summary>
    bool _isDeleting;
    string? _errorMessage;
    string? _successMessage;
    bool _showAddClientModal;
    /// <summary>
    /// Null until the client pick list first loads, then replaced on every open.
    /// </summary>
    List<ClientOption>? _availableClients;
    bool _showAddUserModal;
    /// <summary>
    /// Null until the user pick list first loads, then replaced on every open.
    /// </summary>
    List<UserInfo>? _availableUsers;

    /// <summary>
    /// Starts empty, so the title, dialog headings and prompts have a string to show before the
    /// group loads.
    /// </summary>
    string _name = "";
    /// <summary>
    /// Starts true, so the first render, made while the initial query is pending, shows the
    /// spinner.
    /// </summary>
    bool _loading = true;
    /// <summary>
    /// Maps client id to display name. ShowAddClientModal fills it, and chips, prompts and toasts
    /// read it, falling back to the id when a key is missing.
    /// </summary>
    Dictionary<string, string> _clientNames = new();
    string _clientSearchTerm = "";
    string _userSearchTerm = "";
    DialogOptions _dialogOptions = new()
    {
        FullWidth = true,
        MaxWidth = MaxWidth.ExtraExtraLarge
    };

    /// <summary>
    /// OnInitializedAsync replaces this empty list with the three crumbs that LoadAccessGroup later
    /// indexes.
    /// </summary>
    List<MudBlazor.BreadcrumbItem> _breadcrumbs = new();

    /// <summary>
    /// One row of the client pick list. ClientId is the value sent in the commands and the key used
    /// in _clientNames.
    /// </summary>
    private class ClientOption
    {
        public string ClientId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// One row of the user pick list. Id is compared with the loaded members and sent in the
    /// commands, and Email names the user in the removal prompt.
    /// </summary>
    private class UserInfo
    {
        public Guid Id { get; set; }
        public string Email { get; set; } = string.Empty;
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public bool IsActive { get; set; }
    }
}
