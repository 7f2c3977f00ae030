using Autofac;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
    public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
    {
        // Single instances, so the startup service and the observer share the same scheduler.
        builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();

        return builder;
    }
}
