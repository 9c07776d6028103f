/*
 * Exposes the active edition and license, together with feature gates. The Is…Allowed properties
 * and most Is…Enabled checks are synchronous, while the self-registration check and the list of
 * allowed registration domains are async.
 */
using MelneVex.Identity.Domain.Licensing;

namespace MelneVex.Identity.Application.Common.Interfaces;

public interface ILicenseService
{
    ProductEdition CurrentEdition { get; }
    LicenseInfo License { get; }
    bool IsLicenseValid { get; }

    bool IsWebAuthnAllowed { get; }
    bool IsLdapAllowed { get; }
    bool IsScimAllowed { get; }
    bool IsExternalIdpAllowed { get; }
    bool IsAuditExportAllowed { get; }
    bool IsBrandingAllowed { get; }
    bool IsEmailNotificationAllowed { get; }

    bool IsEmailEnabled();
    Task<bool> IsSelfRegistrationEnabledAsync(CancellationToken cancellationToken = default);
    bool IsSocialLoginEnabled();
    bool IsMfaRequired();
    Task<IEnumerable<string>> GetAllowedRegistrationDomainsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The only member that reloads license state, and it can be cancelled.
    /// </summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
