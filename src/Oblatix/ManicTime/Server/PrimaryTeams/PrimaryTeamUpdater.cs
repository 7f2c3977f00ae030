using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Keeps each user's primary team one that can be it; a user without such a team gets the first
/// team, by id, that can be its primary team, or none.
/// </summary>
public class PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, UserService userService)
{
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).OrderBy(a => a.Id).ToArray();
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            if (teams.Any(a => a.Id == user.PrimaryTeamId && a.CanBePrimaryTeamForUser(user.UserId)))
                continue;

            var primaryTeamId = teams.FirstOrDefault(a => a.CanBePrimaryTeamForUser(user.UserId))?.Id;
            if (primaryTeamId != user.PrimaryTeamId)
                await userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Runs the updater once the delay of each Schedule call has passed; runs never overlap. StopAsync
/// drops what is still waiting and waits for a run in progress.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly CancellationTokenSource _stopping = new();
    private readonly object _syncRoot = new();
    private Task _last = Task.CompletedTask;

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
            _last = RunAsync(_last, delay);
    }

    public async Task StopAsync()
    {
        _stopping.Cancel();
        Task last;
        lock (_syncRoot)
            last = _last;
        await last.ConfigureAwait(false);
    }

    private async Task RunAsync(Task previous, TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay, _stopping.Token).ConfigureAwait(false);
            await previous.ConfigureAwait(false);
            await primaryTeamUpdater.UpdateAsync(_stopping.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            await previous.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Updating primary teams failed");
        }
    }
}
