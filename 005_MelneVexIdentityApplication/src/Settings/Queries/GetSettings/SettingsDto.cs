namespace MelneVex.Identity.Application.Settings.Queries.GetSettings;

/// <summary>
/// DTO representing application settings.
/// </summary>
public sealed record SettingsDto
{
    /// <summary>
    /// Gets the settings identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the minimum password length.
    /// </summary>
    public int PasswordMinLength { get; init; }

    /// <summary>
    /// Gets the maximum password length.
    /// </summary>
    public int PasswordMaxLength { get; init; }

    /// <summary>
    /// Gets whether uppercase characters are required in passwords.
    /// </summary>
    public bool PasswordRequireUppercase { get; init; }

    /// <summary>
    /// Gets whether lowercase characters are required in passwords.
    /// </summary>
    public bool PasswordRequireLowercase { get; init; }

    /// <summary>
    /// Gets whether digits are required in passwords.
    /// </summary>
    public bool PasswordRequireDigit { get; init; }

    /// <summary>
    /// Gets whether special characters are required in passwords.
    /// </summary>
    public bool PasswordRequireSpecialCharacter { get; init; }

    /// <summary>
    /// Gets the allowed special characters for passwords.
    /// </summary>
    public string PasswordSpecialCharacters { get; init; } = string.Empty;

    /// <summary>
    /// Gets the name of the site.
    /// </summary>
    public string SiteName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the site logo.
    /// </summary>
    public string? SiteLogo { get; init; }

    /// <summary>
    /// Gets the footer text for the site.
    /// </summary>
    public string? SiteFooter { get; init; }

    /// <summary>
    /// Gets whether self-registration is enabled.
    /// </summary>
    public bool? SelfRegistrationEnabled { get; init; }

    /// <summary>
    /// Gets the allowed email domains for self-registration.
    /// </summary>
    public string? SelfRegistrationAllowedDomains { get; init; }

    /// <summary>
    /// Gets when the settings were created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Gets when the settings were last updated.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; init; }
}
