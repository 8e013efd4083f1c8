using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using PellaRix.Core.Data;
using PellaRix.Core.Projects;
using PellaRix.Core.Sql;

namespace PellaRix.DataCompare;

/// <summary>
/// Escribe el script SQL que lleva los datos de una base a los de otra.
///
/// Escribe cada sentencia a medida que la produce, y eso es lo que permite generar scripts enormes en
/// poca memoria.
///
/// Los INSERT se agrupan de <see cref="DataCompareOptions.BatchSize"/> en sentencia, que es mucho más
/// rápido de aplicar que uno por fila.
/// </summary>
public sealed class DataScriptWriter : IAsyncDisposable
{
    private readonly TextWriter _writer;
    private readonly DataCompareOptions _options;
    private readonly string _database;
    private long _inserts;
    private long _updates;
    private long _deletes;
    private bool _keysDisabled;
    private string _currentTable = string.Empty;
    private readonly List<string> _pendingInserts = [];
    private ImmutableArray<string> _insertColumns = [];

    public DataScriptWriter(TextWriter writer, string database, DataCompareOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Every table name in the script is qualified with this database, so it cannot be blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(database);
        _writer = writer;
        _database = database;
        _options = options ?? DataCompareOptions.Default;
    }

    public long Inserts => _inserts;
    public long Updates => _updates;
    public long Deletes => _deletes;
    public long StatementCount => _inserts + _updates + _deletes;

    // --- Cabecera ----------------------------------------------------------------------------

