using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
    private readonly PrimaryTeamUpdaterScheduler    _primaryTeamUpdaterScheduler;
    private readonly PrimaryTeamSavedObserver       _primaryTeamSavedObserver;

    public PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler, PrimaryTeamSavedObserver primaryTeamSavedObserver)
    {
        _primaryTeamUpdaterScheduler    = primaryTeamUpdaterScheduler;
        _primaryTeamSavedObserver       = primaryTeamSavedObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The first update is delayed ten seconds after startup; the observer covers saves made
        // from then on.
        _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
        _primaryTeamSavedObserver.Start();

        return Task.FromResult(StartupServiceStartResult.Completed);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribe first so no new update can be scheduled while the scheduler stops.
        _primaryTeamSavedObserver.Stop();
        await _primaryTeamUpdaterScheduler.StopAsync();
    }
}
