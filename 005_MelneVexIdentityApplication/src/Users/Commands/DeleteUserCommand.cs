/*
 * Deletes one user by id and announces it. The user is loaded (NotFoundException if absent), a
 * deletion DTO is captured, the user is marked deleted and removed through the repository, and the
 * unit of work saves. Only then is USERS.deleted logged and published. A failure while publishing
 * leaves the deletion saved.
 */
using MelneVex.Identity.Application.Common.Events;
using MelneVex.Identity.Application.Common.Exceptions;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Domain.Users;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Application.Users.Commands;

public sealed record DeleteUserCommand(Guid UserId) : IRequest<Unit>;

public class DeleteUserCommandHandler : IRequestHandler<DeleteUserCommand, Unit>
{
    private readonly IUserRepository _userRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INatsEventPublisher _eventPublisher;
    private readonly ILogger<DeleteUserCommandHandler> _logger;

    public DeleteUserCommandHandler(
        IUserRepository userRepository,
        IUnitOfWork unitOfWork,
        INatsEventPublisher eventPublisher,
        ILogger<DeleteUserCommandHandler> logger)
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
        _eventPublisher = eventPublisher;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteUserCommand request, CancellationToken cancellationToken)
    {
        var userId = UserId.From(request.UserId);
        var user = await _userRepository.GetByIdAsync(userId, cancellationToken);

        if (user is null)
        {
            throw new NotFoundException(nameof(User), request.UserId);
        }

        // Built before Delete and the repository removal, so the DTO is taken from the user as it
        // was before deletion.
        var deletedDto = SsoEventDtoFactory.ToSsoDeletedDto(user);
        user.Delete();
        _userRepository.Delete(user);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Publish USERS.deleted event
        _logger.LogInformation("[USER] Publishing USERS.deleted for user: {Email}", user.Email.Value);
        // The user object in memory stays readable after the save, which is how the log line above
        // still gets the email.
        await _eventPublisher.PublishAsync("USERS.deleted", deletedDto);

        return Unit.Value;
    }
}
