/*
 * Deletes an OpenIddict client by id, reporting the outcome as a bool, and lists all client ids as
 * a set.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

public interface IOpenIddictClientManagementService
{
    Task<bool> DeleteClientAsync(string clientId, CancellationToken cancellationToken = default);
    Task<IReadOnlySet<string>> ListAllClientIdsAsync(CancellationToken cancellationToken = default);
}
