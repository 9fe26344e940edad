/*
 * Streams an async sequence to a response as newline-delimited JSON: each item becomes compact
 * JSON using its declared type T, then a newline, so each line holds one item.
 */
using System.Text;
using System.Text.Json;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.Ui
{
    public static class AsyncEnumerableUiRequestExtensions
    {
        private static readonly byte[] NewLine = Encoding.UTF8.GetBytes("\n");

        public static async Task WriteToNdJsonStreamAsync<T>(
            this IAsyncEnumerable<T> items,
            Stream stream,
            CancellationToken cancellationToken = default)
        {
            await using var enumerator = items.WithCancellation(cancellationToken).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    enumerator.Current,
                    typeof(T),
                    UiRequestJsonOptions.DefaultNotIndented);
                await stream.WriteAsync(NewLine, cancellationToken);
                // Flushing after every item lets the client read each line as it is produced
                // instead of when the sequence ends.
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}
