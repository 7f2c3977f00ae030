using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui
{
    /// <summary>
    /// Extension methods for <see cref="IAsyncEnumerable{T}"/> related to <see cref="UiRequestResponse"/>
    /// </summary>
    public static class AsyncEnumerableUiRequestExtensions
    {
        /// <summary>
        /// Allocated once and reused for every item written.
        /// </summary>
        private static readonly byte[] NewLine = "\n"u8.ToArray();

        /// <summary>
        /// Writes <paramref name="items"/> to provided <paramref name="stream"/> as new-line delimited JSON (ndjson). This means that the
        /// items are separated with a new-line in addition to being serialized to a JSON string.
        /// </summary>
        public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T?> items, Stream stream, CancellationToken cancellationToken = default)
        {
            await foreach (var item in items.WithCancellation(cancellationToken))
            {
                // Non-indented output keeps each item on one line, which ndjson needs. A null item
                // is written as JSON null.
                await JsonSerializer.SerializeAsync(stream, item, UiRequestJsonOptions.DefaultNotIndented);
                await stream.WriteAsync(NewLine, cancellationToken);
                // Flushing per item sends each line to the reader as soon as it is produced, not
                // when the buffer fills.
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}
