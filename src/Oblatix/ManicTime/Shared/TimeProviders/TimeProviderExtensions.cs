/*
 * Gets the current UTC time with a chosen kind; only the label changes, never the value.
 */
namespace Oblatix.ManicTime.Shared.TimeProviders;

public static class TimeProviderExtensions
{
    public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider, DateTimeKind kind) =>
        DateTime.SpecifyKind(timeProvider.GetUtcNow().UtcDateTime, kind);
}
