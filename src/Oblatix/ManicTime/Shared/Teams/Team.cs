using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A team member; Operations are what the membership allows over the team's other members, and a
/// membership limited to one environment names it.
/// </summary>
public record TeamMember(int UserId, string? EnvironmentId = null, Operation[]? Operations = null);

public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

public record TeamSaved(Team Team);

/// <summary>
/// Teams, kept in teams.json; each save is published as <see cref="TeamSaved"/>.
/// </summary>
public class TeamDatabase(IGlobalAppSettingsSnapshot settings, IObserver<TeamSaved> teamSaved)
{
    private readonly JsonFile<List<Team>> _teams = new(settings.DataDir(), "teams.json");

    public Task<IEnumerable<Team>> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult<IEnumerable<Team>>(_teams.Read());

    /// <summary>
    /// A team with Id 0 is added under a new id.
    /// </summary>
    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        var saved = _teams.Update(teams =>
        {
            var toSave = team.Id == 0 ? team with { Id = teams.Count == 0 ? 1 : teams.Max(a => a.Id) + 1 } : team;
            teams.RemoveAll(a => a.Id == toSave.Id);
            teams.Add(toSave);
            return toSave;
        });
        teamSaved.OnNext(new TeamSaved(saved));
        return Task.FromResult(saved);
    }
}
