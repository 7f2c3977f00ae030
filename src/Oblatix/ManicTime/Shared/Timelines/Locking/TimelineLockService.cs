/*
 * Serializes updates per timeline key: each caller waits for that key's lock, bounded by a timeout
 * and its own token, and holds it until it disposes the returned object.
 */
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

public class TimelineLockService
{
    private readonly AsyncLockWithKey _locks = new(false);

    /// <summary>
    /// Waits at most <paramref name="timeout"/> for the timeline, then throws
    /// OperationCanceledException.
    /// </summary>
    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The linked source ends the wait on the caller's cancellation or on the timeout,
        // whichever comes first, and is disposed only after the await completes.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        return await _locks.LockAsync(timelineKey, timeoutSource.Token).ConfigureAwait(false);
    }
}
