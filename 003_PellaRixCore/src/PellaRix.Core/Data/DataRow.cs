using System;
using System.Collections.Immutable;
using System.Linq;

namespace PellaRix.Core.Data;

/// <summary>
/// The Spanish name of a <see cref="RowState"/>, for a column and for a tooltip.
/// </summary>
public static class RowStateNames
{
    /// <summary>
    /// Spanish, because a state is something the operator reads and decides on,
    /// not something the machine keeps.
    /// </summary>
    public static string Display(RowState state) => state switch
    {
        RowState.Equal => "Igual",
        RowState.Different => "Diferente",
        RowState.OnlyInSource => "Solo en origen",
        RowState.OnlyInTarget => "Solo en destino",
        _ => state.ToString(),
    };

    /// <summary>
    /// The SQL verb that would bring the target in line for this state; empty
    /// when there is nothing to change.
    /// </summary>
    public static string Statement(RowState state) => state switch
    {
        RowState.Different => "UPDATE",
        RowState.OnlyInSource => "INSERT",
        RowState.OnlyInTarget => "DELETE",
        _ => string.Empty,
    };
}

/// <summary>
/// One row out of a data reader: its primary key, and every column
/// by ordinal.
/// </summary>
/// <remarks>
/// <see cref="Key"/> answers "which row is this" rather than "what
/// is in it".
/// </remarks>
/// <param name="Key">The primary-key values, in key order.</param>
/// <param name="Values">Every column, including the key, in reader ordinal order.</param>
public sealed record DataRow(ImmutableArray<object?> Key, ImmutableArray<object?> Values);

/// <summary>
/// One cell that differs between two versions of the same row.
/// </summary>
/// <param name="Column">The column name as it appears in the result set.</param>
/// <param name="SourceValue">The value in the source database.</param>
/// <param name="TargetValue">The value in the target database.</param>
public sealed record CellDifference(string Column, object? SourceValue, object? TargetValue)
{
    /// <summary>
    /// Human-readable form of a cell value for the comparison matrix: dates
    /// without milliseconds, a length for bytes rather than their content.
    /// </summary>
    public static string Format(object? value) => value switch
    {
        null => "(NULL)",
        byte[] bytes => $"({bytes.Length} bytes)",
        DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Tooltip fragment: Source → Target with the same formatting as the
    /// matrix, so hovering a cell tells the same story the grid already told.
    /// </summary>
    public string Display => $"{Format(SourceValue)} → {Format(TargetValue)}";
}

/// <summary>
/// A difference between one row in source and one in target.
/// </summary>
/// <param name="State">What kind of difference this is.</param>
/// <param name="Key">The primary key, used to label the row in the matrix.</param>
/// <param name="Cells">The columns that differ; empty for an insert or a delete.</param>
public sealed record RowDifference(RowState State, ImmutableArray<object?> Key, ImmutableArray<CellDifference> Cells = default)
{
    /// <summary>
    /// <see cref="Cells"/>, or an empty array when it was left at its default,
    /// so callers need not repeat the IsDefault check.
    /// </summary>
    public ImmutableArray<CellDifference> SafeCells => Cells.IsDefault ? ImmutableArray<CellDifference>.Empty : Cells;

    /// <summary>
    /// Key components joined for the Primary-key column of the matrix.
    /// </summary>
    public string KeyDisplay => string.Join(", ", Key.Select(CellDifference.Format));
}
