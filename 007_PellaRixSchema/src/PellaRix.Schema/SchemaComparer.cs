/*
 * Computes the differences between two schema models, treating the first as the source and the
 * second as the target. Compare normalizes both models, then runs one pass per object kind. Each
 * pass pairs objects by name through the project filter and the shared name comparer, and emits
 * one ObjectDiff per name, with property deltas for matched objects. Tables go deeper through
 * CompareTable, which pairs columns by name and matches indexes, foreign keys and checks by
 * primary flag, name, signature or clause. Once the diffs are gathered, each one gets the DDL of
 * its object on both sides, rendered in each server's dialect.
 */
using System.Collections.Immutable;
using System.Globalization;
using PellaRix.Core.Catalog;
using PellaRix.Core.Connections;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;

namespace PellaRix.Schema;

/// <summary>
/// Compara dos esquemas modelados y produce la lista de diferencias. El origen es la fuente y el destino el
/// objetivo; un objeto que el filtro del proyecto excluye no aparece en el resultado.
/// </summary>
public sealed class SchemaComparer
{
    /// <summary>
    /// These settings are fixed at construction. The options steer normalization and what is
    /// skipped, the filter decides which objects take part, and the name comparer drives every name
    /// match, dictionary key and sort order below.
    /// </summary>
    private readonly SchemaCompareOptions _options;
    private readonly ObjectFilterSet _filter;
    private readonly StringComparer _names;
    /// <summary>
    /// Mappings are only handed to the normalizer, the same set for both sides.
    /// </summary>
    private readonly DatabaseMappingSet _mappings;

    public SchemaComparer(
        SchemaCompareOptions? options = null,
        ObjectFilterSet? filter = null,
        StringComparer? nameComparer = null,
        DatabaseMappingSet? mappings = null)
    {
        _options = options ?? SchemaCompareOptions.Default;
        _filter = filter ?? ObjectFilterSet.Empty;
        // Without a given comparer, names match case-insensitively, so "Users" and "users" pair as
        // one object.
        _names = nameComparer ?? StringComparer.OrdinalIgnoreCase;
        _mappings = mappings ?? DatabaseMappingSet.Empty;
    }

    /// <summary>Compara dos esquemas y devuelve todas las diferencias encontradas.</summary>
    public SchemaDiff Compare(SchemaModel source, SchemaModel target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Los esquemas se normalizan con las opciones y las correspondencias antes de comparar.
        var normalizedSource = SchemaNormalizer.Normalize(source, _options, _mappings);
        var normalizedTarget = SchemaNormalizer.Normalize(target, _options, _mappings);

        // Kinds are appended in a fixed order, tables first and accounts last, and that is the
        // order of the result. Within a kind, the pair helpers sort by name.
        var diffs = ImmutableArray.CreateBuilder<ObjectDiff>();
        diffs.AddRange(CompareTables(normalizedSource, normalizedTarget));
        diffs.AddRange(CompareViews(normalizedSource, normalizedTarget));
        diffs.AddRange(CompareRoutines(normalizedSource, normalizedTarget));
        diffs.AddRange(CompareTriggers(normalizedSource, normalizedTarget));
        diffs.AddRange(CompareEvents(normalizedSource, normalizedTarget));
        diffs.AddRange(CompareSequences(normalizedSource, normalizedTarget));
        // Accounts are compared only when grants are not ignored; otherwise the result holds no
        // account entries at all.
        if (!_options.IgnoreGrants)
            diffs.AddRange(UserComparer.Compare(normalizedSource, normalizedTarget));

        // Cada objeto lleva su DDL de cada lado, con el dialecto de su servidor; las cuentas no tienen forma DDL.
        var sourceDialect = ScriptDialect.For(source.Server, _options);
        var targetDialect = ScriptDialect.For(target.Server, _options);
        // DDL is taken from the models as passed in, not from the normalized copies used for
        // comparison. The with expression copies each diff with both DDL fields set, including
        // objects present on one side only.
        return new SchemaDiff(source.Name, target.Name, source.Server, target.Server, diffs.Select(diff => diff with
        {
            SourceDdl = SchemaDdl.For(source, diff.Kind, diff.Name, sourceDialect),
            TargetDdl = SchemaDdl.For(target, diff.Kind, diff.Name, targetDialect),
        }).ToImmutableArray());
    }

