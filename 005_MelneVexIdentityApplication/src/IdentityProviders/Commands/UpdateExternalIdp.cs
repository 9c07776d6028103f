/*
 * Replaces the editable settings of an existing external provider. The validator checks display
 * name, authority, client id, callback path and allowed domains. The handler loads the provider by
 * id and throws NotFoundException when it is absent. It then passes every request field to the
 * provider's Update, registers the change with the repository and commits through the unit of
 * work. Name and protocol are not part of this command, so they cannot be changed here.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.IdentityProviders;
using FluentValidation;
using MediatR;

namespace MelneVex.Identity.Application.IdentityProviders.Commands;

public sealed record UpdateExternalIdpCommand(
    Guid Id,
    string DisplayName,
    string Authority,
    string ClientId,
    string ClientSecret,
    string? CallbackPath,
    string? Scopes,
    bool AutoProvisionUsers,
    string? AllowedDomains) : IRequest<Unit>;

public class UpdateExternalIdpCommandValidator : AbstractValidator<UpdateExternalIdpCommand>
{
    public UpdateExternalIdpCommandValidator()
    {
        RuleFor(x => x.DisplayName)
            .NotEmpty().WithMessage("Display name is required")
            .MaximumLength(200).WithMessage("Display name cannot exceed 200 characters");

        RuleFor(x => x.Authority)
            .NotEmpty().WithMessage("Authority URL is required")
            .Must(BeAValidUrl).WithMessage("Authority must be a valid URL");

        RuleFor(x => x.ClientId)
            .NotEmpty().WithMessage("Client ID is required")
            .MaximumLength(500).WithMessage("Client ID cannot exceed 500 characters");

        // The path rule applies only to non-blank values, so null, empty or whitespace-only input
        // passes; "callback" fails while "/signin" passes.
        RuleFor(x => x.CallbackPath)
            .Must(BeAValidPath).WithMessage("Callback path must start with '/'")
            .When(x => !string.IsNullOrWhiteSpace(x.CallbackPath));

        RuleFor(x => x.AllowedDomains)
            .MaximumLength(1000).WithMessage("Allowed domains cannot exceed 1000 characters")
            .When(x => !string.IsNullOrWhiteSpace(x.AllowedDomains));
    }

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

public class UpdateExternalIdpCommandHandler : IRequestHandler<UpdateExternalIdpCommand, Unit>
{
    private readonly IExternalIdpRepository _idpRepository;
    private readonly IUnitOfWork _unitOfWork;

    public UpdateExternalIdpCommandHandler(
        IExternalIdpRepository idpRepository,
        IUnitOfWork unitOfWork)
    {
        _idpRepository = idpRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(UpdateExternalIdpCommand request, CancellationToken cancellationToken)
    {
        var idp = await _idpRepository.GetByIdAsync(ExternalIdpId.From(request.Id), cancellationToken);
        
        if (idp == null)
        {
            throw new NotFoundException(nameof(ExternalIdp), request.Id);
        }

        // Nullable fields are passed on exactly as received, so a null CallbackPath, Scopes or
        // AllowedDomains reaches Update as null.
        idp.Update(
            request.DisplayName,
            request.Authority,
            request.ClientId,
            request.ClientSecret,
            request.CallbackPath,
            request.Scopes,
            request.AutoProvisionUsers,
            request.AllowedDomains);

        // The repository is told of the change before the single SaveChangesAsync call commits it.
        _idpRepository.Update(idp);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
