/*
 * Defines the create command, which returns a Guid, together with its validator. The validator
 * checks display name, authority, client id, callback path and allowed domains by the same rules
 * as the update command. It also checks the name and protocol, which the update command does not
 * carry, and requires a non-empty client secret.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.IdentityProviders;
using FluentValidation;
using MediatR;

namespace MelneVex.Identity.Application.IdentityProviders.Commands;

public sealed partial record CreateExternalIdpCommand(
    string Name,
    string DisplayName,
    string Protocol,
    string Authority,
    string ClientId,
    string ClientSecret,
    string? CallbackPath,
    string? Scopes,
    bool AutoProvisionUsers,
    string? AllowedDomains) : IRequest<Guid>;

public class CreateExternalIdpCommandValidator : AbstractValidator<CreateExternalIdpCommand>
{
    public CreateExternalIdpCommandValidator()
    {
        // Name must be 1 to 100 characters of ASCII letters, digits, '_' or '-'; "azure-ad_1"
        // passes, while "Azure AD" fails on the space.
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Name is required")
            .MaximumLength(100).WithMessage("Name cannot exceed 100 characters")
            .Matches(@"^[a-zA-Z0-9_\-]+$").WithMessage("Name can only contain letters, numbers, underscores, and hyphens");

        RuleFor(x => x.DisplayName)
            .NotEmpty().WithMessage("Display name is required")
            .MaximumLength(200).WithMessage("Display name cannot exceed 200 characters");

        // Protocol is compared after lowercasing, so "OIDC" or "Saml" passes and "oauth2" fails.
        RuleFor(x => x.Protocol)
            .Cascade(CascadeMode.Stop)
            .NotEmpty().WithMessage("Protocol is required")
            .Must(p => p.ToLowerInvariant() == "oidc" || p.ToLowerInvariant() == "saml")
            .WithMessage("Protocol must be either 'oidc' or 'saml'");

        RuleFor(x => x.Authority)
            .NotEmpty().WithMessage("Authority URL is required")
            .Must(BeAValidUrl).WithMessage("Authority must be a valid URL");

        RuleFor(x => x.ClientId)
            .NotEmpty().WithMessage("Client ID is required")
            .MaximumLength(500).WithMessage("Client ID cannot exceed 500 characters");

        RuleFor(x => x.ClientSecret)
            .NotEmpty().WithMessage("Client secret is required");

        // Blank callback paths skip this rule, so only a non-blank value has to start with '/'.
        RuleFor(x => x.CallbackPath)
            .Must(BeAValidPath).WithMessage("Callback path must start with '/'")
            .When(x => !string.IsNullOrWhiteSpace(x.CallbackPath));

        RuleFor(x => x.AllowedDomains)
            .MaximumLength(1000).WithMessage("Allowed domains cannot exceed 1000 characters")
            .When(x => !string.IsNullOrWhiteSpace(x.AllowedDomains));
    }

    /// <summary>
    /// Requires an absolute URI whose scheme is http or https; relative paths and other schemes
    /// fail.
    /// </summary>
    private static bool BeAValidUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var result) && 
               (result.Scheme == Uri.UriSchemeHttps || result.Scheme == Uri.UriSchemeHttp);
    }

    private static bool BeAValidPath(string path)
    {
        return path.StartsWith("/");
    }
}
