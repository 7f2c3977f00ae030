using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The other members of the teams in which the current user's membership allows the operation.
    /// </summary>
    public async Task<IEnumerable<TeamMember>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return teams
            .Where(team => team.Members.Any(a => a.UserId == userId && a.Operations?.Contains(operation) == true))
            .SelectMany(team => team.Members)
            .Where(a => a.UserId != userId)
            .ToArray();
    }
}
