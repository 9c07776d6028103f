using MediatR;

namespace MelneVex.Identity.Application.Settings.Commands.UpdateSettings;

/// <summary>
/// Command to update application settings.
/// </summary>
public sealed record UpdateSettingsCommand(
    int PasswordMinLength,
    int PasswordMaxLength,
    bool PasswordRequireUppercase,
    bool PasswordRequireLowercase,
    bool PasswordRequireDigit,
    bool PasswordRequireSpecialCharacter,
    string PasswordSpecialCharacters,
    string? SiteName,
    string? SiteLogo,
    string? SiteFooter,
    bool? SelfRegistrationEnabled,
    string? SelfRegistrationAllowedDomains) : IRequest<Unit>;
