/*
 * Runs every registered startup service when the host starts, and stops them in reverse order when
 * it stops.
 */
using Microsoft.Extensions.Hosting;

namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Completed,
}

public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Starts every startup service with the host and stops them, in reverse order, at shutdown.
/// </summary>
public class StartupServicesHost(IEnumerable<IStartupService> startupServices) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // One at a time, in registration order; an exception stops the remaining starts and fails
        // host startup.
        foreach (var startupService in startupServices)
            await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // LINQ Reverse buffers the sequence, so the last started service stops first.
        foreach (var startupService in startupServices.Reverse())
            await startupService.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
