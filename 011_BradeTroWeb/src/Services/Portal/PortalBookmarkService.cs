/*
 * Keeps the company bookmarks, the link tiles that every user sees on the portal, in the
 * control-plane database's PortalBookmarks table: listed by name, added with a name, URL and
 * optional icon, and deleted by id.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BradeTro.Web.Services.Portal;

/// <summary>
/// Company-wide portal bookmarks (scoped, over <see cref="MelneVexDbContext"/>).
/// </summary>
public sealed class PortalBookmarkService
{
    private readonly MelneVexDbContext _db;

    public PortalBookmarkService(MelneVexDbContext db)
    {
        _db = db;
    }

    public async Task<List<PortalBookmark>> GetCompanyBookmarksAsync()
        => await _db.PortalBookmarks.AsNoTracking()
            .OrderBy(b => b.Name)
            .ThenBy(b => b.CreatedAt)
            .ToListAsync();

    public async Task<PortalBookmark> AddCompanyBookmarkAsync(string name, string url, string? icon)
    {
        var bookmark = new PortalBookmark { Name = name, Url = url, Icon = icon };
        _db.PortalBookmarks.Add(bookmark);
        await _db.SaveChangesAsync();
        return bookmark;
    }

    /// <summary>False when no bookmark has that id.</summary>
    public async Task<bool> DeleteCompanyBookmarkAsync(Guid id)
    {
        var bookmark = await _db.PortalBookmarks.FirstOrDefaultAsync(b => b.Id == id);
        if (bookmark is null) return false;
        _db.PortalBookmarks.Remove(bookmark);
        await _db.SaveChangesAsync();
        return true;
    }
}
