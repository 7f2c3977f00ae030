using System.Diagnostics;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
    /// <summary>
    /// Measures the task until the result is disposed and writes the time to the debug output.
    /// </summary>
    public static IDisposable Task([CallerMemberName] string? name = null, object? data = null)
    {
        var stopwatch = Stopwatch.StartNew();
        return Disposable.Create(() => Debug.WriteLine($"{name} {data}: {stopwatch.ElapsedMilliseconds} ms"));
    }
}
