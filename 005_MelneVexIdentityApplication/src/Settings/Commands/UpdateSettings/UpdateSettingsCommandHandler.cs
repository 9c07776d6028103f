/*
 * Loads the stored settings, or creates and registers new ones when none exist, then applies the
 * command's password policy, site branding and self-registration values in turn, marks the entity
 * updated and saves through the unit of work. Both the found and the newly created path go through
 * the same three updates and the single save.
 */
using MelneVex.Identity.Domain.Settings;
using MelneVex.Identity.Application.Common.Interfaces;
using MediatR;

namespace MelneVex.Identity.Application.Settings.Commands.UpdateSettings;

/// <summary>
/// Handler for UpdateSettingsCommand.
/// </summary>
public class UpdateSettingsCommandHandler : IRequestHandler<UpdateSettingsCommand, Unit>
{
    private readonly ISettingsRepository _settingsRepository;
    private readonly IUnitOfWork _unitOfWork;

    public UpdateSettingsCommandHandler(
        ISettingsRepository settingsRepository,
        IUnitOfWork unitOfWork)
    {
        _settingsRepository = settingsRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(UpdateSettingsCommand request, CancellationToken cancellationToken)
    {
        var settings = await _settingsRepository.GetAsync(cancellationToken);

        // A null result means no settings are stored yet; the created entity is added to the
        // repository here so that the updates below and the final save apply to it like to an
        // existing one.
        if (settings == null)
        {
            // If no settings exist, create new ones
            settings = Domain.Settings.Settings.Create();
            _settingsRepository.Add(settings);
        }

        // Arguments are positional, so their order must match UpdatePasswordPolicy's parameter
        // order or values land in the wrong rule.
        settings.UpdatePasswordPolicy(
            request.PasswordMinLength,
            request.PasswordMaxLength,
            request.PasswordRequireUppercase,
            request.PasswordRequireLowercase,
            request.PasswordRequireDigit,
            request.PasswordRequireSpecialCharacter,
            request.PasswordSpecialCharacters
        );
        // Nullable site and registration values are passed through unchanged; how null is treated
        // is left to the entity's update methods.
        settings.UpdateSiteSettings(
            siteName: request.SiteName,
            siteLogo: request.SiteLogo,
            siteFooter: request.SiteFooter
        );
        settings.UpdateSelfRegistration(
            enabled: request.SelfRegistrationEnabled,
            allowedDomains: request.SelfRegistrationAllowedDomains
        );

        // Update is called even for a freshly added entity, and SaveChangesAsync runs last so all
        // three updates go out together.
        _settingsRepository.Update(settings);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
