/*
 * Collects the implementation type names of the hosted services registered so far and adds a
 * singleton status registry pre-seeded with those names. It must be called after the hosted
 * services are added, because registrations made later are not captured.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Infrastructure.BackgroundServices;

public static class WorkerStatusServiceCollectionExtensions
{
    /// <summary>Registers worker availability monitoring after all hosted services are registered.</summary>
    public static IServiceCollection AddWorkerStatusMonitoring(this IServiceCollection services)
    {
        // Capture worker type names from hosted-service registration and pre-register
        // the registry so all workers appear from the first snapshot.
        var names = services
            .Where(d => d.ServiceType == typeof(Microsoft.Extensions.Hosting.IHostedService) && d.ImplementationType is not null)
            .Select(d => d.ImplementationType!.Name)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // The factory runs on first resolve and uses the name list captured when this method was
        // called.
        services.AddSingleton<IWorkerStatusRegistry>(_ =>
        {
            var registry = new WorkerStatusRegistry();
            registry.PreRegister(names);
            return registry;
        });
        return services;
    }
}
