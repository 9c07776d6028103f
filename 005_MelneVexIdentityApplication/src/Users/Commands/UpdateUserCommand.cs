/*
 * Carries an admin's edit to a user's profile, active flag and email confirmation, and optionally
 * roles, department and groups. Optional fields left out default to null. RequiredPolicy names
 * UsersManage; a user may send it for their own names (with no roles, department or groups).
 */
using MelneVex.Identity.Application.Common.Behaviors;
using MelneVex.Identity.Domain.Departments;
using MediatR;

namespace MelneVex.Identity.Application.Users.Commands;

public sealed record UpdateUserCommand(
    Guid UserId,
    string Username,
    string FirstName,
    string LastName,
    bool EmailConfirmed,
    bool IsActive,
    List<Guid>? RoleIds = null,
    string? Department = null,
    List<string>? Groups = null,
    DepartmentId? DepartmentId = null) : IRequest<Unit>, IAdminCommand
{
    public string RequiredPolicy => "UsersManage";
    public Guid? SelfServiceUserId => RoleIds is null && Department is null && Groups is null && DepartmentId is null ? UserId : null;
}
