/*
 * Supplies the current LicenseInfo asynchronously and supports cancellation.
 */
using MelneVex.Identity.Domain.Licensing;

namespace MelneVex.Identity.Application.Common.Interfaces;

public interface ILicenseProvider
{
    Task<LicenseInfo> GetLicenseInfoAsync(CancellationToken cancellationToken = default);
}
