/*
 * Lists a user's WebAuthn credentials. The handler wraps the raw Guid as a UserId, fetches that
 * user's credentials from the repository and projects each one into a WebAuthnCredentialDto,
 * returning a read-only list.
 */
using MelneVex.Identity.Application.WebAuthn.DTOs;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Domain.WebAuthn;
using MediatR;

namespace MelneVex.Identity.Application.WebAuthn.Queries;

public sealed record GetWebAuthnCredentialsQuery(Guid UserId) : IRequest<IReadOnlyList<WebAuthnCredentialDto>>;

public class GetWebAuthnCredentialsQueryHandler : IRequestHandler<GetWebAuthnCredentialsQuery, IReadOnlyList<WebAuthnCredentialDto>>
{
    private readonly IWebAuthnCredentialRepository _repository;

    public GetWebAuthnCredentialsQueryHandler(IWebAuthnCredentialRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<WebAuthnCredentialDto>> Handle(GetWebAuthnCredentialsQuery request, CancellationToken cancellationToken)
    {
        var credentials = await _repository.GetByUserIdAsync(UserId.From(request.UserId), cancellationToken);
        
        // ToList materialises the projection before AsReadOnly wraps it, so the result is a fixed
        // snapshot that callers cannot add to or remove from. The nullable LastUsedAt is copied as
        // is.
        return credentials.Select(c => new WebAuthnCredentialDto
        {
            Id = c.Id.Value,
            Name = c.Name,
            Aaguid = c.Aaguid,
            CreatedAt = c.CreatedAt,
            LastUsedAt = c.LastUsedAt
        }).ToList().AsReadOnly();
    }
}
