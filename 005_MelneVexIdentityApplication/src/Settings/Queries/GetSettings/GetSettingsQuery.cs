/*
 * Reads the single stored settings record and copies it into a SettingsDto covering password
 * rules, site branding and self-registration options. When no record exists the query returns null
 * rather than defaults, so every caller must handle that case.
 */
using MelneVex.Identity.Domain.Settings;
using MediatR;

namespace MelneVex.Identity.Application.Settings.Queries.GetSettings;

public sealed record GetSettingsQuery : IRequest<SettingsDto?>;

public class GetSettingsQueryHandler : IRequestHandler<GetSettingsQuery, SettingsDto?>
{
    private readonly ISettingsRepository _settingsRepository;

    public GetSettingsQueryHandler(ISettingsRepository settingsRepository)
    {
        _settingsRepository = settingsRepository;
    }

    public async Task<SettingsDto?> Handle(GetSettingsQuery request, CancellationToken cancellationToken)
    {
        var settings = await _settingsRepository.GetAsync(cancellationToken);

        if (settings is null)
        {
            return null;
        }

        // This is a one-to-one field copy in which only Id changes shape, unwrapped to its raw
        // Value. A field added to the settings entity appears in the result only if it is also
        // copied here.
        return new SettingsDto
        {
            Id = settings.Id.Value,
            PasswordMinLength = settings.PasswordMinLength,
            PasswordMaxLength = settings.PasswordMaxLength,
            PasswordRequireUppercase = settings.PasswordRequireUppercase,
            PasswordRequireLowercase = settings.PasswordRequireLowercase,
            PasswordRequireDigit = settings.PasswordRequireDigit,
            PasswordRequireSpecialCharacter = settings.PasswordRequireSpecialCharacter,
            PasswordSpecialCharacters = settings.PasswordSpecialCharacters,
            SiteName = settings.SiteName,
            SiteLogo = settings.SiteLogo,
            SiteFooter = settings.SiteFooter,
            SelfRegistrationEnabled = settings.SelfRegistrationEnabled,
            SelfRegistrationAllowedDomains = settings.SelfRegistrationAllowedDomains,
            CreatedAt = settings.CreatedAt,
            UpdatedAt = settings.UpdatedAt
        };
    }
}
