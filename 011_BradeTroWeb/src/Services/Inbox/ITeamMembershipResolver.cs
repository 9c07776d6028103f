/*
 * Declares the lookup that turns a team code into the ids of its members, used when an app event
 * addresses its recipients by team. The inbox resolves it optionally: without a registered
 * implementation, team-addressed recipients are skipped with a warning.
 */
namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Resolves the members of a team.
/// </summary>
public interface ITeamMembershipResolver
{
    Task<IReadOnlyCollection<string>> GetMembersAsync(string teamCode, CancellationToken ct = default);
}
