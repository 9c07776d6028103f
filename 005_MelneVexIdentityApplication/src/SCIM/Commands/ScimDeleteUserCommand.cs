/*
 * Deletes a user named by a string id. It loads the user or throws NotFoundException, calls the
 * entity's own Delete, removes the user through the repository, and commits both through a single
 * SaveChangesAsync.
 */
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;

namespace MelneVex.Identity.Application.SCIM.Commands;

public sealed record ScimDeleteUserCommand(string UserId) : IRequest<bool>;

public class ScimDeleteUserCommandHandler : IRequestHandler<ScimDeleteUserCommand, bool>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;

    public ScimDeleteUserCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> Handle(ScimDeleteUserCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.FromString(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken)
            ?? throw new NotFoundException("User", request.UserId);

        // The domain Delete runs on the loaded entity before the repository removal, and both take
        // effect in the same commit.
        user.Delete();
        _userRepository.Delete(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Every failure path throws, so this handler never returns false.
        return true;
    }
}
