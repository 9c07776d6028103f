/*
 * Ties every API controller to the platform's own host names (the base LAN domain and its admin,
 * sso and apps subdomains) once first-run setup is complete, the way Program ties the pages and
 * hubs to their hosts. The base domain is read from the data folder's system config at start;
 * before setup is complete, or for a controller that names its own hosts, nothing is added.
 */
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Routing;

namespace BradeTro.Web.Infrastructure;

/// <summary>
/// MVC convention adding host metadata to controller endpoints after setup.
/// </summary>
public sealed class RequireMelnevexHostConvention : IControllerModelConvention
{
    private readonly string[] _hosts;

    public RequireMelnevexHostConvention(IConfiguration configuration)
    {
        var dataPath = configuration["MelneVex:DataPath"] ?? "/data/melnevex";
        if (!File.Exists(Path.Combine(dataPath, ".setup-complete")))
        {
            _hosts = [];
            return;
        }

        var baseDomain = SystemConfigReader.ReadBaseDomain(dataPath);
        _hosts = new[] { baseDomain }
            .Concat(PlatformHosts.FixedSubdomains.Select(s => s + "." + baseDomain))
            .ToArray();
    }

    public void Apply(ControllerModel controller)
    {
        if (_hosts.Length == 0) return;
        if (controller.Attributes.OfType<HostAttribute>().Any()) return;

        foreach (var selector in controller.Selectors)
            selector.EndpointMetadata.Add(new HostAttribute(_hosts));
        foreach (var action in controller.Actions)
            foreach (var selector in action.Selectors)
                selector.EndpointMetadata.Add(new HostAttribute(_hosts));
    }
}
