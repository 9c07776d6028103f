/*
 * Registers the licensing services as singletons, so the license cache and the resolved install id
 * are shared by every consumer for the life of the process.
 */
using MelneVex.Licensing.Providers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace MelneVex.Licensing;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddMelneVexLicensing(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddSingleton<ILicenseProvider, StandaloneLicenseProvider>();
        services.AddSingleton<ILicenseTierResolver, LicenseTierResolver>();
        services.AddSingleton<IInstallIdProvider, ConfigurationInstallIdProvider>();
        return services;
    }
}
