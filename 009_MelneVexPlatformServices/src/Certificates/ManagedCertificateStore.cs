/*
 * Persists certificate records keyed by a trimmed, lowercased hostname through the EF Core
 * context. Reads use no-tracking queries, so the records they return are detached snapshots.
 * UpsertAsync and RemoveAsync load a tracked row and save at once, so each call is its own save.
 * Every entry point normalizes the domain, so callers may pass mixed-case or padded names.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Platform.Services.Certificates;

/// <summary>
/// EF Core implementation of <see cref="IManagedCertificateStore"/>.
/// </summary>
public class ManagedCertificateStore : IManagedCertificateStore
{
    private readonly MelneVexDbContext _db;

    public ManagedCertificateStore(MelneVexDbContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<ManagedCertificate?> GetByDomainAsync(string domain, CancellationToken ct = default)
    {
        // A null domain becomes the empty string, so it can only match a row whose Domain is
        // empty; " Example.COM " is looked up as "example.com".
        var normalized = domain?.Trim().ToLowerInvariant() ?? "";
        return await _db.ManagedCertificates
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Domain == normalized, ct);
    }

    /// <inheritdoc />
    public async Task<List<ManagedCertificate>> GetAllAsync(CancellationToken ct = default)
    {
        return await _db.ManagedCertificates
            .AsNoTracking()
            .OrderBy(c => c.Domain)
            .ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task<ManagedCertificate> UpsertAsync(ManagedCertificate certificate, CancellationToken ct = default)
    {
        // This changes the caller's object: after the call its Domain and SanNames hold the
        // normalized values. A null Domain throws here.
        certificate.Domain = certificate.Domain.Trim().ToLowerInvariant();
        certificate.SanNames = NormalizeSans(certificate.SanNames, certificate.Domain);

        var existing = await _db.ManagedCertificates
            .FirstOrDefaultAsync(c => c.Domain == certificate.Domain, ct);
        // With no matching row, the caller's own instance is added, saved and returned.
        if (existing == null)
        {
            _db.ManagedCertificates.Add(certificate);
            await _db.SaveChangesAsync(ct);
            return certificate;
        }

        // Every mutable column is copied, nulls included, so the incoming record fully replaces
        // the stored one; Domain is not copied because it already matched.
        existing.SanNames = certificate.SanNames;
        existing.Mode = certificate.Mode;
        existing.Source = certificate.Source;
        existing.PfxPath = certificate.PfxPath;
        existing.Status = certificate.Status;
        existing.ExpiresAt = certificate.ExpiresAt;
        existing.LastRenewalAt = certificate.LastRenewalAt;
        existing.RenewalError = certificate.RenewalError;
        existing.IssuedAt = certificate.IssuedAt;
        await _db.SaveChangesAsync(ct);
        return existing;
    }

    /// <inheritdoc />
    public async Task<bool> RemoveAsync(string domain, CancellationToken ct = default)
    {
        var normalized = domain?.Trim().ToLowerInvariant() ?? "";
        var existing = await _db.ManagedCertificates
            .FirstOrDefaultAsync(c => c.Domain == normalized, ct);
        if (existing == null)
        {
            return false;
        }

        _db.ManagedCertificates.Remove(existing);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    // Normalize a CSV SAN string: trim each entry, lowercase, de-duplicate, ensure the primary domain leads.
    private static string NormalizeSans(string sanNames, string primaryDomain)
    {
        var seen = (sanNames ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Remove followed by Insert puts the primary first and exactly once. For primary "a.com"
        // and "b.com, A.com,a.com", the list after Distinct is [b.com, a.com], and the result is
        // "a.com,b.com". An empty or null input gives just "a.com".
        seen.Remove(primaryDomain);
        seen.Insert(0, primaryDomain);
        return string.Join(",", seen);
    }
}