    /// <summary>
    /// Completa los campos de <paramref name="header"/> y escribe el script.
    ///
    /// <paramref name="header"/> lleva la procedencia del proyecto. Cuando es un DML suelto, el llamador
    /// le pasa <c>null</c> y se escribe la cabecera de siempre.
    /// </summary>
    public async Task WriteHeaderAsync(string sourceDatabase, CancellationToken cancellationToken = default, ScriptHeaderContext? header = null)
    {
        // Header values win when present. Null or empty fields fall back to the argument and to
        // the database given to the constructor.
        var context = (header ?? new ScriptHeaderContext()) with
        {
            SourceDatabase = string.IsNullOrEmpty(header?.SourceDatabase) ? sourceDatabase : header.SourceDatabase,
            TargetDatabase = string.IsNullOrEmpty(header?.TargetDatabase) ? _database : header.TargetDatabase,
        };

        await _writer.WriteLineAsync(_options.HeaderTemplate.Render(context.Complete(DateTimeOffset.Now)).AsMemory(), cancellationToken).ConfigureAwait(false);
        await _writer.WriteLineAsync((_options.DisableKeys
            ? "-- AVISO: ALTER TABLE … DISABLE KEYS confirma la transacción: si algo falla, lo ya ejecutado queda aplicado."
            : "-- Los cambios van en una transacción: si algo falla, no se aplica nada.").AsMemory(), cancellationToken).ConfigureAwait(false);
        await _writer.WriteLineAsync().ConfigureAwait(false);

        if (_options.DisableUniqueChecks)
        {
            // Suena inocuo y no lo es: desactivar la comprobación de unicidad es exactamente lo que
            // permite insertar duplicados. Por eso deja la advertencia.
            await _writer.WriteLineAsync("-- AVISO: la comprobación de claves únicas queda desactivada. Permite ".AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.WriteLineAsync("-- insertar duplicados que el servidor no volverá a comprobar.".AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.WriteLineAsync("SET unique_checks = 0;".AsMemory(), cancellationToken).ConfigureAwait(false);
        }
        if (_options.DisableForeignKeyChecks)
        {
            await _writer.WriteLineAsync("-- AVISO: la comprobación de claves ajenas queda desactivada durante el ".AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.WriteLineAsync("-- script. Permite dejar la base en un estado que el servidor no volverá a ".AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.WriteLineAsync("-- comprobar. Se activó a petición expresa en las opciones del proyecto.".AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.WriteLineAsync("SET FOREIGN_KEY_CHECKS = 0;".AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        // The SET lines come before START TRANSACTION. The footer undoes them only after COMMIT,
        // so the checks stay off until the commit is done.
        await _writer.WriteLineAsync("START TRANSACTION;".AsMemory(), cancellationToken).ConfigureAwait(false);
        await _writer.WriteLineAsync().ConfigureAwait(false);
    }

    // --- Tablas ------------------------------------------------------------------------------

    /// <summary>
    /// Cierra la tabla anterior, desactiva las llaves de ésta si así se pidió y fija las columnas de los INSERT.
    /// </summary>
    public async Task BeginTableAsync(string table, ImmutableArray<string> columns, CancellationToken cancellationToken = default)
    {
        // Flush and re-enable keys before _currentTable and _insertColumns change, because both
        // helpers read those fields. Swapping the order would write the previous table's queued
        // rows, or its ENABLE KEYS, under the new table's name.
        await FlushInsertsAsync(cancellationToken).ConfigureAwait(false);
        await EnableKeysAsync(cancellationToken).ConfigureAwait(false);

        _currentTable = table;
        _insertColumns = columns;

        await _writer.WriteLineAsync($"-- ===== {table} =====".AsMemory(), cancellationToken).ConfigureAwait(false);
        if (_options.DisableKeys)
        {
            await _writer.WriteLineAsync("-- DISABLE KEYS solo surte efecto en MyISAM y Aria. En InnoDB el servidor ".AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.WriteLineAsync("-- acepta la sentencia y no hace nada.".AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.WriteLineAsync($"ALTER TABLE {SqlIdentifier.QualifiedName(_database, table)} DISABLE KEYS;".AsMemory(), cancellationToken).ConfigureAwait(false);
            // Marks the table so that ENABLE KEYS is written once, when the table is closed or at
            // the footer.
            _keysDisabled = true;
        }
    }

    private async Task EnableKeysAsync(CancellationToken cancellationToken)
    {
        // Before the first BeginTableAsync there is no table, so there is nothing to re-enable.
        if (!_keysDisabled || string.IsNullOrEmpty(_currentTable))
        {
            return;
        }

        await _writer.WriteLineAsync($"ALTER TABLE {SqlIdentifier.QualifiedName(_database, _currentTable)} ENABLE KEYS;".AsMemory(), cancellationToken).ConfigureAwait(false);
        _keysDisabled = false;
    }

    // --- Sentencias --------------------------------------------------------------------------

    public async Task WriteAsync(RowDifference difference, DataRow? sourceRow, DataRow? targetRow, ImmutableArray<string> columns, ImmutableArray<string> keyColumns, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(difference);

        switch (difference.State)
        {
            // A row missing for its state writes nothing. States not listed here also write
            // nothing.
            case RowState.OnlyInSource:
                if (sourceRow is not null)
                {
                    await WriteInsertAsync(sourceRow, columns, cancellationToken).ConfigureAwait(false);
                }
                break;

            case RowState.OnlyInTarget:
                if (targetRow is not null)
                {
                    await WriteDeleteAsync(targetRow, columns, keyColumns, cancellationToken).ConfigureAwait(false);
                }
                break;

            case RowState.Different:
                if (sourceRow is not null)
                {
                    await WriteUpdateAsync(difference, sourceRow, columns, keyColumns, cancellationToken).ConfigureAwait(false);
                }
                break;
        }
    }

    private async Task WriteInsertAsync(DataRow row, ImmutableArray<string> columns, CancellationToken cancellationToken)
    {
        // The counter goes up when a row is queued, not when it is written. Inserts, and so
        // StatementCount, count rows, not INSERT statements.
        _inserts++;
        _pendingInserts.Add("(" + string.Join(", ", row.Values.Select(SqlLiteral.For)) + ")");

        // With BatchSize 500, 1200 rows become statements of 500, 500 and 200, the last written by
        // a later flush. A BatchSize of zero or less flushes after every row.
        if (_pendingInserts.Count >= _options.BatchSize)
        {
            await FlushInsertsAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Escribe los INSERT acumulados como una sola sentencia multifila.
    ///
    /// Despachar es crítico: hay que hacerlo antes de emitir un UPDATE o un DELETE sobre la misma
    /// tabla, o el script aplicaría los cambios fuera de orden.
    /// </summary>
    private async Task FlushInsertsAsync(CancellationToken cancellationToken = default)
    {
        if (_pendingInserts.Count == 0 || string.IsNullOrEmpty(_currentTable))
        {
            return;
        }

        var sql = new StringBuilder();
        sql.Append("INSERT INTO ")
           .Append(SqlIdentifier.QualifiedName(_database, _currentTable))
           .Append(" (")
           .Append(string.Join(", ", _insertColumns.Select(SqlIdentifier.Quote)))
           .AppendLine(") VALUES");
        // A literal "\n" keeps the row separator the same on every platform.
        sql.Append(string.Join(",\n", _pendingInserts));

        if (_options.UseUpsert)
        {
            sql.AppendLine()
               .Append("ON DUPLICATE KEY UPDATE ")
               .Append(string.Join(", ", _insertColumns.Select(column =>
               {
                   var quoted = SqlIdentifier.Quote(column);
                   // VALUES(col) is the value this row tried to insert, so on a duplicate key
                   // every listed column, keys included, takes the source value.
                   return $"{quoted} = VALUES({quoted})";
               })));
        }

        sql.Append(';');

        await _writer.WriteLineAsync(sql.ToString().AsMemory(), cancellationToken).ConfigureAwait(false);
        // The queue is cleared only after a successful write. If the write throws, the same rows
        // are still queued for the next flush, including the one in DisposeAsync.
        _pendingInserts.Clear();
    }

    /// <summary>
    /// UPDATE solo sobre las columnas que difieren, no sobre la fila entera: el script queda corto y no
    /// pisa cambios hechos en el destino desde que se calculó la comparación sobre columnas que
    /// coincidían.
    /// </summary>
    private async Task WriteUpdateAsync(RowDifference difference, DataRow sourceRow, ImmutableArray<string> columns, ImmutableArray<string> keyColumns, CancellationToken cancellationToken)
    {
        await FlushInsertsAsync(cancellationToken).ConfigureAwait(false);
        _updates++;

        var sets = difference.SafeCells.Select(cell => $"{SqlIdentifier.Quote(cell.Column)} = {SqlLiteral.For(cell.SourceValue)}");
        var sql = $"UPDATE {SqlIdentifier.QualifiedName(_database, _currentTable)} SET {string.Join(", ", sets)} WHERE {KeyCondition(sourceRow, columns, keyColumns)};";

        await _writer.WriteLineAsync(sql.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteDeleteAsync(DataRow row, ImmutableArray<string> columns, ImmutableArray<string> keyColumns, CancellationToken cancellationToken)
    {
        await FlushInsertsAsync(cancellationToken).ConfigureAwait(false);
        _deletes++;

        var sql = $"DELETE FROM {SqlIdentifier.QualifiedName(_database, _currentTable)} WHERE {KeyCondition(row, columns, keyColumns)};";
        await _writer.WriteLineAsync(sql.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    // ---

    public async Task WriteFooterAsync(CancellationToken cancellationToken = default)
    {
        // Pending rows and the last table's ENABLE KEYS must be written before COMMIT, or they
        // would land outside the transaction.
        await FlushInsertsAsync(cancellationToken).ConfigureAwait(false);
        await EnableKeysAsync(cancellationToken).ConfigureAwait(false);

        await _writer.WriteLineAsync().ConfigureAwait(false);
        await _writer.WriteLineAsync("COMMIT;".AsMemory(), cancellationToken).ConfigureAwait(false);

        if (_options.DisableForeignKeyChecks)
        {
            await _writer.WriteLineAsync("SET FOREIGN_KEY_CHECKS = 1;".AsMemory(), cancellationToken).ConfigureAwait(false);
        }
        if (_options.DisableUniqueChecks)
        {
            await _writer.WriteLineAsync("SET unique_checks = 1;".AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        await _writer.WriteLineAsync().ConfigureAwait(false);
        await _writer.WriteLineAsync($"-- {_inserts} INSERT, {_updates} UPDATE, {_deletes} DELETE.".AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing writes only queued INSERT rows and flushes the writer. It writes neither
        // ENABLE KEYS nor COMMIT; those come only from WriteFooterAsync.
        await FlushInsertsAsync().ConfigureAwait(false);
        await _writer.FlushAsync().ConfigureAwait(false);
    }

    // ---

    /// <summary>
    /// La condición WHERE de UPDATE y DELETE: la llave de la fila. Si una columna de la llave no está
    /// entre las comparadas, se lee de <see cref="DataRow.Key"/>.
    /// </summary>
    public static string KeyCondition(DataRow row, ImmutableArray<string> columns, ImmutableArray<string> keyColumns)
    {
        ArgumentNullException.ThrowIfNull(row);

        var terms = new List<string>();

        for (var i = 0; i < keyColumns.Length; i++)
        {
            var name = keyColumns[i];
            var index = columns.IndexOf(name, StringComparer.OrdinalIgnoreCase);
            // A key value comes from the compared values when the column is there (matched
            // ignoring case). Otherwise it comes from Key at the same position, so keyColumns must
            // follow Key's order. For example, keys [id, lang], columns [name, lang] and Key [7,
            // 'es'] give id from Key[0] and lang from Values[1]. If neither source has the value,
            // it becomes NULL.
            var value = index >= 0 && index < row.Values.Length ? row.Values[index] : (i < row.Key.Length ? row.Key[i] : null);

            // A null key needs IS NULL, since "= NULL" never matches a row in SQL.
            terms.Add(value is null
                ? $"{SqlIdentifier.Quote(name)} IS NULL"
                : $"{SqlIdentifier.Quote(name)} = {SqlLiteral.For(value)}");
        }

        return string.Join(" AND ", terms);
    }
}

/// <summary>Los valores de datos escritos como literales SQL.</summary>
public static class SqlLiteral
{
    public static string For(object? value) => value switch
    {
        null or DBNull => "NULL",
        bool b => b ? "1" : "0",
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        DateTime dt => Text(dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)),
        // TIME va en horas (puede pasar de 24) y con seis decimales como mucho.
        TimeSpan ts => Text((ts < TimeSpan.Zero ? "-" : "") + string.Create(CultureInfo.InvariantCulture, $"{(long)ts.Duration().TotalHours}:{ts.Duration():mm\\:ss\\.ffffff}")),
        decimal d => d.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0",
        Guid g => Text(g.ToString("D")),
        _ => Text(value.ToString() ?? string.Empty),
    };

    /// <summary>Una cadena como literal SQL, escapando lo que el servidor escapa.</summary>
    public static string Text(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // The two extra characters cover the quotes. Escapes only make the builder grow.
        var builder = new StringBuilder(value.Length + 2);
        builder.Append('\'');

        // The backslash sequences rely on the server reading backslash as an escape, which is
        // MySQL's default. A doubled quote works in either mode.
        foreach (var c in value)
        {
            switch (c)
            {
                case '\'':
                    builder.Append("''");
                    break;
                case '\\':
                    builder.Append(@"\\");
                    break;
                case '\0':
                    builder.Append(@"\0");
                    break;
                case '\n':
                    builder.Append(@"\n");
                    break;
                case '\r':
                    builder.Append(@"\r");
                    break;
                case '\x1A':
                    builder.Append(@"\Z");
                    break;
                default:
                    builder.Append(c);
                    break;
            }
        }

        builder.Append('\'');
        return builder.ToString();
    }
}
