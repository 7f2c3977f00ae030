using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved>         _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler    _primaryTeamUpdaterScheduler;

    private IDisposable?                            _subscription;

    public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable            = teamSavedObservable;
        _primaryTeamUpdaterScheduler    = primaryTeamUpdaterScheduler;
    }

    /// <summary>
    /// Calling Start twice keeps the existing subscription instead of adding a second one.
    /// </summary>
    public void Start()
    {
        if (_subscription is not null) return;

        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(_ =>
            {
                // Each save asks for an update one second later, whatever team was saved.
                _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
            });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
