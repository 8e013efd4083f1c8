/*
 * Compares row data between two MySQL databases table by table. For each selected table it
 * resolves a key, maps source column names to target names through the optional per-table
 * settings, and builds one read plan per side. When the key allows block hashing, both sides are
 * cut into key ranges on a shared grid and hashed per block. Only the blocks returned by
 * BlockHasher.BlocksToCompare are read back, through an OR filter of block conditions. Rows from
 * both connections then stream into MergeJoinComparer, which can pass differences to a script
 * writer once the table has been begun.
 */
using System.Diagnostics;
using System.Collections.Immutable;
using MySqlConnector;
using PellaRix.Core.Data;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Core.Sql;

namespace PellaRix.DataCompare;

/// <summary>Motor de comparación de datos mediante hashing de bloques de claves.</summary>
public sealed class DataComparer
{
    /// <summary>
    /// Set once in the constructor and read by every comparison; it supplies the mode, table
    /// settings, tolerances, hash block size and excluded column classes.
    /// </summary>
    private readonly DataCompareOptions _options;

    /// <summary>Inicializa una nueva instancia de la clase <see cref="PellaRix.DataCompare.DataComparer" />.</summary>
    /// <param name="options">Opciones de comparación; cuando es <see langword="null" /> se usan las predeterminadas.</param>
    public DataComparer(DataCompareOptions? options = null)
    {
        _options = options ?? DataCompareOptions.Default;
    }

    /// <summary>Compara asincrónicamente los datos de dos bases de datos.</summary>
    /// <param name="source">Conexión de origen.</param>
    /// <param name="target">Conexión de destino.</param>
    /// <param name="sourceDatabase">Base de origen.</param>
    /// <param name="targetDatabase">Base de destino.</param>
    /// <param name="sourceSchema">Esquema de origen.</param>
    /// <param name="targetSchema">Esquema de destino.</param>
    /// <param name="scriptWriter">Escritor de scripts; cuando es <see langword="null" /> no se generan scripts.</param>
    /// <param name="progress">Informe de progreso; puede ser <see langword="null" />.</param>
    /// <param name="cancellationToken">Ficha de cancelación de la operación.</param>
    /// <returns>Resultado completo de la comparación.</returns>
    public async Task<DataCompareResult> CompareAsync(MySqlConnection source, MySqlConnection target, string sourceDatabase, string targetDatabase, SchemaModel sourceSchema, SchemaModel targetSchema, DataScriptWriter? scriptWriter = null, IProgress<DataCompareProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(sourceSchema);
        ArgumentNullException.ThrowIfNull(targetSchema);

        // Taken before table selection, so the elapsed time in the result covers selection as well
        // as every table comparison.
        var started = Stopwatch.GetTimestamp();
        var tables = SelectTables(sourceSchema, targetSchema);
        var results = ImmutableArray.CreateBuilder<TableCompareResult>();

        for (var index = 0; index < tables.Length; index++)
        {
            // Cancellation is checked between tables here; inside a table the token is passed down
            // to every query and to the merge join.
            cancellationToken.ThrowIfCancellationRequested();
            var table = tables[index];
            // Announces the table with zero blocks before any work starts; the position is
            // 1-based, so the third of five tables reports 3 of 5.
            progress?.Report(new DataCompareProgress(table.Name, index + 1, tables.Length, 0, 0));
            // Tables are awaited one after another, so results keep the order SelectTables
            // produced.
            results.Add(await CompareTableAsync(source, target, sourceDatabase, targetDatabase, table, targetSchema,
                    scriptWriter, new TableProgress(progress, table.Name, index + 1, tables.Length), cancellationToken)
                .ConfigureAwait(false));
        }

        return new DataCompareResult(results.ToImmutable(), Stopwatch.GetElapsedTime(started));
    }

    /// <summary>Selecciona las tablas a comparar según el modo de las opciones.</summary>
    /// <remarks>En modo automático son las tablas cuyo nombre existe en ambas bases, en el orden del origen.
    /// En modo manual son las tablas marcadas para comparar, en el orden establecido.</remarks>
    /// <param name="sourceSchema">Esquema de origen.</param>
    /// <param name="targetSchema">Esquema de destino.</param>
    /// <returns>Tablas a comparar.</returns>
    public ImmutableArray<TableDef> SelectTables(SchemaModel sourceSchema, SchemaModel targetSchema)
    {
        ArgumentNullException.ThrowIfNull(sourceSchema);
        ArgumentNullException.ThrowIfNull(targetSchema);

        // A Detailed mode with no table settings falls through to automatic name matching below.
        if (_options.Mode == DataCompareMode.Detailed && !_options.Tables.IsDefaultOrEmpty)
        {
            // Keeps the order of the settings, and silently drops entries whose source table is
            // missing from the source schema. The target table is not checked here;
            // CompareTableAsync reports it when it is missing.
            return _options.Tables
                .Where(settings => settings.Included)
                .Select(settings => sourceSchema.Table(settings.SourceTable))
                .Where(table => table is not null)
                .Select(table => table!)
                .ToImmutableArray();
        }

        // Matching uses the target schema's name comparer, so its case rules decide whether two
        // names are the same table.
        var names = targetSchema.NameComparer;
        return sourceSchema.SafeTables
            .Where(table => targetSchema.SafeTables.Any(other => names.Equals(other.Name, table.Name)))
            .ToImmutableArray();
    }

