/*
 * Adds a logging shorthand and a projection that skips and logs items whose selector throws.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Extensions;

public static class LoggerExtensions
{
    /// <summary>
    /// The message is an argument, not the template, so braces in it are never read as
    /// placeholders.
    /// </summary>
    public static void LogInformationMessage(this ILogger logger, string message) => logger.LogInformation("{Message}", message);
}

public static class EnumerableExtensions
{
    /// <summary>
    /// Items whose selector throws are logged and left out.
    /// </summary>
    public static IEnumerable<TResult> SelectWithErrorHandling<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector)
    {
        foreach (var item in source)
        {
            // result is declared outside the try because C# forbids yield return inside a try that
            // has a catch.
            TResult result;
            try
            {
                result = selector(item);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
                continue;
            }

            yield return result;
        }
    }
}
