/*
 * Code-behind for the role details page: on initialization it sends a role query through MediatR
 * and copies the result into private fields that the markup renders. A null result shows the
 * not-found state instead. The back link uses returnUrl only if it passes the local-path check.
 * The members link passes this page, with its own returnUrl, as its return target. Deleting asks
 * the browser for confirmation, sends a delete command, then goes to the role list or shows the
 * error on this page.
 */
using MelneVex.Identity.Application.Roles.Commands;
using MelneVex.Identity.Application.Roles.DTOs;
using MelneVex.Identity.Application.Roles.Queries.GetRoleById;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Identity;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Pages.Identity.Roles;

[Authorize(Policy = "RolesManage")]
[Route("/admin/roles/{RoleId:guid}")]
public partial class Details
{
    [Parameter] public Guid RoleId { get; set; }
    [Inject] private ILogger<Details> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Localizer { get; set; } = default!;
    [Inject] private ToastService ToastService { get; set; } = default!;

    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    private string BackHref
    {
        get
        {
            // A missing, blank or non-local returnUrl falls back to the role list.
            if (!string.IsNullOrWhiteSpace(ReturnUrl) && IsLocalUrl(ReturnUrl)) return ReturnUrl;
            return "/admin/roles";
        }
    }

    private static bool IsLocalUrl(string url)
    {
        // Only a path starting with a single slash counts as local; "//x" or "/\x" would be read
        // as a path to another host, so both are rejected.
        if (url.Length == 0 || url[0] != '/') return false;
        if (url.Length > 1 && (url[1] == '/' || url[1] == '\\')) return false;
        foreach (var c in url)
        {
            // Any control or whitespace character, e.g. "/a b", rejects the whole URL.
            if (char.IsControl(c) || char.IsWhiteSpace(c)) return false;
        }
        return true;
    }

    private string RoleUsersHref
    {
        get
        {
            // The return URL is escaped twice. With ReturnUrl "/admin/users" the result is
            // ".../users?returnUrl=%2Fadmin%2Froles%2F{RoleId}%3FreturnUrl%3D%252Fadmin%252Fusers",
            // so the members page can return here and this page keeps its own back target.
            var roleReturnUrl = $"/admin/roles/{RoleId}";
            if (!string.IsNullOrWhiteSpace(ReturnUrl)) roleReturnUrl += $"?returnUrl={Uri.EscapeDataString(ReturnUrl)}";
            return $"/admin/roles/{RoleId}/users?returnUrl={Uri.EscapeDataString(roleReturnUrl)}";
        }
    }

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISender Sender { get; set; } = default!;

    private string _roleName = string.Empty;
    private string? _roleDescription;
    private string? _clientId;
    private bool _isSystem;
    private DateTimeOffset _createdAt;
    private int _assignedUserCount;
    private List<RoleAssignedUserDto> _assignedUsers = new();
    private bool _loading = true;
    private bool _roleNotFound;
    private bool _isDeleting;
    private string? _errorMessage;

    /// <summary>
    /// The third item is a placeholder; LoadRole replaces index 2 with the role name, so the order
    /// here matters.
    /// </summary>
    private List<BreadcrumbItem> _breadcrumbs = new()
    {
        new BreadcrumbItem("Home", href: "/", disabled: false),
        new BreadcrumbItem("Roles", href: "/admin/roles", disabled: false),
        new BreadcrumbItem("Details", href: null, disabled: true),
    };

    protected override async Task OnInitializedAsync()
    {
        await LoadRole();
    }

    private async Task LoadRole()
    {
        try
        {
            var request = new GetRoleByIdQuery(RoleId);
            var result = await Sender.Send(request);
            // A null result leaves every field at its default and only sets the not-found flag.
            if (result is null)
            {
                _roleNotFound = true;
                return;
            }

            _roleName = result.Name;
            _roleDescription = result.Description;
            _clientId = result.ClientId;
            _isSystem = result.IsSystem;
            _createdAt = result.CreatedAt;
            _assignedUserCount = result.AssignedUserCount;
            _assignedUsers = result.AssignedUsers;
            _breadcrumbs[2] = new BreadcrumbItem(_roleName, href: null, disabled: true);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Roles.Details] LoadRole: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = $"Error loading role: {ex.Message}";
        }
        finally
        {
            // Runs even if the query throws, so the spinner is always cleared.
            _loading = false;
        }
    }

    private async Task DeleteRole()
    {
        // Uses the browser's confirm dialog; Cancel returns false and nothing is sent.
        var confirmed = await JS.InvokeAsync<bool>("confirm",
            $"Are you sure you want to delete the role '{_roleName}'? This action cannot be undone.");
        if (!confirmed) return;

        _isDeleting = true;
        _errorMessage = null;
        try
        {
            var request = new DeleteRoleCommand(RoleId);
            await Sender.Send(request);
            await ToastService.ShowSuccessAsync("Role Deleted", $"Role '{_roleName}' deleted.");
            // Navigation happens only after the command succeeds; on failure the page stays and
            // shows the error alert.
            Navigation.NavigateTo("/admin/roles");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[Roles.Details] DeleteRole: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            _errorMessage = $"Error deleting role: {ex.Message}";
        }
        finally
        {
            // Re-enables the delete button whether the delete succeeded or failed.
            _isDeleting = false;
        }
    }
}
