using System.Collections.Immutable;
using System.Linq;

namespace PellaRix.Core.Schema;

/// <summary>An index on a base table, including its UNIQUE / PRIMARY flags.</summary>
/// <param name="Name">Index name (<c>PRIMARY</c> for the primary key).</param>
/// <param name="IsUnique">True for unique indexes (including the primary key).</param>
/// <param name="IsPrimary">True only for the primary key.</param>
/// <param name="IndexType">Index algorithm as MySQL reports it: <c>BTREE</c>, <c>HASH</c>, <c>RTREE</c>, <c>FULLTEXT</c>, <c>SPATIAL</c>.</param>
/// <param name="Columns">The indexed columns, in index order, including prefix lengths and descending flags.</param>
/// <param name="IsVisible">False for indexes MySQL flags as invisible (not used by the optimizer).</param>
/// <param name="Comment">The index comment, possibly empty.</param>
public sealed record IndexDef(
    string Name,
    bool IsUnique = false,
    bool IsPrimary = false,
    string IndexType = "BTREE",
    ImmutableArray<IndexColumn> Columns = default,
    bool IsVisible = true,
    string Comment = "")
{
    /// <summary>Indexed columns in order; an empty array when the source did not populate them.</summary>
    public ImmutableArray<IndexColumn> SafeColumns => Columns.IsDefault ? ImmutableArray<IndexColumn>.Empty : Columns;

    /// <summary>
    /// Name-independent fingerprint for drift comparison: uniqueness, index type and
    /// the ordered column list (an expression for a functional part) with prefix lengths and directions.
    /// </summary>
    public string Signature =>
        (IsUnique ? "U" : "N") + ":" + IndexType + ":" +
        string.Join(",", SafeColumns.OrderBy(column => column.Ordinal)
            .Select(column => (column.Name ?? "(" + column.Expression + ")") + (column.PrefixLength is { } prefix ? $"({prefix})" : "") +
                              (column.Descending ? " DESC" : "")));
}

/// <summary>A foreign key on a base table, in child→referenced direction.</summary>
/// <param name="Name">Constraint name.</param>
/// <param name="Columns">Child-side columns, in constraint ordinal order.</param>
/// <param name="ReferencedSchema">Referenced schema; may differ from the owner's for cross-database references.</param>
/// <param name="ReferencedTable">Referenced table name.</param>
/// <param name="ReferencedColumns">Referenced-side columns, ordinal-aligned with <paramref name="Columns"/>.</param>
/// <param name="OnUpdate">Action taken when a referenced key is updated.</param>
/// <param name="OnDelete">Action taken when a referenced row is deleted.</param>
public sealed record ForeignKeyDef(
    string Name,
    ImmutableArray<string> Columns,
    string ReferencedSchema,
    string ReferencedTable,
    ImmutableArray<string> ReferencedColumns,
    ForeignKeyAction OnUpdate = ForeignKeyAction.NoAction,
    ForeignKeyAction OnDelete = ForeignKeyAction.NoAction)
{
    /// <summary>Columns -> referenced.table(columns) shape plus cascade actions, for drift comparison.</summary>
    public string Signature =>
        $"{string.Join(",", Columns)}->{ReferencedSchema}.{ReferencedTable}" +
        $"({string.Join(",", ReferencedColumns)}):{OnUpdate}:{OnDelete}";

    /// <summary>True when the referenced table lives outside the owning schema.</summary>
    public bool IsCrossDatabase(string ownSchema) =>
        !string.IsNullOrEmpty(ReferencedSchema) &&
        !string.Equals(ReferencedSchema, ownSchema, System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>A CHECK constraint on a base table.</summary>
/// <param name="Name">Constraint name.</param>
/// <param name="Clause">The check expression as MySQL reports it.</param>
/// <param name="Enforced">False for constraints MySQL flags as not enforced.</param>
public sealed record CheckDef(string Name, string Clause, bool Enforced = true);

/// <summary>One partition of a partitioned base table.</summary>
/// <param name="Name">Partition name.</param>
/// <param name="Ordinal">Partition position as MySQL reports it.</param>
/// <param name="Method">Partitioning method (RANGE, HASH, LIST, KEY and their variants).</param>
/// <param name="Expression">The partitioning expression text.</param>
/// <param name="Description">The DESCRIPTION clause (LESS THAN / IN value-set) as written.</param>
public sealed record PartitionDef(string Name, int Ordinal, string Method, string Expression, string Description);
