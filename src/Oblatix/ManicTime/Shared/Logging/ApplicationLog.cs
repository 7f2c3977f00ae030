using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Log for code that has no logger of its own; written to the trace listeners.
/// </summary>
public static class ApplicationLog
{
    public static void WriteError(Exception exception) => Trace.TraceError(exception.ToString());

    public static void WriteInfo(string message) => Trace.TraceInformation(message);
}
