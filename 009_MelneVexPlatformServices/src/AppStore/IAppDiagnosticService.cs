/*
 * Contract for diagnosing one app from its id, domain and port, with compose directory, subdomain
 * and instance id as optional extras that default to null.
 */
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Services.AppStore;

public interface IAppDiagnosticService
{
    Task<AppDiagnosticReport> DiagnoseAsync(
        string appId,
        string domain,
        int port,
        string? composeDir = null,
        string? subdomain = null,
        string? instanceId = null,
        CancellationToken ct = default);
}
