/*
 * Registers one OpenID Connect scheme, "DynamicOidc-<name>", for each active OpenID Connect row of
 * external_idps, from the row's authority, client id and secret, callback path and scopes. Like
 * Google and Microsoft it signs in into "ExternalCookie", so ExternalLoginController's callback
 * runs. RegisterActiveAsync runs at the start and before each challenge, so a provider created or
 * edited later is registered, or its options rebuilt, without a restart: the options of a scheme
 * are dropped from the options cache and built again through Configure on next use.
 */
using System.Collections.Concurrent;
using MelneVex.Identity.Domain.IdentityProviders;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Options;

namespace BradeTro.Web.Services.Identity;

public class DynamicOidcSchemes : IConfigureNamedOptions<OpenIdConnectOptions>
{
    private readonly IAuthenticationSchemeProvider _schemes;
    private readonly IOptionsMonitorCache<OpenIdConnectOptions> _optionsCache;
    private readonly ConcurrentDictionary<string, ExternalIdp> _providers = new();

    public DynamicOidcSchemes(IAuthenticationSchemeProvider schemes, IOptionsMonitorCache<OpenIdConnectOptions> optionsCache)
    {
        _schemes = schemes;
        _optionsCache = optionsCache;
    }

    public async Task RegisterActiveAsync(IExternalIdpRepository repository, CancellationToken cancellationToken = default)
    {
        foreach (var idp in await repository.GetActiveAsync(cancellationToken))
        {
            if (idp.Protocol != IdpProtocol.Oidc)
                continue;

            var name = $"DynamicOidc-{idp.Name}";
            _providers[name] = idp;
            _optionsCache.TryRemove(name);
            if (await _schemes.GetSchemeAsync(name) is null)
                _schemes.AddScheme(new AuthenticationScheme(name, idp.DisplayName, typeof(OpenIdConnectHandler)));
        }
    }

    public void Configure(string? name, OpenIdConnectOptions options)
    {
        if (name is null || !_providers.TryGetValue(name, out var idp))
            return;

        options.Authority = idp.Authority;
        options.ClientId = idp.ClientId;
        options.ClientSecret = idp.ClientSecret;
        // A row edited with a blank callback path falls back to the path that creation gives.
        options.CallbackPath = string.IsNullOrWhiteSpace(idp.CallbackPath) ? $"/signin-oidc-{idp.Name.ToLowerInvariant()}" : idp.CallbackPath;
        options.ResponseType = "code";
        options.Scope.Clear();
        foreach (var scope in idp.Scopes.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            options.Scope.Add(scope);
        options.GetClaimsFromUserInfoEndpoint = true;
        // The provider row admits http and https authorities.
        options.RequireHttpsMetadata = false;
        options.SignInScheme = "ExternalCookie";
        // The remote handler marks the ticket's ".AuthScheme" with its scheme name; the callback
        // reads the provider's name there, as Challenge stored it (Google's scheme is its name).
        options.Events.OnTicketReceived = context =>
        {
            context.Properties!.Items[".AuthScheme"] = idp.Name;
            return Task.CompletedTask;
        };
    }

    public void Configure(OpenIdConnectOptions options) => Configure(Options.DefaultName, options);
}