    // --- Tablas ------------------------------------------------------------------------------------------------

    private IEnumerable<ObjectDiff> CompareTables(SchemaModel source, SchemaModel target)
    {
        // Left is the source table and right the target one; a null side means the name exists
        // only on the other side.
        foreach (var (left, right, name) in Pair(source.SafeTables, target.SafeTables, t => t.Name, DatabaseObjectKind.Table))
        {
            if (left is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.Table, name, DiffState.OnlyInTarget);
                continue;
            }

            if (right is null)
            {
                // A table missing from the target is checked against the target server, since it
                // would have to be created there.
                yield return new ObjectDiff(DatabaseObjectKind.Table, name, DiffState.OnlyInSource, Incompatibility: IncompatibilityOf(left, target.Server));
                continue;
            }

            var deltas = CompareTable(left, right);
            // Matched tables also carry an incompatibility note, so an Equal table can still
            // report one.
            yield return new ObjectDiff(DatabaseObjectKind.Table, name,
                deltas.IsEmpty ? DiffState.Equal : DiffState.Different, deltas, Incompatibility: IncompatibilityOf(left, target.Server));
        }
    }

    /// <summary>Compara dos tablas y devuelve las diferencias entre ellas.</summary>
    public ImmutableArray<PropertyDelta> CompareTable(TableDef source, TableDef target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Table-level properties come first, then columns, indexes, foreign keys and checks, and
        // the deltas keep that order. This method applies no filter and no normalization of its
        // own.
        var deltas = ImmutableArray.CreateBuilder<PropertyDelta>();
        AddIfDifferent(deltas, "Tabla", source.Name, "motor", source.Engine, target.Engine);
        AddIfDifferent(deltas, "Tabla", source.Name, "collation", source.Collation, target.Collation);
        AddIfDifferent(deltas, "Tabla", source.Name, "comentario", source.Comment, target.Comment);
        AddIfDifferent(deltas, "Tabla", source.Name, "formato de fila", source.RowFormat, target.RowFormat);
        // Versioning is a bool, so it is compared here instead of through AddIfDifferent and
        // rendered as yes/no text.
        if (source.IsSystemVersioned != target.IsSystemVersioned)
            deltas.Add(new PropertyDelta(DeltaKind.Changed, "Tabla", source.Name, "versionado de sistema",
                source.IsSystemVersioned ? "sí" : "no", target.IsSystemVersioned ? "sí" : "no"));

        deltas.AddRange(CompareColumns(source, target));
        deltas.AddRange(CompareIndexes(source, target));
        deltas.AddRange(CompareForeignKeys(source, target));
        deltas.AddRange(CompareChecks(source, target));
        return deltas.ToImmutable();
    }

    /// <summary>
    /// Deltas read as changes to the target. A column only in the target is Removed and flagged
    /// destructive, and a column only in the source is Added. A matched column can yield several
    /// Changed deltas, one per differing attribute.
    /// </summary>
    private IEnumerable<PropertyDelta> CompareColumns(TableDef source, TableDef target)
    {
        foreach (var (left, right, name) in PairByName(source.SafeColumns, target.SafeColumns, c => c.Name))
        {
            if (left is null)
                yield return new PropertyDelta(DeltaKind.Removed, "Columna", name, IsDestructive: true);
            else if (right is null)
                yield return new PropertyDelta(DeltaKind.Added, "Columna", name);
            else
            {
                // Types compare exactly and case-sensitively. The destructive flag comes from
                // TypeCompatibility, given the target type first and the source type second.
                if (!string.Equals(left.ColumnType, right.ColumnType, StringComparison.Ordinal))
                {
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "tipo",
                        left.ColumnType, right.ColumnType, TypeCompatibility.IsNarrowing(right.ColumnType, left.ColumnType));
                }
                if (left.IsNullable != right.IsNullable)
                {
                    // As with the type, the destructive flag is asked of TypeCompatibility with
                    // the target's nullability first.
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "admite nulos",
                        left.IsNullable ? "sí" : "no", right.IsNullable ? "sí" : "no",
                        TypeCompatibility.IsNullabilityNarrowing(right.IsNullable, left.IsNullable));
                }
                // Unlike AddIfDifferent, these ordinal checks do not fold null into an empty
                // string, so a null default and an empty one count as different. A null default is
                // shown as (ninguno).
                if (!string.Equals(left.Default, right.Default, StringComparison.Ordinal))
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "valor por omisión", left.Default ?? "(ninguno)", right.Default ?? "(ninguno)");
                if (!string.Equals(left.Extra, right.Extra, StringComparison.Ordinal))
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "atributos", left.Extra, right.Extra);
                if (!string.Equals(left.Collation, right.Collation, StringComparison.Ordinal))
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "collation", left.Collation, right.Collation);
                if (!string.Equals(left.Comment, right.Comment, StringComparison.Ordinal))
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "comentario", left.Comment, right.Comment);
                // Generation kind and expression are reported as one delta, whichever of the two
                // differs.
                if (left.Generated != right.Generated || !string.Equals(left.GenerationExpression, right.GenerationExpression, StringComparison.Ordinal))
                {
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "expresión generada",
                        Describe(left.Generated, left.GenerationExpression), Describe(right.Generated, right.GenerationExpression));
                }
                if (left.IsInvisible != right.IsInvisible)
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "visibilidad", left.IsInvisible ? "invisible" : "visible", right.IsInvisible ? "invisible" : "visible");

                // Position is skipped when the options ignore column order. Ordinals are printed
                // with the invariant culture, so the text does not depend on the machine's locale.
                if (!_options.IgnoreColumnOrder && left.Ordinal != right.Ordinal)
                {
                    yield return new PropertyDelta(DeltaKind.Changed, "Columna", name, "posición",
                        left.Ordinal.ToString(CultureInfo.InvariantCulture),
                        right.Ordinal.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
    }

    /// <summary>
    /// Walks the source indexes and takes each match out of a working copy of the target list, so a
    /// target index pairs with at most one source index. Whatever is left exists only in the target
    /// and is reported Removed after all source indexes.
    /// </summary>
    private IEnumerable<PropertyDelta> CompareIndexes(TableDef source, TableDef target)
    {
        var remaining = target.SafeIndexes.ToList();
        foreach (var index in source.SafeIndexes)
        {
            var match = FindIndex(remaining, index);
            if (match is null)
            {
                yield return new PropertyDelta(DeltaKind.Added, "Índice", DescribeIndex(index));
                continue;
            }

            remaining.Remove(match);
            // Signature is compared before visibility, and visibility is reported only when the
            // signatures agree, so a paired index gives at most one delta.
            if (!string.Equals(index.Signature, match.Signature, StringComparison.Ordinal))
            {
                yield return new PropertyDelta(DeltaKind.Changed, "Índice", DescribeIndex(index), "definición",
                    index.Signature, match.Signature);
            }
            else if (index.IsVisible != match.IsVisible)
            {
                yield return new PropertyDelta(DeltaKind.Changed, "Índice", DescribeIndex(index), "visibilidad",
                    index.IsVisible ? "visible" : "invisible", match.IsVisible ? "visible" : "invisible");
            }
        }

        foreach (var leftover in remaining)
            yield return new PropertyDelta(DeltaKind.Removed, "Índice", DescribeIndex(leftover));
    }

    /// <summary>
    /// The primary key matches the first primary candidate, whatever its name. A named index is
    /// looked up by name first, then by signature; an unnamed one is looked up by signature only.
    /// Example: source index ix_a and target index ix_b with the same signature pair through the
    /// signature, and nothing is reported unless visibility differs.
    /// </summary>
    private IndexDef? FindIndex(List<IndexDef> candidates, IndexDef wanted)
    {
        if (wanted.IsPrimary)
            return candidates.FirstOrDefault(i => i.IsPrimary);
        if (!string.IsNullOrEmpty(wanted.Name))
        {
            var byName = candidates.FirstOrDefault(i => _names.Equals(i.Name, wanted.Name));
            if (byName is not null)
                return byName;
        }
        return candidates.FirstOrDefault(i => string.Equals(i.Signature, wanted.Signature, StringComparison.Ordinal));
    }

    /// <summary>
    /// Uses the same take-and-remove scheme as indexes, but only the signature is compared once a
    /// pair is found.
    /// </summary>
    private IEnumerable<PropertyDelta> CompareForeignKeys(TableDef source, TableDef target)
    {
        var remaining = target.SafeForeignKeys.ToList();
        foreach (var key in source.SafeForeignKeys)
        {
            var match = FindForeignKey(remaining, key);
            if (match is null)
            {
                yield return new PropertyDelta(DeltaKind.Added, "Clave ajena", DescribeForeignKey(key));
                continue;
            }

            remaining.Remove(match);
            if (!string.Equals(key.Signature, match.Signature, StringComparison.Ordinal))
            {
                yield return new PropertyDelta(DeltaKind.Changed, "Clave ajena", DescribeForeignKey(key), "definición",
                    key.Signature, match.Signature);
            }
        }

        foreach (var leftover in remaining)
            yield return new PropertyDelta(DeltaKind.Removed, "Clave ajena", DescribeForeignKey(leftover));
    }

    /// <summary>
    /// Unlike FindIndex there is no primary case. The name is tried first when the key has one,
    /// then the signature.
    /// </summary>
    private ForeignKeyDef? FindForeignKey(List<ForeignKeyDef> candidates, ForeignKeyDef wanted)
    {
        if (!string.IsNullOrEmpty(wanted.Name))
        {
            var byName = candidates.FirstOrDefault(k => _names.Equals(k.Name, wanted.Name));
            if (byName is not null)
                return byName;
        }
        return candidates.FirstOrDefault(k => string.Equals(k.Signature, wanted.Signature, StringComparison.Ordinal));
    }

    /// <summary>
    /// Checks pair by name, falling back to the clause text. An unnamed check can only pair by
    /// identical clause, so an unnamed check whose clause changed shows as one Added and one
    /// Removed, not as Changed.
    /// </summary>
    private IEnumerable<PropertyDelta> CompareChecks(TableDef source, TableDef target)
    {
        var remaining = target.SafeChecks.ToList();
        foreach (var check in source.SafeChecks)
        {
            CheckDef? match;
            if (string.IsNullOrEmpty(check.Name))
            {
                match = remaining.FirstOrDefault(c => string.Equals(c.Clause, check.Clause, StringComparison.Ordinal));
            }
            else
            {
                match = remaining.FirstOrDefault(c => _names.Equals(c.Name, check.Name))
                    ?? remaining.FirstOrDefault(c => string.Equals(c.Clause, check.Clause, StringComparison.Ordinal));
            }

            if (match is null)
            {
                yield return new PropertyDelta(DeltaKind.Added, "Restricción CHECK", DescribeCheck(check));
                continue;
            }

            remaining.Remove(match);
            // Only a pair found by name can reach this point with different clauses.
            if (!string.Equals(check.Clause, match.Clause, StringComparison.Ordinal))
            {
                yield return new PropertyDelta(DeltaKind.Changed, "Restricción CHECK", DescribeCheck(check), "expresión",
                    check.Clause, match.Clause);
            }
        }

        foreach (var leftover in remaining)
            yield return new PropertyDelta(DeltaKind.Removed, "Restricción CHECK", DescribeCheck(leftover));
    }

    // --- Vistas ------------------------------------------------------------------------------------------------

    private IEnumerable<ObjectDiff> CompareViews(SchemaModel source, SchemaModel target)
    {
        // Views, routines, triggers and events carry no incompatibility note, unlike tables and
        // sequences.
        foreach (var (left, right, name) in Pair(source.SafeViews, target.SafeViews, v => v.Name, DatabaseObjectKind.View))
        {
            if (left is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.View, name, DiffState.OnlyInTarget);
                continue;
            }

            if (right is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.View, name, DiffState.OnlyInSource);
                continue;
            }

            var deltas = ImmutableArray.CreateBuilder<PropertyDelta>();
            AddIfDifferent(deltas, "Vista", name, "cuerpo", left.Definition, right.Definition);
            AddIfDifferent(deltas, "Vista", name, "WITH CHECK OPTION", left.CheckOption, right.CheckOption);
            AddIfDifferent(deltas, "Vista", name, "definidor", left.Definer, right.Definer);
            AddIfDifferent(deltas, "Vista", name, "seguridad", left.SecurityType, right.SecurityType);
            // An empty builder means every compared property matched once null and empty were
            // folded together.
            yield return new ObjectDiff(DatabaseObjectKind.View, name,
                deltas.Count == 0 ? DiffState.Equal : DiffState.Different, deltas.ToImmutable());
        }
    }

    // --- Rutinas y programación --------------------------------------------------------------------------------

    private IEnumerable<ObjectDiff> CompareRoutines(SchemaModel source, SchemaModel target)
    {
        // Procedures and functions are paired in separate passes, so a procedure and a function
        // sharing a name never pair with each other. Routines of any other kind are not compared.
        foreach (var kind in new[] { RoutineKind.Procedure, RoutineKind.Function })
        {
            var objectKind = kind == RoutineKind.Procedure ? DatabaseObjectKind.Procedure : DatabaseObjectKind.Function;
            var sourceRoutines = source.SafeRoutines.Where(r => r.Kind == kind).ToImmutableArray();
            var targetRoutines = target.SafeRoutines.Where(r => r.Kind == kind).ToImmutableArray();

            foreach (var (left, right, name) in Pair(sourceRoutines, targetRoutines, r => r.Name, objectKind))
            {
                if (left is null)
                {
                    yield return new ObjectDiff(objectKind, name, DiffState.OnlyInTarget);
                    continue;
                }
                if (right is null)
                {
                    yield return new ObjectDiff(objectKind, name, DiffState.OnlyInSource);
                    continue;
                }

                var deltas = ImmutableArray.CreateBuilder<PropertyDelta>();
                var category = objectKind == DatabaseObjectKind.Procedure ? "Procedimiento" : "Función";
                AddIfDifferent(deltas, category, name, "cuerpo", left.Body, right.Body);
                AddIfDifferent(deltas, category, name, "parámetros", left.ParameterSignature, right.ParameterSignature);
                AddIfDifferent(deltas, category, name, "tipo devuelto", left.ReturnType, right.ReturnType);
                AddIfDifferent(deltas, category, name, "definidor", left.Definer, right.Definer);
                AddIfDifferent(deltas, category, name, "seguridad", left.SecurityType, right.SecurityType);
                AddIfDifferent(deltas, category, name, "acceso a datos", left.DataAccess, right.DataAccess);
                if (left.IsDeterministic != right.IsDeterministic)
                    deltas.Add(new PropertyDelta(DeltaKind.Changed, category, name, "determinista", left.IsDeterministic ? "sí" : "no", right.IsDeterministic ? "sí" : "no"));
                yield return new ObjectDiff(objectKind, name, deltas.Count == 0 ? DiffState.Equal : DiffState.Different, deltas.ToImmutable());
            }
        }
    }

    private IEnumerable<ObjectDiff> CompareTriggers(SchemaModel source, SchemaModel target)
    {
        foreach (var (left, right, name) in Pair(source.SafeTriggers, target.SafeTriggers, t => t.Name, DatabaseObjectKind.Trigger))
        {
            if (left is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.Trigger, name, DiffState.OnlyInTarget);
                continue;
            }
            if (right is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.Trigger, name, DiffState.OnlyInSource);
                continue;
            }

            var deltas = ImmutableArray.CreateBuilder<PropertyDelta>();
            AddIfDifferent(deltas, "Trigger", name, "tabla", left.Table, right.Table);
            // Timing and event are compared through their ToString text.
            AddIfDifferent(deltas, "Trigger", name, "momento", left.Timing.ToString(), right.Timing.ToString());
            AddIfDifferent(deltas, "Trigger", name, "evento", left.Event.ToString(), right.Event.ToString());
            AddIfDifferent(deltas, "Trigger", name, "cuerpo", left.Statement, right.Statement);
            AddIfDifferent(deltas, "Trigger", name, "definidor", left.Definer, right.Definer);
            yield return new ObjectDiff(DatabaseObjectKind.Trigger, name,
                deltas.Count == 0 ? DiffState.Equal : DiffState.Different, deltas.ToImmutable());
        }
    }

    private IEnumerable<ObjectDiff> CompareEvents(SchemaModel source, SchemaModel target)
    {
        foreach (var (left, right, name) in Pair(source.SafeEvents, target.SafeEvents, e => e.Name, DatabaseObjectKind.Event))
        {
            if (left is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.Event, name, DiffState.OnlyInTarget);
                continue;
            }
            if (right is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.Event, name, DiffState.OnlyInSource);
                continue;
            }

            var deltas = ImmutableArray.CreateBuilder<PropertyDelta>();
            AddIfDifferent(deltas, "Evento", name, "cuerpo", left.Body, right.Body);
            // Value and field are joined into one text and trimmed. A value of 1 with field DAY
            // becomes "1 DAY", and two empty parts become an empty string.
            AddIfDifferent(deltas, "Evento", name, "intervalo", $"{left.IntervalValue} {left.IntervalField}".Trim(), $"{right.IntervalValue} {right.IntervalField}".Trim());
            AddIfDifferent(deltas, "Evento", name, "estado", left.Status, right.Status);
            AddIfDifferent(deltas, "Evento", name, "al terminar", left.OnCompletion, right.OnCompletion);
            AddIfDifferent(deltas, "Evento", name, "definidor", left.Definer, right.Definer);
            yield return new ObjectDiff(DatabaseObjectKind.Event, name,
                deltas.Count == 0 ? DiffState.Equal : DiffState.Different, deltas.ToImmutable());
        }
    }

    private IEnumerable<ObjectDiff> CompareSequences(SchemaModel source, SchemaModel target)
    {
        foreach (var (left, right, name) in Pair(source.SafeSequences, target.SafeSequences, s => s.Name, DatabaseObjectKind.Sequence))
        {
            // The note is set only when the source side exists and the target server lacks
            // sequences, so an OnlyInTarget sequence always gets an empty note.
            var incompatibility = left is not null && !target.Server.SupportsSequences
                ? "Las secuencias solo existen en MariaDB 10.3 y posteriores."
                : string.Empty;

            if (left is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.Sequence, name, DiffState.OnlyInTarget, Incompatibility: incompatibility);
                continue;
            }
            if (right is null)
            {
                yield return new ObjectDiff(DatabaseObjectKind.Sequence, name, DiffState.OnlyInSource, Incompatibility: incompatibility);
                continue;
            }

            var deltas = ImmutableArray.CreateBuilder<PropertyDelta>();
            // Numbers are compared as invariant-culture text.
            AddIfDifferent(deltas, "Secuencia", name, "incremento", left.Increment.ToString(CultureInfo.InvariantCulture), right.Increment.ToString(CultureInfo.InvariantCulture));
            AddIfDifferent(deltas, "Secuencia", name, "valor inicial", left.StartValue.ToString(CultureInfo.InvariantCulture), right.StartValue.ToString(CultureInfo.InvariantCulture));
            if (left.Cycles != right.Cycles)
                deltas.Add(new PropertyDelta(DeltaKind.Changed, "Secuencia", name, "cíclica", left.Cycles ? "sí" : "no", right.Cycles ? "sí" : "no"));
            yield return new ObjectDiff(DatabaseObjectKind.Sequence, name,
                deltas.Count == 0 ? DiffState.Equal : DiffState.Different, deltas.ToImmutable(), Incompatibility: incompatibility);
        }
    }

    // --- Auxiliares --------------------------------------------------------------------------------------------

    /// <summary>Empareja los objetos de los dos esquemas por su nombre, sin importar el orden.</summary>
    private IEnumerable<(T? Source, T? Target, string Name)> Pair<T>(
        ImmutableArray<T> source, ImmutableArray<T> target, Func<T, string> nameOf, DatabaseObjectKind kind) where T : class
    {
        // Solo se emparejan los objetos que el filtro del proyecto admite.
        var left = new Dictionary<string, T>(_names);
        // Objects the filter rejects are dropped from either side before pairing, so they appear
        // in no state at all. A later item overwrites an earlier one with the same name under the
        // comparer, so duplicates collapse to the last.
        var right = new Dictionary<string, T>(_names);
        foreach (var item in source)
            if (_filter.Allows(kind, nameOf(item)))
                left[nameOf(item)] = item;
        foreach (var item in target)
            if (_filter.Allows(kind, nameOf(item)))
                right[nameOf(item)] = item;

        // Names from both sides are merged once each under the comparer and sorted with it.
        // Distinct keeps the first spelling seen, which is the source's when both sides have the
        // name. GetValueOrDefault gives null for the missing side.
        foreach (var name in left.Keys.Concat(right.Keys).Distinct(_names).Order(_names))
            yield return (left.GetValueOrDefault(name), right.GetValueOrDefault(name), name);
    }

    /// <summary>Igual que <see cref="Pair"/>, para elementos secundarios que no llevan tipo de objeto propio.</summary>
    private IEnumerable<(T? Source, T? Target, string Name)> PairByName<T>(
        ImmutableArray<T> source, ImmutableArray<T> target, Func<T, string> nameOf) where T : class
    {
        // No filter is applied here. ToDictionary throws ArgumentException when two items share a
        // name under the comparer, whereas Pair keeps the last.
        var left = source.ToDictionary(nameOf, _names);
        var right = target.ToDictionary(nameOf, _names);
        foreach (var name in left.Keys.Concat(right.Keys).Distinct(_names).Order(_names))
            yield return (left.GetValueOrDefault(name), right.GetValueOrDefault(name), name);
    }

    private static void AddIfDifferent(ImmutableArray<PropertyDelta>.Builder deltas, string category, string name,
        string property, string? sourceValue, string? targetValue)
    {
        // Null and empty count as equal, so a null comment against an empty one gives no delta.
        // The delta keeps the original values, nulls included.
        if (!string.Equals(sourceValue ?? "", targetValue ?? "", StringComparison.Ordinal))
            deltas.Add(new PropertyDelta(DeltaKind.Changed, category, name, property, sourceValue, targetValue));
    }

    private static string IncompatibilityOf(TableDef table, ServerInfo target)
    {
        // Returns the first reason found, checking system versioning before invisible columns, or
        // an empty string when the target supports both.
        if (table.IsSystemVersioned && !target.SupportsSystemVersioning)
            return "El versionado de sistema solo existe en MariaDB 10.3 y posteriores.";
        if (table.SafeColumns.Any(c => c.IsInvisible) && !target.SupportsInvisibleColumns)
            return "El destino no admite columnas invisibles.";
        return string.Empty;
    }

    /// <summary>
    /// A kind other than None is shown as its upper-cased name followed by the expression in
    /// parentheses.
    /// </summary>
    private static string Describe(GeneratedKind kind, string expression)
        => kind == GeneratedKind.None ? "(no generada)" : $"{kind.ToString().ToUpperInvariant()} ({expression})";

    private static string DescribeIndex(IndexDef index)
    {
        // The label is PRIMARY for the primary key, else the index name, else its columns, so an
        // unnamed index on a and b reads (a, b).
        if (index.IsPrimary)
            return "PRIMARY";
        return !string.IsNullOrEmpty(index.Name) ? index.Name : $"({string.Join(", ", index.SafeColumns.Select(c => c.Name))})";
    }

    /// <summary>
    /// Unnamed keys read as their columns and the referenced table, for example (a, b) → orders.
    /// </summary>
    private static string DescribeForeignKey(ForeignKeyDef key)
        => !string.IsNullOrEmpty(key.Name) ? key.Name : $"({string.Join(", ", key.Columns)}) → {key.ReferencedTable}";

    /// <summary>
    /// Unnamed checks are labelled by their clause text.
    /// </summary>
    private static string DescribeCheck(CheckDef check)
        => !string.IsNullOrEmpty(check.Name) ? check.Name : check.Clause;
}
