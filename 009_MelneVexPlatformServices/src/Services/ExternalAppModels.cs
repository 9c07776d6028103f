/*
 * Immutable records carry an external app's create and update input, its single sign-on client
 * registration, and a saved routing entry to restore; create and update share fields, except only
 * create carries a Slug.
 */
namespace MelneVex.Platform.Services.Services;

public sealed record ExternalAppCreateModel(
    string Slug,
    string Name,
    string Description,
    string ComposeContent,
    string Subdomain,
    string BaseDomain,
    int ListenPort,
    bool InfraPostgres,
    bool InfraRedis,
    bool InfraMinio,
    bool InfraNats);

/// <summary>
/// Has no Slug field, so this shape carries no new slug.
/// </summary>
public sealed record ExternalAppUpdateModel(
    string Name,
    string Description,
    string ComposeContent,
    string Subdomain,
    string BaseDomain,
    int ListenPort,
    bool InfraPostgres,
    bool InfraRedis,
    bool InfraMinio,
    bool InfraNats);

public sealed record ExternalAppSsoRegistration(
    string ClientId,
    string ClientSecret,
    string Authority,
    string RedirectUri,
    string PostLogoutRedirectUri);

/// <summary>
/// Each entry pairs an app's Slug with a Host and Destination.
/// </summary>
public sealed record ExternalAppRouteRestore(
    string Slug,
    string Host,
    string Destination);
