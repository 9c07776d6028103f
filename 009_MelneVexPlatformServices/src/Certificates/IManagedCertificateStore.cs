/*
 * Contract for storing managed certificates under their domain name: look one up, list all of
 * them, insert or replace one, and remove one.
 */
using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Services.Certificates;

/// <summary>Persistence of managed certificates, keyed by domain.</summary>
public interface IManagedCertificateStore
{
    Task<ManagedCertificate?> GetByDomainAsync(string domain, CancellationToken ct = default);

    Task<List<ManagedCertificate>> GetAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the certificate as stored after the insert or replace.
    /// </summary>
    Task<ManagedCertificate> UpsertAsync(ManagedCertificate certificate, CancellationToken ct = default);

    Task<bool> RemoveAsync(string domain, CancellationToken ct = default);
}
