/*
 * Gives a timeline's OwnerId as its user id.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines;

public static class TimelineExtensions
{
    public static int GetUserID(this Timeline timeline) => timeline.OwnerId;
}
