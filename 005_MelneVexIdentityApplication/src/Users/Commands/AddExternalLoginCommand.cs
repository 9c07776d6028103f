/*
 * Links an outside provider and key to an account that already exists, found by id. A missing id
 * raises NotFoundException; otherwise the domain user records the link and the change is saved
 * through the unit of work, with no event published.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

/// <summary>
/// Command to add an external login provider to an existing user.
/// </summary>
/// <param name="UserId">The user's unique identifier.</param>
/// <param name="Provider">The external provider name (e.g., "Google").</param>
/// <param name="ProviderKey">The external provider key (sub claim).</param>
public sealed record AddExternalLoginCommand(
    Guid UserId,
    string Provider,
    string ProviderKey
) : IRequest<Unit>;

/// <summary>
/// Handler for AddExternalLoginCommand.
/// </summary>
public class AddExternalLoginCommandHandler : IRequestHandler<AddExternalLoginCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;

    public AddExternalLoginCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> Handle(AddExternalLoginCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);

        if (user == null)
        {
            throw new Common.Exceptions.NotFoundException(nameof(User), request.UserId);
        }

        // Provider and key reach the domain unchanged; how a link that already exists is treated
        // is left to the User entity.
        user.AddExternalLogin(request.Provider, request.ProviderKey, null);

        _userRepository.Update(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return Unit.Value;
    }
}
