/*
 * Builds a canonical copy of a schema model so that two schemas can be compared without reporting
 * differences the compare options declare irrelevant. The model-level Normalize is the entry
 * point: it rebuilds every table, view, routine, trigger and event through the matching overload,
 * producing record copies with `with` and leaving the input untouched. Each overload either blanks
 * or canonicalises fields according to the option flags, such as comments, definers, collations,
 * engines, generated constraint names, integer display widths and defaults. Free-text SQL goes
 * through NormalizeBody. View, routine, trigger and event bodies receive the model name as their
 * own schema plus the mapping set, while check clauses and generated-column expressions receive
 * neither.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Core.Sql;

namespace PellaRix.Schema;

/// <summary>
/// Produces a canonical model for a schema comparison.
/// </summary>
public static partial class SchemaNormalizer
{
    /// <summary>
    /// Tables are handed only the model name, which reaches their foreign keys. The other object
    /// kinds also get the mappings so that qualifiers inside their bodies can be rewritten. With
    /// IgnoreCollation set, both collation and character set become empty strings.
    /// </summary>
    public static SchemaModel Normalize(SchemaModel model, SchemaCompareOptions options, DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);

        return model with
        {
            Collation = options.IgnoreCollation ? string.Empty : CanonicalCollation(model.Collation, options),
            CharacterSet = options.IgnoreCollation ? string.Empty : model.CharacterSet,
            Tables = model.SafeTables.Select(table => Normalize(table, options, model.Name)).ToImmutableArray(),
            Views = model.SafeViews.Select(view => Normalize(view, options, model.Name, mappings)).ToImmutableArray(),
            Routines = model.SafeRoutines.Select(routine => Normalize(routine, options, model.Name, mappings)).ToImmutableArray(),
            Triggers = model.SafeTriggers.Select(trigger => Normalize(trigger, options, model.Name, mappings)).ToImmutableArray(),
            Events = model.SafeEvents.Select(ev => Normalize(ev, options, model.Name, mappings)).ToImmutableArray()
        };
    }

    /// <summary>MySQL prints legacy <c>int(11)</c>/<c>tinyint(3) unsigned</c>; newer servers drop the width.</summary>
    public static string StripIntegerDisplayWidth(string columnType, string dataType)
    {
        ArgumentNullException.ThrowIfNull(columnType);

        // A null type throws above, but an empty one is returned unchanged rather than run through
        // the type lookup.
        if (string.IsNullOrEmpty(columnType))
        {
            return columnType;
        }

        // When no data type is supplied, the base type is cut from the column type itself:
        // "int(11) unsigned" gives "int", which is in the integer set, so the width is stripped.
        var type = string.IsNullOrEmpty(dataType) ? BaseTypeOf(columnType) : dataType;
        if (!s_integerTypes.Contains(type))
        {
            return columnType;
        }

        // tinyint(1) is the boolean representation; its width is meaningful and must survive.
        if (IsBooleanTinyInt(columnType))
        {
            return columnType;
        }

        // Every parenthesised run of digits is removed, so "int(11) unsigned" becomes "int
        // unsigned" and "bigint(20)" becomes "bigint".
        return IntegerWidthPattern().Replace(columnType, string.Empty);
    }

    /// <summary>Boolean columns are stored as a one-wide tinyint.</summary>
    public static bool IsBooleanTinyInt(string columnType) =>
        !string.IsNullOrEmpty(columnType) && columnType.StartsWith("tinyint(1)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>current_timestamp</c> in SQL defaults is written with or without parentheses and in any case.
    /// These spellings collapse to a single canonical form so no server reports a spurious default change.
    /// </summary>
    public static string? NormalizeDefault(string? value)
    {
        if (value is null)
        {
            return null;
        }

        // Surrounding whitespace is dropped first, so a whitespace-only default comes back as an
        // empty string, not null.
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return trimmed;
        }

        // The pattern is anchored at both ends, so only a value that is nothing but a timestamp
        // call is rewritten, never an expression containing one.
        var timestamp = CurrentTimestampPattern().Match(trimmed);
        if (timestamp.Success)
        {
            var precision = timestamp.Groups["precision"].Value;
            // "current_timestamp ( 6 )" gives "CURRENT_TIMESTAMP(6)", while "current_timestamp()"
            // has an empty precision group and gives the bare "CURRENT_TIMESTAMP".
            return precision.Length > 0 ? "CURRENT_TIMESTAMP(" + precision + ")" : "CURRENT_TIMESTAMP";
        }

        // Any casing of null becomes upper-case "NULL". Every other default is kept as trimmed,
        // with its case intact.
        return string.Equals(trimmed, "NULL", StringComparison.OrdinalIgnoreCase) ? "NULL" : trimmed;
    }

    public static TableDef Normalize(TableDef table, SchemaCompareOptions options, string ownSchema = "")
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);

        var columns = table.SafeColumns.Select(column => Normalize(column, options)).ToArray();
        // Sorting by name and renumbering ordinals from 1 makes two tables with the same columns
        // in different positions produce identical column lists. For example, columns b then a
        // become a with ordinal 1 and b with ordinal 2.
        if (options.IgnoreColumnOrder)
        {
            columns = columns
                .OrderBy(column => column.Name, StringComparer.OrdinalIgnoreCase)
                .Select((column, index) => column with { Ordinal = index + 1 })
                .ToArray();
        }

        return table with
        {
            AutoIncrement = options.IgnoreAutoIncrementCounter ? null : table.AutoIncrement,
            Engine = options.IgnoreTableEngine ? string.Empty : table.Engine,
            RowFormat = options.IgnoreRowFormat ? string.Empty : table.RowFormat,
            Comment = options.IgnoreComments ? string.Empty : table.Comment,
            Collation = options.IgnoreCollation ? string.Empty : CanonicalCollation(table.Collation, options),
            CharacterSet = options.IgnoreCollation ? string.Empty : table.CharacterSet,
            Columns = columns.ToImmutableArray(),
            Indexes = table.SafeIndexes.Select(index => Normalize(index, table, options)).ToImmutableArray(),
            ForeignKeys = table.SafeForeignKeys.Select(key => Normalize(key, table, options, ownSchema)).ToImmutableArray(),
            Checks = table.SafeChecks.Select(check => Normalize(check, table, options)).ToImmutableArray(),
            Partitions = options.IgnorePartitions ? ImmutableArray<PartitionDef>.Empty : table.SafePartitions
        };
    }

    public static ColumnDef Normalize(ColumnDef column, SchemaCompareOptions options)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(options);

        // The width is stripped before lower-casing, and the integer-type lookup is
        // case-insensitive, so "INT(11)" still becomes "int".
        var type = options.IgnoreIntegerDisplayWidth
            ? StripIntegerDisplayWidth(column.ColumnType, column.DataType)
            : column.ColumnType;

        // Unlike tables and views, which use empty strings, an ignored column character set and
        // collation become null.
        return column with
        {
            ColumnType = type.ToLowerInvariant(),
            DataType = column.DataType.ToLowerInvariant(),
            Default = options.NormalizeEquivalentDefaults ? NormalizeDefault(column.Default) : column.Default,
            Comment = options.IgnoreComments ? string.Empty : column.Comment,
            CharacterSet = options.IgnoreCollation ? null : column.CharacterSet,
            Collation = options.IgnoreCollation ? null : CanonicalCollation(column.Collation, options),
            Extra = NormalizeExtra(column.Extra),
            GenerationExpression = NormalizeBody(column.GenerationExpression, options)
        };
    }

    public static IndexDef Normalize(IndexDef index, TableDef table, SchemaCompareOptions options)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);

        // A name recognised as generated is blanked, so two auto-named indexes over the same
        // columns compare equal even though the server chose different names.
        var name = options.IgnoreGeneratedConstraintNames && GeneratedNames.IsGeneratedIndexName(index)
            ? string.Empty
            : index.Name;

        return index with
        {
            Name = name,
            IndexType = index.IndexType.ToUpperInvariant(),
            Comment = options.IgnoreComments ? string.Empty : index.Comment
        };
    }

    public static ForeignKeyDef Normalize(ForeignKeyDef key, TableDef table, SchemaCompareOptions options, string ownSchema = "")
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);

        var name = options.IgnoreGeneratedConstraintNames && GeneratedNames.IsGeneratedForeignKeyName(key.Name, table.Name)
            ? string.Empty
            : key.Name;

        // Two databases on the same server are routinely named differently, so a cross-database
        // reference that names its own schema is canonicalised to the unqualified form before the
        // mapping layer compares it. A cross-database reference to *another* database keeps its
        // qualifier: it still has somewhere real to resolve against.
        var selfReferenced = !string.IsNullOrEmpty(ownSchema)
            && string.Equals(key.ReferencedSchema, ownSchema, StringComparison.OrdinalIgnoreCase);
        // For example, with own schema "shop", a reference to "SHOP" becomes unqualified, while
        // "audit" stays. An empty own schema never strips anything. SET DEFAULT is mapped to NO
        // ACTION, so those two actions compare equal.
        return key with
        {
            Name = name,
            ReferencedSchema = selfReferenced ? string.Empty : key.ReferencedSchema,
            OnUpdate = CanonicalAction(key.OnUpdate),
            OnDelete = CanonicalAction(key.OnDelete)
        };
    }

    public static CheckDef Normalize(CheckDef check, TableDef table, SchemaCompareOptions options)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);

        // The check clause goes through body normalisation without an own schema or mappings, so
        // qualifiers inside it are rewritten only as QualifiedReferences does with empty inputs.
        var name = options.IgnoreGeneratedConstraintNames && GeneratedNames.IsGeneratedCheckName(check.Name, table.Name)
            ? string.Empty
            : check.Name;

        return check with
        {
            Name = name,
            Clause = NormalizeBody(check.Clause, options)
        };
    }

    public static ViewDef Normalize(ViewDef view, SchemaCompareOptions options, string ownSchema = "", DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(options);

        // IgnoreDefiner clears the security type along with the definer.
        return view with
        {
            Definition = NormalizeBody(view.Definition, options, ownSchema, mappings),
            Definer = options.IgnoreDefiner ? string.Empty : view.Definer,
            SecurityType = options.IgnoreDefiner ? string.Empty : view.SecurityType,
            Collation = options.IgnoreCollation ? string.Empty : CanonicalCollation(view.Collation, options),
            CharacterSet = options.IgnoreCollation ? string.Empty : view.CharacterSet
        };
    }

    public static RoutineDef Normalize(RoutineDef routine, SchemaCompareOptions options, string ownSchema = "", DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(routine);
        ArgumentNullException.ThrowIfNull(options);

        // The return type and each parameter type have no separate data type, so their base type
        // is cut from the text itself. "INT(10) UNSIGNED" becomes "int unsigned" when widths are
        // ignored, and is only lower-cased otherwise.
        return routine with
        {
            Body = NormalizeBody(routine.Body, options, ownSchema, mappings),
            ReturnType = options.IgnoreIntegerDisplayWidth
                ? StripIntegerDisplayWidth(routine.ReturnType, BaseTypeOf(routine.ReturnType)).ToLowerInvariant()
                : routine.ReturnType.ToLowerInvariant(),
            Definer = options.IgnoreDefiner ? string.Empty : routine.Definer,
            SecurityType = options.IgnoreDefiner ? string.Empty : routine.SecurityType,
            Comment = options.IgnoreComments ? string.Empty : routine.Comment,
            Parameters = routine.SafeParameters
                .Select(parameter => parameter with
                {
                    DataType = options.IgnoreIntegerDisplayWidth
                        ? StripIntegerDisplayWidth(parameter.DataType, BaseTypeOf(parameter.DataType)).ToLowerInvariant()
                        : parameter.DataType.ToLowerInvariant()
                })
                .ToImmutableArray()
        };
    }

    public static TriggerDef Normalize(TriggerDef trigger, SchemaCompareOptions options, string ownSchema = "", DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        ArgumentNullException.ThrowIfNull(options);

        return trigger with
        {
            Statement = NormalizeBody(trigger.Statement, options, ownSchema, mappings),
            Definer = options.IgnoreDefiner ? string.Empty : trigger.Definer
        };
    }

    public static EventDef Normalize(EventDef ev, SchemaCompareOptions options, string ownSchema = "", DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(ev);
        ArgumentNullException.ThrowIfNull(options);

        // Interval field, status and completion behaviour are always upper-cased, whatever the
        // options, so only their spelling's case is discarded.
        return ev with
        {
            Body = NormalizeBody(ev.Body, options, ownSchema, mappings),
            Definer = options.IgnoreDefiner ? string.Empty : ev.Definer,
            Comment = options.IgnoreComments ? string.Empty : ev.Comment,
            IntervalField = ev.IntervalField.ToUpperInvariant(),
            Status = ev.Status.ToUpperInvariant(),
            OnCompletion = ev.OnCompletion.ToUpperInvariant()
        };
    }

    public static string NormalizeBody(
        string? body,
        SchemaCompareOptions options,
        string ownSchema = "",
        DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Null, empty and whitespace-only bodies all collapse to an empty string, so a missing
        // body equals a blank one.
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        // Schema qualifiers differ between two databases by design; rewriting them before
        // tokenising is what lets logically identical view/routine definitions compare equal.
        body = QualifiedReferences.Rewrite(body, ownSchema, mappings);
        // The first flag passed is on whenever either IgnoreComments or IgnoreWhitespace is set.
        // IgnoreWhitespace and IgnoreKeywordCase are then passed on their own.
        return SqlTokenizer.Normalize(
            body,
            options.IgnoreComments || options.IgnoreWhitespace,
            options.IgnoreWhitespace,
            options.IgnoreKeywordCase);
    }

    private static string NormalizeExtra(string? extra)
    {
        if (string.IsNullOrWhiteSpace(extra))
        {
            return string.Empty;
        }

        // For example, "DEFAULT_GENERATED on update CURRENT_TIMESTAMP()" is lower-cased first, so
        // the ordinal replacements below match whatever case the server printed.
        var normalized = extra.Trim().ToLowerInvariant();

        // The DEFAULT_GENERATED marker and the spelling of a timestamp default
        // (<c>CURRENT_TIMESTAMP()</c> vs <c>CURRENT_TIMESTAMP</c>) are presentation, not structure.
        normalized = normalized
            .Replace("default_generated", string.Empty, StringComparison.Ordinal)
            .Trim();

        // Continuing the example, "on update current_timestamp()" becomes "on update
        // current_timestamp". A value that held only the marker is now empty.
        normalized = normalized
            .Replace("current_timestamp()", "current_timestamp", StringComparison.Ordinal);

        // Removing the marker can leave doubled interior spaces, so every whitespace run collapses
        // to a single space.
        return Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    private static string CanonicalCollation(string? collation, SchemaCompareOptions options)
    {
        // A missing collation becomes an empty string rather than null, even though column callers
        // may later store null when collation is ignored.
        if (string.IsNullOrWhiteSpace(collation))
        {
            return string.Empty;
        }

        // Without equivalence mapping, only case is discarded, so two different but equivalent
        // collation names still compare unequal.
        if (!options.MapEquivalentCollations)
        {
            return collation.ToLowerInvariant();
        }

        return CollationEquivalence.Canonical(collation);
    }

    /// <summary>
    /// SetDefault is the only action rewritten; every other action passes through unchanged.
    /// </summary>
    private static ForeignKeyAction CanonicalAction(ForeignKeyAction action) =>
        action == ForeignKeyAction.SetDefault ? ForeignKeyAction.NoAction : action;

    private static string BaseTypeOf(string? columnType)
    {
        if (string.IsNullOrEmpty(columnType))
        {
            return string.Empty;
        }

        // The base type ends at the first parenthesis or space: "tinyint(3) unsigned" gives
        // "tinyint", and "int unsigned" gives "int".
        var parenthesis = columnType.IndexOfAny(new[] { '(', ' ' });
        return parenthesis < 0 ? columnType : columnType[..parenthesis];
    }

    /// <summary>
    /// Lookup is case-insensitive, so "INT" and "BigInt" both count as integer types. The frozen
    /// set is built once and only read afterwards.
    /// </summary>
    private static readonly FrozenSet<string> s_integerTypes = new[]
    {
        "tinyint", "smallint", "mediumint", "int", "integer", "bigint"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The pattern has no anchors, so it matches a width anywhere in the type text, including one
    /// after a space.
    /// </summary>
    [GeneratedRegex(@"\(\d+\)")]
    private static partial Regex IntegerWidthPattern();

    /// <summary>
    /// The parentheses are optional and may hold spaces, and the precision group may be empty,
    /// which covers "current_timestamp", "CURRENT_TIMESTAMP()" and "current_timestamp( 3 )".
    /// </summary>
    [GeneratedRegex(@"^current_timestamp(\s*\(\s*(?<precision>\d*)\s*\))?$", RegexOptions.IgnoreCase)]
    private static partial Regex CurrentTimestampPattern();
}
