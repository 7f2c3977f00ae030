using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    /// <summary>
    /// Items whose user is null, has no primary team, or whose team id is missing from teamById are
    /// dropped.
    /// </summary>
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Shared.Users.ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
        => source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);
            if (user?.PrimaryTeamId is not null)
                return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
            return null;
        });

    /// <summary>
    /// Items for which getPrimaryTeam returns null are left out, so no group has a null key.
    /// </summary>
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team?> getPrimaryTeam)
    {
        return source
            .Select(a => new {Item = a, Team = getPrimaryTeam(a)})
            .Where(a => a.Team is not null)
            .GroupBy(a => a.Team!, a => a.Item);
    }
}
