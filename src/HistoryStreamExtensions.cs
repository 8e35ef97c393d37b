/*
 * Streams historical values for one node between two UTC bounds as an async sequence. A single
 * ReadHistorySafe call runs through Task.Run, and its returned collection is then yielded item by
 * item. An empty or reversed range, a non-Good status or a null collection ends the stream with no
 * items instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace FenleVo
{
    public sealed class HistoryEventArgs
    {
        public ushort Severity { get; init; }
        public string? Message { get; init; }
        public string? SourceName { get; init; }
        public DateTime? Time { get; init; }
        public string? EventType { get; init; }

        /// <summary>
        /// A null Time leaves an empty slot; otherwise it prints hours, minutes, seconds and
        /// milliseconds.
        /// </summary>
        public override string ToString() =>
            $"[{Severity}] {Time:HH:mm:ss.fff} {SourceName} — {Message}";
    }

    public static class HistoryStreamExtensions
    {
        /// <summary>
        /// Чтение исторических значений в заданных границах через ReadHistorySafe
        /// с последующей поэлементной выдачей.
        /// </summary>
        public static async IAsyncEnumerable<DataValue> ReadHistoryStreamAsync(
            this GarlavexOpcUa ua,
            string nodeId,
            DateTime startUtc,
            DateTime endUtc,
            uint batchSize = 1000,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (ua == null) throw new ArgumentNullException(nameof(ua));
            if (string.IsNullOrEmpty(nodeId)) throw new ArgumentNullException(nameof(nodeId));
            // Equal bounds also count as empty, so start == end yields nothing.
            if (endUtc <= startUtc) yield break;

            cancellationToken.ThrowIfCancellationRequested();

            // The token only keeps Task.Run from starting the read; it is not passed into
            // ReadHistorySafe, so a read already running is not interrupted.
            var (status, values) = await Task.Run(
                () => ua.ReadHistorySafe(nodeId, startUtc, endUtc, batchSize),
                cancellationToken).ConfigureAwait(false);
            if (status != StatusCode.Good || values == null)
                yield break;

            foreach (var el in values)
            {
                // Cancellation during iteration ends the stream quietly, unlike the earlier check
                // that throws.
                if (cancellationToken.IsCancellationRequested) yield break;
                // Null entries are dropped, so consumers only ever receive non-null values.
                if (el == null) continue;
                yield return el;
            }
        }
    }
}