    private async Task<TableCompareResult> CompareTableAsync(MySqlConnection source, MySqlConnection target,
        string sourceDatabase, string targetDatabase, TableDef table, SchemaModel targetSchema,
        DataScriptWriter? scriptWriter, TableProgress progress, CancellationToken cancellationToken)
    {
        // Settings can be null, and then the target name equals the source name, with no
        // conversions, filters or column renames.
        var settings = _options.For(table.Name);
        var targetTable = settings?.EffectiveTargetTable ?? table.Name;
        var key = KeyResolver.Resolve(table, settings);
        // An unusable key ends the table early with zero counts and key.Problem as the message,
        // before any query runs.
        if (!key.IsUsable)
        {
            return new TableCompareResult(table.Name, targetTable, ImmutableArray<string>.Empty, 0, 0, 0, 0, default, default, key.Problem!);
        }

        var targetDef = targetSchema.Table(targetTable);
        if (targetDef is null)
        {
            return new TableCompareResult(table.Name, targetTable, key.Columns, 0, 0, 0, 0, default, default, $"«{targetTable}» no existe en el destino.");
        }

        // Builds target-side names in source ordinal order, keeping only columns whose mapped name
        // exists in the target. For example, source (id, nombre) with nombre mapped to name gives
        // [id, name].
        var columns = table.SafeColumns
            .OrderBy(column => column.Ordinal)
            .Select(column => settings?.ToTargetColumn(column.Name) ?? column.Name)
            .Where(name => targetDef.Column(name) is not null)
            .ToImmutableArray();
        // Las mismas columnas con su nombre en el origen, y la llave con el suyo en el destino.
        string ToTarget(string name) => settings?.ToTargetColumn(name) ?? name;
        // Applies the same filter and order as columns but keeps the source names, so position i
        // in both lists is the same column pair, such as [id, nombre] against [id, name].
        var sourceColumns = table.SafeColumns.OrderBy(column => column.Ordinal).Select(column => column.Name)
            .Where(name => targetDef.Column(ToTarget(name)) is not null).ToImmutableArray();
        // Key columns renamed for the target side, used to sort, filter and script target rows.
        var targetKey = key.Columns.Select(ToTarget).ToImmutableArray();
        if (columns.IsEmpty)
        {
            return new TableCompareResult(table.Name, targetTable, key.Columns, 0, 0, 0, 0, default, default, "No hay columnas en común entre las dos tablas.");
        }

        var excludedClasses = _options.ExcludedColumnClasses;
        // Positions valid in both lists that count as differences. Key columns are dropped with a
        // case-insensitive match, and so are columns the settings do not compare and columns in an
        // excluded class.
        var comparedIndexes = Enumerable.Range(0, columns.Length)
            .Where(index => !key.Columns.Contains(sourceColumns[index], StringComparer.OrdinalIgnoreCase)
                && (settings?.Compares(sourceColumns[index]) ?? true)
                && !IsExcludedByClass(table, sourceColumns[index], excludedClasses))
            .ToImmutableArray();
        // Only key columns with a text type are listed; the target plan receives them under their
        // mapped names.
        var textKeys = key.Columns
            .Where(name => table.Column(name) is { } column && IsTextType(column.DataType))
            .ToImmutableArray();
        var tolerances = settings?.EffectiveTolerances(_options) ?? _options.Tolerances;
        // Value kinds come from the source column types and are used for the digests on both
        // sides.
        var columnKinds = sourceColumns.Select(name => SqlValueKinds.FromDataType(table.Column(name)?.DataType)).ToImmutableArray();

        // Both plans share the conversions and tolerances but take their own table, names and
        // WHERE text from the settings.
        var sourcePlan = new ReadPlan(table.Name, key.Columns, sourceColumns, settings?.SourceWhere ?? string.Empty, settings?.Conversions ?? ImmutableArray<ColumnConversion>.Empty, textKeys, tolerances);
        var targetPlan = new ReadPlan(targetTable, targetKey, columns, settings?.TargetWhere ?? string.Empty, settings?.Conversions ?? ImmutableArray<ColumnConversion>.Empty, [.. textKeys.Select(ToTarget)], tolerances);

        var blocksToCompare = ImmutableArray<KeyBlock>.Empty;
        // Block hashing works on the first key column only, and only when
        // KeyResolver.SupportsBlockHashing allows it for this key and table.
        var useBlocks = KeyResolver.SupportsBlockHashing(key, table);
        if (useBlocks)
        {
            blocksToCompare = await PlanBlocksAsync(source, target, sourceDatabase, targetDatabase, table.Name, targetTable, key.Columns[0], targetKey[0], sourceColumns, columns, sourcePlan.Where, targetPlan.Where, tolerances, columnKinds, progress, cancellationToken).ConfigureAwait(false);
            // When no block needs rows read, the table ends with zero counts and an empty message,
            // without reading rows or beginning the script writer.
            if (blocksToCompare.IsEmpty)
            {
                return new TableCompareResult(table.Name, targetTable, key.Columns, 0, 0, 0, 0, default, TimeSpan.Zero, "");
            }
        }

        if (scriptWriter is not null)
        {
            // Must run before any WriteAsync call that the merge join below may trigger for this
            // table.
            await scriptWriter.BeginTableAsync(targetTable, columns, cancellationToken).ConfigureAwait(false);
        }

        // Without blocks the filter is empty, so Combine returns the plan's own WHERE unchanged.
        var blockFilter = useBlocks ? BuildBlockFilter(key.Columns[0], blocksToCompare) : string.Empty;
        var targetBlockFilter = useBlocks ? BuildBlockFilter(targetKey[0], blocksToCompare) : string.Empty;
        // The with expression copies the plan with only Where replaced. For example, "activo = 1"
        // and a block filter F give "(activo = 1) AND (F)".
        var sourceFinal = sourcePlan with { Where = Combine(sourcePlan.Where, blockFilter) };
        var targetFinal = targetPlan with { Where = Combine(targetPlan.Where, targetBlockFilter) };

        // The comparer gets target column names, while comparedIndexes was computed on source
        // names; this works because both lists share positions.
        return await MergeJoinComparer.CompareAsync(
            DataRowReader.ReadAsync(source, sourceDatabase, sourceFinal, cancellationToken),
            DataRowReader.ReadAsync(target, targetDatabase, targetFinal, cancellationToken),
            columns,
            comparedIndexes,
            table.Name,
            targetTable,
            key.Columns,
            scriptWriter is null ? null : (difference, sourceRow, targetRow)
                => scriptWriter.WriteAsync(difference, sourceRow, targetRow, columns, targetKey, cancellationToken),
            TableCompareResult.MaxSamples,
            tolerances,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Indica si alguna clase de la columna está entre las clases a excluir.</summary>
    /// <param name="table">Tabla que contiene la columna.</param>
    /// <param name="column">Nombre de la columna.</param>
    /// <param name="excluded">Clases a excluir.</param>
    /// <returns><see langword="true" /> cuando la columna debe excluirse de la comparación.</returns>
    private static bool IsExcludedByClass(TableDef table, string column, ColumnClasses excluded)
    {
        // Skips the column lookup when no class is excluded.
        if (excluded == ColumnClasses.None)
        {
            return false;
        }

        // A name not found in the table is never excluded.
        return table.Column(column) is { } definition
            && ColumnClassifier.IsExcluded(definition, excluded);
    }

    private async Task<ImmutableArray<KeyBlock>> PlanBlocksAsync(MySqlConnection source, MySqlConnection target, string sourceDatabase, string targetDatabase, string sourceTable, string targetTable, string keyColumn, string targetKeyColumn, ImmutableArray<string> sourceColumns, ImmutableArray<string> columns, string sourceWhere, string targetWhere, DataTolerances tolerances, ImmutableArray<SqlValueKind> columnKinds, TableProgress progress, CancellationToken cancellationToken)
    {
        // Each side is planned on its own connection with the same block size and its own filter,
        // so the two ranges can differ.
        var sourceBlocks = await BlockHasher.PlanBlocksAsync(source, sourceDatabase, sourceTable, keyColumn, _options.HashBlockSize, sourceWhere, cancellationToken).ConfigureAwait(false);
        var targetBlocks = await BlockHasher.PlanBlocksAsync(target, targetDatabase, targetTable, targetKeyColumn, _options.HashBlockSize, targetWhere, cancellationToken).ConfigureAwait(false);
        // Putting both sides on one grid gives both digest passes the same block list.
        var blocks = Unify(sourceBlocks, targetBlocks);
        progress.ReportBlocks(0, blocks.Length);

        // Source and target are digested over the same blocks and value kinds, each with its own
        // column names and filter.
        var sourceDigests = await BlockHasher.DigestAsync(source, sourceDatabase, sourceTable, keyColumn, sourceColumns, blocks, sourceWhere, tolerances, columnKinds, cancellationToken).ConfigureAwait(false);
        // Progress moves in three steps, so 10 blocks report 0, 5 and 10.
        progress.ReportBlocks(blocks.Length / 2, blocks.Length);
        var targetDigests = await BlockHasher.DigestAsync(target, targetDatabase, targetTable, targetKeyColumn, columns, blocks, targetWhere, tolerances, columnKinds, cancellationToken).ConfigureAwait(false);
        progress.ReportBlocks(blocks.Length, blocks.Length);

        return BlockHasher.BlocksToCompare(sourceDigests, targetDigests);
    }

    /// <summary>Unifica los bloques del origen y del destino en una rejilla común para que dos tablas
    /// con rangos de clave distintos produzcan los mismos límites de bloque.</summary>
    /// <param name="source">Bloques del origen.</param>
    /// <param name="target">Bloques del destino.</param>
    /// <returns>Rejilla común de bloques.</returns>
    public static ImmutableArray<KeyBlock> Unify(ImmutableArray<KeyBlock> source, ImmutableArray<KeyBlock> target)
    {
        // If one side has no blocks, the other side's blocks are used as they are; if both are
        // empty, the result is empty.
        if (source.IsDefaultOrEmpty)
        {
            return target.IsDefaultOrEmpty ? ImmutableArray<KeyBlock>.Empty : target;
        }
        if (target.IsDefaultOrEmpty)
        {
            return source;
        }

        // The grid spans the lowest From and highest To of both sides, and takes the wider of the
        // two first blocks as its step. For example, source first block 1 to 1001, target 1 to 501
        // and upper bound 2500 give blocks 1 to 1001, 1001 to 2001 and 2001 to 2500.
        var lower = Math.Min(source.Min(block => block.From), target.Min(block => block.From));
        var upper = Math.Max(source.Max(block => block.To), target.Max(block => block.To));
        var size = Math.Max(source[0].To - source[0].From, target[0].To - target[0].From);
        // A step of zero or less would never move from forward, so it is raised to 1.
        if (size <= 0)
        {
            size = 1;
        }

        var builder = ImmutableArray.CreateBuilder<KeyBlock>();
        // Block numbers start at 1.
        var index = 1;
        for (var from = lower; from < upper; from += size)
        {
            // The last block is clipped to upper, so it can be shorter than the step.
            builder.Add(new KeyBlock(index++, from, Math.Min(from + size, upper)));
        }

        // When lower equals upper, for example a single key value of 7, the loop adds nothing, so
        // one block from 7 to 8 is returned.
        return builder.Count == 0 ? [new KeyBlock(1, lower, upper + 1)] : builder.ToImmutable();
    }

    private static string BuildBlockFilter(string keyColumn, ImmutableArray<KeyBlock> blocks)
    {
        if (blocks.IsDefaultOrEmpty)
        {
            return string.Empty;
        }

        // Each block condition is wrapped in parentheses and joined with OR, and the whole list is
        // wrapped again, so Combine's AND binds to all of it: two blocks give "((c1) OR (c2))".
        var quoted = SqlIdentifier.Quote(keyColumn);
        return "(" + string.Join(" OR ", blocks.Select(block => "(" + block.Condition(quoted) + ")")) + ")";
    }

    /// <summary>
    /// The comparison is case-insensitive through lowercasing, and enum and set count as text.
    /// </summary>
    private static bool IsTextType(string dataType) => dataType.ToLowerInvariant() is
        "char" or "varchar" or "text" or "tinytext" or "mediumtext" or "longtext" or "enum" or "set";

    /// <summary>
    /// A null, empty or whitespace side is dropped, and otherwise both sides are parenthesized
    /// before they are joined with AND.
    /// </summary>
    private static string? Combine(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return second;
        }

        return string.IsNullOrWhiteSpace(second) ? first : $"({first}) AND ({second})";
    }

    /// <summary>Enlaza el progreso reportado con el índice de la tabla actual.</summary>
    private sealed class TableProgress
    {
        /// <summary>
        /// The progress sink may be null, and then ReportBlocks does nothing.
        /// </summary>
        private readonly IProgress<DataCompareProgress>? _progress;
        private readonly string _table;
        private readonly int _index;
        private readonly int _count;

        public TableProgress(IProgress<DataCompareProgress>? progress, string table, int index, int count)
        {
            _progress = progress;
            _table = table;
            _index = index;
            _count = count;
        }

        /// <summary>
        /// Every block report carries the table name and its 1-based position, so block progress
        /// stays tied to the current table.
        /// </summary>
        public void ReportBlocks(int block, int blockCount)
        {
            _progress?.Report(new DataCompareProgress(_table, _index, _count, block, blockCount));
        }
    }
}
