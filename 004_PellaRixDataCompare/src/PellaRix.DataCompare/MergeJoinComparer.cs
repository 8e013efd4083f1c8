/*
 * Compares two key-ordered row streams in one forward pass without buffering either side. At each
 * step the two current keys are compared. The smaller key is reported as present on one side only,
 * and only that side advances. Equal keys have their selected cells compared, and then both sides
 * advance. Every row adds to one of four counters. Differences also go to a capped sample and,
 * when a callback is supplied, to that callback with the full rows. The result carries the counts,
 * the sample and the elapsed time.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using PellaRix.Core.Data;
using PellaRix.Core.Projects;

namespace PellaRix.DataCompare;

/// <summary>
/// Streams two key-ordered sequences and classifies every row.
/// </summary>
/// <remarks>
/// Both inputs must be ordered ascending by the same key columns. This class relies on that
/// order rather than sorting, which would force full materialisation. A mis-ordered or
/// duplicate-keyed input produces wrong results, not an error.
/// </remarks>
public static class MergeJoinComparer
{
    /// <summary>Merges the two ordered sequences and returns the counts and a bounded sample of differences.</summary>
    public static async Task<TableCompareResult> CompareAsync(
        IAsyncEnumerable<DataRow> source, IAsyncEnumerable<DataRow> target,
        ImmutableArray<string> columns, ImmutableArray<int> comparedColumns,
        string sourceTable, string targetTable, ImmutableArray<string> keyColumns,
        Func<RowDifference, DataRow?, DataRow?, Task>? onDifference = null,
        int maxSamples = TableCompareResult.MaxSamples,
        DataTolerances? tolerances = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // A null tolerance set falls back to exact comparison, for key ordering and cell equality
        // alike.
        var applied = tolerances ?? DataTolerances.Exact;
        var started = Stopwatch.GetTimestamp();
        long equal = 0, different = 0, onlyInSource = 0, onlyInTarget = 0;
        var samples = ImmutableArray.CreateBuilder<RowDifference>();

        // Both enumerators are disposed asynchronously on every exit, including cancellation or an
        // exception from the callback.
        await using var left = source.GetAsyncEnumerator(cancellationToken);
        await using var right = target.GetAsyncEnumerator(cancellationToken);

        // Each side is primed once; hasLeft and hasRight then tell whether Current holds a live
        // row.
        var hasLeft = await left.MoveNextAsync().ConfigureAwait(false);
        var hasRight = await right.MoveNextAsync().ConfigureAwait(false);

        // The loop runs until both sides are exhausted, so once one side ends, every remaining row
        // of the other is reported as one-sided.
        while (hasLeft || hasRight)
        {
            // Cancellation is checked once per row. An exhausted side sorts after the other: with
            // no target row left, order is -1 and the source row counts as only in source. For
            // example, source key 3 against target key 5 gives a negative order, so 3 is reported
            // only in source and only the source advances; if its next key is 5, the two rows then
            // pair.
            cancellationToken.ThrowIfCancellationRequested();
            // Keys are compared under the run's own tolerances.
            var order = !hasRight ? -1
                : !hasLeft ? 1
                : ValueComparer.CompareKeys(left.Current.Key, right.Current.Key, applied);

            if (order < 0)
            {
                onlyInSource++;
                var difference = new RowDifference(RowState.OnlyInSource, left.Current.Key, default);
                Record(samples, difference, maxSamples);
                // The callback is awaited before MoveNextAsync, because advancing may replace
                // Current with the next row.
                if (onDifference is not null) await onDifference(difference, left.Current, null).ConfigureAwait(false);
                hasLeft = await left.MoveNextAsync().ConfigureAwait(false);
            }
            else if (order > 0)
            {
                onlyInTarget++;
                var difference = new RowDifference(RowState.OnlyInTarget, right.Current.Key, default);
                Record(samples, difference, maxSamples);
                if (onDifference is not null) await onDifference(difference, null, right.Current).ConfigureAwait(false);
                hasRight = await right.MoveNextAsync().ConfigureAwait(false);
            }
            else
            {
                // For matching keys only the columns listed in comparedColumns are checked, and an
                // empty result means the row counts as equal.
                var cells = CompareCells(left.Current, right.Current, columns, comparedColumns, applied);
                if (cells.IsEmpty)
                {
                    equal++;
                }
                else
                {
                    different++;
                    var difference = new RowDifference(RowState.Different, left.Current.Key, cells);
                    Record(samples, difference, maxSamples);
                    if (onDifference is not null) await onDifference(difference, left.Current, right.Current).ConfigureAwait(false);
                }
                hasLeft = await left.MoveNextAsync().ConfigureAwait(false);
                hasRight = await right.MoveNextAsync().ConfigureAwait(false);
            }
        }

        // The elapsed time covers the whole merge, awaited callbacks included.
        return new TableCompareResult(
            sourceTable, targetTable, keyColumns,
            equal, different, onlyInSource, onlyInTarget,
            samples.ToImmutable(), Stopwatch.GetElapsedTime(started));
    }

    private static ImmutableArray<CellDifference> CompareCells(
        DataRow source, DataRow target, ImmutableArray<string> columns,
        ImmutableArray<int> comparedColumns, DataTolerances tolerances)
    {
        var cells = ImmutableArray.CreateBuilder<CellDifference>();
        foreach (var index in comparedColumns)
        {
            // A column index past the end of either row's values is skipped, so it is never
            // reported as a difference.
            if (index >= source.Values.Length || index >= target.Values.Length) continue;
            var left = source.Values[index];
            var right = target.Values[index];
            if (ValueComparer.AreEqual(left, right, tolerances)) continue;
            // Without a column name at that index the cell is labelled by position; index 7 with
            // five names becomes #7.
            cells.Add(new CellDifference(index < columns.Length ? columns[index] : $"#{index}", left, right));
        }
        return cells.ToImmutable();
    }

    /// <summary>
    /// A max of zero or less keeps no samples at all.
    /// </summary>
    private static void Record(
        ImmutableArray<RowDifference>.Builder samples, RowDifference difference, int max)
    {
        // Counts continue past the cap; only the retained sample is bounded.
        if (samples.Count < max) samples.Add(difference);
    }
}
