using System.Runtime.CompilerServices;
using PellaRix.Core.Connections;

namespace PellaRix.Core.Schema;

/// <summary>
/// Persisted comparison target.
///
/// A snapshot is intentionally a normal product of existing capture and binding:
/// it can ultimately come from MySQL/TiDB, an DravonixMySql bundle, or a confirmed
/// Alteration Workspace state. The storage layer serializes this record; the
/// diff and planner operate on the contained <see cref="SchemaModel"/> only.
/// </summary>
public sealed record SchemaSnapshot(
    int FormatVersion,
    string Name,
    string Note,
    DateTime CapturedUtc,
    string Database,
    EngineKind Engine,
    string ServerVersion,
    SchemaModel Schema)
{
    public const int CurrentFormatVersion = 1;
    public const string FileExtension = ".snapshot.json";

    /// <summary>Captures a canonical comparand from an existing model.</summary>
    public static SchemaSnapshot Capture(
        SchemaModel schema,
        string name,
        string note = "",
        DateTime? capturedUtc = null)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new SchemaSnapshot(
            CurrentFormatVersion,
            name,
            note,
            capturedUtc ?? DateTime.UtcNow,
            schema.Name,
            schema.Server.Engine,
            schema.Server.VersionText,
            SchemaCanonicalizer.Canonicalize(schema));
    }

    public int ObjectCount => Schema.ObjectCount;

    public string Display => $"{Name} · {Database} · {CapturedUtc.ToLocalTime():yyyy-MM-dd HH:mm} · {ObjectCount} objetos";

    public string SuggestedFileName => $"{Database}-{CapturedUtc:yyyyMMdd-HHmmss}{FileExtension}";
}

/// <summary>Brings a model into a canonical normal form: collections are sorted stably and volatile values
/// such as the AUTO_INCREMENT counter are cleared.</summary>
public static class SchemaCanonicalizer
{
    public static SchemaModel Canonicalize(SchemaModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        return model with
        {
            Tables = [.. model.SafeTables
                .Select(Canonicalize)
                .OrderBy(table => table.Name, StringComparer.Ordinal)],
            Views = [.. model.SafeViews.OrderBy(view => view.Name, StringComparer.Ordinal)],
            Routines = [.. model.SafeRoutines
                .Select(routine => routine with
                {
                    Parameters = [.. routine.SafeParameters.OrderBy(parameter => parameter.Ordinal)],
                })
                .OrderBy(routine => routine.Kind)
                .ThenBy(routine => routine.Name, StringComparer.Ordinal)],
            Triggers = [.. model.SafeTriggers.OrderBy(trigger => trigger.Name, StringComparer.Ordinal)],
            Events = [.. model.SafeEvents.OrderBy(scheduled => scheduled.Name, StringComparer.Ordinal)],
            Sequences = [.. model.SafeSequences.OrderBy(sequence => sequence.Name, StringComparer.Ordinal)],
        };
    }

    public static TableDef Canonicalize(TableDef table)
    {
        ArgumentNullException.ThrowIfNull(table);

        return table with
        {
            AutoIncrement = null,
            Columns = [.. table.SafeColumns.OrderBy(column => column.Ordinal)],
            Indexes = [.. table.SafeIndexes
                .Select(index => index with { Columns = [.. index.SafeColumns.OrderBy(column => column.Ordinal)] })
                .OrderByDescending(index => index.IsPrimary)
                .ThenBy(index => index.Name, StringComparer.Ordinal)],
            ForeignKeys = [.. table.SafeForeignKeys.OrderBy(key => key.Name, StringComparer.Ordinal)],
            Checks = [.. table.SafeChecks.OrderBy(check => check.Name, StringComparer.Ordinal)],
            Partitions = [.. table.SafePartitions.OrderBy(partition => partition.Ordinal)],
        };
    }
}
