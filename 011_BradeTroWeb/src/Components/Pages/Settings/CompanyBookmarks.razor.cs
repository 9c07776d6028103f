/*
 * Backs an admin page that lists company-wide bookmarks and lets the admin add or delete them.
 * Every service call goes through ErrorHandler.RunAsync. After a successful add or delete, the
 * list is reloaded from PortalBookmarkService rather than edited in place. The _new fields are
 * bound to the form inputs, and _loading and _saving drive the spinner and the disabled add button
 * in the markup.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Settings;

[Authorize(Policy = "AdminOnly")]
[Route("/settings/company-bookmarks")]
public partial class CompanyBookmarks: ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILogger<CompanyBookmarks> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private PortalBookmarkService BookmarkSvc { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows the spinner until the initial load finishes.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    private List<PortalBookmark> _bookmarks = new();
    private string _newName = "";
    private string _newUrl = "";
    private string _newIcon = "";

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        // A null result falls back to an empty list, so the markup's Count checks never see null.
        _bookmarks = await ErrorHandler.RunAsync(
            () => BookmarkSvc.GetCompanyBookmarksAsync(),
            "Failed to load company bookmarks", nameof(LoadAsync))
            ?? new List<PortalBookmark>();
        _loading = false;
    }

    private async Task AddBookmark()
    {
        if (string.IsNullOrWhiteSpace(_newName))
        {
            Snackbar.Add("Name is required.", Severity.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(_newUrl))
        {
            Snackbar.Add("URL is required.", Severity.Warning);
            return;
        }

        var url = _newUrl.Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        _saving = true;

        // A blank icon is passed as null, which the table shows as a dash.
        var icon = string.IsNullOrWhiteSpace(_newIcon) ? null : _newIcon.Trim();
        var result = await ErrorHandler.RunAsync(
            async () => await BookmarkSvc.AddCompanyBookmarkAsync(_newName.Trim(), url, icon),
            "Could not add bookmark", nameof(AddBookmark));

        // The inputs are cleared only on a non-null result, so a failed add keeps what the admin
        // typed.
        if (result is not null)
        {
            Snackbar.Add("Bookmark added.", Severity.Success);
            _newName = "";
            _newUrl = "";
            _newIcon = "";
            await LoadAsync();
        }

        // Reset whether or not the add succeeded, which re-enables the button.
        _saving = false;
    }

    private async Task DeleteBookmark(PortalBookmark bookmark)
    {
        // Cancelling the browser's confirm dialog returns before any service call.
        var confirm = await JS.InvokeAsync<bool>("confirm",
            $"Delete \"{bookmark.Name}\"? This removes it from all users' portal pages.");
        if (!confirm) return;

        var result = await ErrorHandler.RunAsync(
            async () => await BookmarkSvc.DeleteCompanyBookmarkAsync(bookmark.Id),
            "Could not delete bookmark", nameof(DeleteBookmark));

        // The list is reloaded only when the service reports true.
        if (result)
        {
            Snackbar.Add("Bookmark deleted.", Severity.Success);
            await LoadAsync();
        }
    }
}
