/*
 * Declares asynchronous, cancellable lookups of a given app's edition and status, plus the overall
 * license state.
 */
using MelneVex.Licensing.Models;

namespace MelneVex.Licensing.Providers;

public interface ILicenseTierResolver
{
    Task<ProductEdition> GetEditionForAppAsync(string appId, CancellationToken ct = default);
    Task<AppLicenseStatus> GetAppStatusAsync(string appId, CancellationToken ct = default);
    Task<LicenseState> GetStateAsync(CancellationToken ct = default);
}
