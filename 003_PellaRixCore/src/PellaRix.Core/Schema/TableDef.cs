using System.Collections.Immutable;

namespace PellaRix.Core.Schema;

/// <summary>Canonical view of one base table.</summary>
public sealed record TableDef(
    string Name,
    string Engine = "InnoDB",
    string CharacterSet = "",
    string Collation = "",
    string Comment = "",
    string RowFormat = "",
    long? AutoIncrement = null,
    ImmutableArray<ColumnDef> Columns = default,
    ImmutableArray<IndexDef> Indexes = default,
    ImmutableArray<ForeignKeyDef> ForeignKeys = default,
    ImmutableArray<CheckDef> Checks = default,
    ImmutableArray<PartitionDef> Partitions = default,
    bool IsSystemVersioned = false)
{
    /// <summary>Columns in physical ascending order.</summary>
    public ImmutableArray<ColumnDef> SafeColumns => Columns.IsDefault ? [] : Columns;

    /// <summary>Indexes including the primary key when the server exposes one.</summary>
    public ImmutableArray<IndexDef> SafeIndexes => Indexes.IsDefault ? [] : Indexes;

    /// <summary>Foreign keys owned by this table.</summary>
    public ImmutableArray<ForeignKeyDef> SafeForeignKeys => ForeignKeys.IsDefault ? [] : ForeignKeys;

    /// <summary>CHECK constraints owned by this table.</summary>
    public ImmutableArray<CheckDef> SafeChecks => Checks.IsDefault ? [] : Checks;

    /// <summary>Partition definitions in ordinal order where the server can represent ordinals.</summary>
    public ImmutableArray<PartitionDef> SafePartitions => Partitions.IsDefault ? [] : Partitions;

    /// <summary>The primary-key index, if present.</summary>
    public IndexDef? PrimaryKey => SafeIndexes.FirstOrDefault(static index => index.IsPrimary);

    /// <summary>Whether this table is partitioned.</summary>
    public bool IsPartitioned => !SafePartitions.IsEmpty;

    /// <summary>Gets a column by ordinal-independent name using MySQL ASCII case-insensitive identifiers.</summary>
    public ColumnDef? Column(string name) =>
        SafeColumns.FirstOrDefault(column => string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase));
}
