/*
 * Renders a schema model as an HTML documentation report, writing it straight to a TextWriter.
 * WriteAsync is the only public entry point. It writes the head, then calls one private writer per
 * section in a fixed order: overview cards, tables, views, routines, triggers, events and
 * sequences. It ends with the foot, and every step shares the same writer and cancellation token.
 * Every section writer except the overview returns without writing anything when its collection is
 * empty, so an empty section leaves no heading behind. Top-level objects are sorted by name,
 * ignoring case, while table columns and index columns follow their ordinal.
 */
using PellaRix.Core.Schema;

namespace PellaRix.Reports;

/// <summary>
/// Genera la documentación de un esquema: tablas, vistas, rutinas, triggers,
/// eventos y secuencias, en un informe HTML.
/// </summary>
public static class SchemaDocumentationReport
{
    public static async Task WriteAsync(
        SchemaModel schema,
        TextWriter writer,
        ReportOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any output, so a null argument leaves the writer untouched. A
        // null options value falls back to ReportOptions.Default instead of failing.
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(writer);
        options ??= ReportOptions.Default;

        // The title names the schema. The subtitle is the server display text, a middle dot, then
        // the character set and collation separated by a slash.
        await HtmlReport.WriteHeadAsync(
                writer, options, $"Esquema de {schema.Name}",
                $"{schema.Server.Display} · {schema.CharacterSet} / {schema.Collation}",
                cancellationToken)
            .ConfigureAwait(false);

        // The call order fixes the section order in the document. The head must come first and the
        // foot last so that they bracket every section.
        await WriteOverviewAsync(schema, writer, cancellationToken).ConfigureAwait(false);
        await WriteTablesAsync(schema, writer, cancellationToken).ConfigureAwait(false);
        await WriteViewsAsync(schema, writer, cancellationToken).ConfigureAwait(false);
        await WriteRoutinesAsync(schema, writer, cancellationToken).ConfigureAwait(false);
        await WriteTriggersAsync(schema, writer, cancellationToken).ConfigureAwait(false);
        await WriteEventsAsync(schema, writer, cancellationToken).ConfigureAwait(false);
        await WriteSequencesAsync(schema, writer, cancellationToken).ConfigureAwait(false);

        await HtmlReport.WriteFootAsync(writer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Always writes a card grid, even when every count is zero, because it has no empty guard like
    /// the other sections.
    /// </summary>
    private static async Task WriteOverviewAsync(
        SchemaModel schema, TextWriter writer, CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync("<h2>Contenido</h2>\n<div class=\"tarjetas\">"
            .AsMemory(), cancellationToken).ConfigureAwait(false);

        // The order of this array is the order of the cards. Procedures and functions are counted
        // as separate sequences with Count(), while the other kinds use the Length of their
        // arrays.
        var counts = new (string Name, int Count)[]
        {
            ("Tablas", schema.SafeTables.Length),
            ("Vistas", schema.SafeViews.Length),
            ("Procedimientos", schema.Procedures.Count()),
            ("Funciones", schema.Functions.Count()),
            ("Triggers", schema.SafeTriggers.Length),
            ("Eventos", schema.SafeEvents.Length),
            ("Secuencias", schema.SafeSequences.Length)
        };

        foreach (var (name, count) in counts)
        {
            // Each card shows the label and the count formatted by HtmlReport.Number. Null is
            // passed as the fourth argument.
            await HtmlReport.WriteCountCardAsync(
                    writer, name, HtmlReport.Number(count), null, cancellationToken)
                .ConfigureAwait(false);
        }

        await writer.WriteLineAsync("</div>".AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each table gets a heading, a metadata line, an optional comment and a column table. Its
    /// index, foreign key and check tables follow only when those lists are non-empty.
    /// </summary>
    private static async Task WriteTablesAsync(
        SchemaModel schema, TextWriter writer, CancellationToken cancellationToken)
    {
        if (schema.SafeTables.Length == 0)
        {
            return;
        }

        await writer.WriteLineAsync("<h2>Tablas</h2>".AsMemory(), cancellationToken).ConfigureAwait(false);

        // Tables are sorted by name with an ordinal, case-insensitive comparison, so "orders" and
        // "Orders" sort together whatever their culture.
        foreach (var table in schema.SafeTables.OrderBy(
                     item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Cancellation is checked once per table in addition to the token passed to each
            // write. A large table list therefore stops between tables.
            cancellationToken.ThrowIfCancellationRequested();

            // The row format and the system-versioning note appear only when present, and the
            // comment paragraph only when it is not blank. ReplaceLineEndings makes the emitted
            // block use "\n" whatever line endings the source file has.
            await writer.WriteLineAsync($"""
                <h3 class="mono">{HtmlReport.Escape(table.Name)}</h3>
                <p class="sub">
                  {HtmlReport.Escape(table.Engine)} ·
                  {HtmlReport.Escape(table.Collation)}
                  {(string.IsNullOrWhiteSpace(table.RowFormat) ? string.Empty : " · " + HtmlReport.Escape(table.RowFormat))}
                  {(table.IsSystemVersioned ? " · con versionado de sistema" : string.Empty)}
                </p>
                {(string.IsNullOrWhiteSpace(table.Comment) ? string.Empty : "<p>" + HtmlReport.Escape(table.Comment) + "</p>")}
                <table>
                <thead><tr>
                  <th>Columna</th><th>Tipo</th><th>Nulo</th><th>Por omisión</th>
                  <th>Extra</th><th>Comentario</th>
                </tr></thead>
                <tbody>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

            // Columns are listed by Ordinal, not by name, so the table reads in definition order.
            foreach (var column in table.SafeColumns.OrderBy(item => item.Ordinal))
            {
                // For a generated column, the Extra cell becomes the generation kind's enum name
                // in upper case followed by the expression in parentheses. If the name is Stored
                // and the expression is price * qty, the cell reads "STORED (price * qty)".
                // Otherwise the raw Extra value is used.
                var extra = column.IsGenerated
                    ? $"{column.Generated.ToString().ToUpperInvariant()} " +
                      $"({column.GenerationExpression})"
                    : column.Extra;

                // Invisible columns get a marker after their name, nullability is shown as "sí" or
                // "no", and a null default becomes an empty cell.
                await writer.WriteLineAsync($"""
                    <tr>
                      <td class="mono">{HtmlReport.Escape(column.Name)}
                        {(column.IsInvisible ? "<span class=\"sub\">(invisible)</span>" : string.Empty)}</td>
                      <td class="mono">{HtmlReport.Escape(column.ColumnType)}</td>
                      <td>{(column.IsNullable ? "sí" : "no")}</td>
                      <td class="mono">{HtmlReport.Escape(column.Default ?? string.Empty)}</td>
                      <td class="mono">{HtmlReport.Escape(extra)}</td>
                      <td>{HtmlReport.Escape(column.Comment)}</td>
                    </tr>
                    """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
            }

            // The column table is closed here so that the index, key and check tables that follow
            // are separate tables, not rows of this one.
            await writer.WriteLineAsync("""
                </tbody>
                </table>
                """.AsMemory(), cancellationToken).ConfigureAwait(false);

            // These three run in this fixed order, and each one returns without writing when its
            // list is empty.
            await WriteIndexesAsync(table, writer, cancellationToken).ConfigureAwait(false);
            await WriteForeignKeysAsync(table, writer, cancellationToken).ConfigureAwait(false);
            await WriteChecksAsync(table, writer, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task WriteIndexesAsync(
        TableDef table, TextWriter writer, CancellationToken cancellationToken)
    {
        if (table.SafeIndexes.Length == 0)
        {
            return;
        }

        await writer.WriteLineAsync("""
            <table>
            <thead><tr><th>Índice</th><th>Tipo</th><th>Columnas</th></tr></thead>
            <tbody>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

        // Indexes keep the order of SafeIndexes; only their columns are sorted.
        foreach (var index in table.SafeIndexes)
        {
            // The precedence is primary over unique over the stored index type. A unique primary
            // index is therefore labelled "PRIMARY KEY", and only non-primary, non-unique indexes
            // show IndexType.
            var kind = index.IsPrimary ? "PRIMARY KEY" : index.IsUnique ? "UNIQUE" : index.IndexType;
            // Each column is written as its name, an optional prefix length in parentheses and "
            // DESC" when descending. Columns id and title with prefix 10, descending, give "id,
            // title(10) DESC".
            var columns = string.Join(", ", index.SafeColumns.OrderBy(column => column.Ordinal)
                .Select(column =>
                    column.Name +
                    (column.PrefixLength is { } prefix ? $"({prefix})" : string.Empty) +
                    (column.Descending ? " DESC" : string.Empty)));

            await writer.WriteLineAsync($"""
                <tr>
                  <td class="mono">{HtmlReport.Escape(index.Name)}
                    {(index.IsVisible ? string.Empty : "<span class=\"sub\">(invisible)</span>")}</td>
                  <td>{HtmlReport.Escape(kind)}</td>
                  <td class="mono">{HtmlReport.Escape(columns)}</td>
                </tr>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        await writer.WriteLineAsync("""
            </tbody>
            </table>
            """.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteForeignKeysAsync(
        TableDef table, TextWriter writer, CancellationToken cancellationToken)
    {
        if (table.SafeForeignKeys.Length == 0)
        {
            return;
        }

        await writer.WriteLineAsync("""
            <table>
            <thead><tr>
              <th>Clave ajena</th><th>Columnas</th><th>Referencia</th>
              <th>ON UPDATE</th><th>ON DELETE</th>
            </tr></thead>
            <tbody>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

        // Foreign keys keep the order of SafeForeignKeys, and their column lists keep the order of
        // Columns and ReferencedColumns.
        foreach (var key in table.SafeForeignKeys)
        {
            // The referenced table is qualified only when a referenced schema is present. Schema
            // "ventas" and table "clientes" give "ventas.clientes", while a blank schema gives
            // just "clientes".
            var referenced =
                string.IsNullOrWhiteSpace(key.ReferencedSchema)
                    ? key.ReferencedTable
                    : key.ReferencedSchema + "." + key.ReferencedTable;

            await writer.WriteLineAsync($"""
                <tr>
                  <td class="mono">{HtmlReport.Escape(key.Name)}</td>
                  <td class="mono">{HtmlReport.Escape(string.Join(", ", key.Columns))}</td>
                  <td class="mono">{HtmlReport.Escape(referenced)}
                    ({HtmlReport.Escape(string.Join(", ", key.ReferencedColumns))})</td>
                  <td>{HtmlReport.Escape(Describe(key.OnUpdate))}</td>
                  <td>{HtmlReport.Escape(Describe(key.OnDelete))}</td>
                </tr>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        await writer.WriteLineAsync("""
            </tbody>
            </table>
            """.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteChecksAsync(
        TableDef table, TextWriter writer, CancellationToken cancellationToken)
    {
        if (table.SafeChecks.Length == 0)
        {
            return;
        }

        await writer.WriteLineAsync("""
            <table>
            <thead><tr><th>Restricción CHECK</th><th>Expresión</th></tr></thead>
            <tbody>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

        // Checks keep the order of SafeChecks. Each row is built as a single line with the name
        // and the clause.
        foreach (var check in table.SafeChecks)
        {
            await writer.WriteLineAsync(
                    ($"<tr><td class=\"mono\">{HtmlReport.Escape(check.Name)}</td>" +
                     $"<td class=\"mono\">{HtmlReport.Escape(check.Clause)}</td></tr>").AsMemory(),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        await writer.WriteLineAsync("""
            </tbody>
            </table>
            """.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteViewsAsync(
        SchemaModel schema, TextWriter writer, CancellationToken cancellationToken)
    {
        if (schema.SafeViews.Length == 0)
        {
            return;
        }

        await writer.WriteLineAsync("<h2>Vistas</h2>".AsMemory(), cancellationToken).ConfigureAwait(false);

        // Each view is written as its own heading block with the updatable flag, the check option
        // and the definition in a pre element, not as a table row.
        foreach (var view in schema.SafeViews.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            await writer.WriteLineAsync($"""
                <h3 class="mono">{HtmlReport.Escape(view.Name)}</h3>
                <p class="sub">
                  {(view.IsUpdatable ? "Actualizable" : "Solo lectura")} ·
                  CHECK OPTION {HtmlReport.Escape(view.CheckOption)}
                </p>
                <pre>{HtmlReport.Escape(view.Definition)}</pre>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task WriteRoutinesAsync(
        SchemaModel schema, TextWriter writer, CancellationToken cancellationToken)
    {
        if (schema.SafeRoutines.Length == 0)
        {
            return;
        }

        await writer.WriteLineAsync(
                "<h2>Procedimientos y funciones</h2>".AsMemory(), cancellationToken)
            .ConfigureAwait(false);

        foreach (var routine in schema.SafeRoutines.OrderBy(
                     item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Only RoutineKind.Function gets a RETURNS clause, and any other kind is labelled
            // PROCEDURE. A function f with parameters "a INT" returning INT reads "FUNCTION f(a
            // INT) RETURNS INT".
            var signature = routine.Kind == RoutineKind.Function
                ? $"FUNCTION {routine.Name}({routine.ParameterSignature}) " +
                  $"RETURNS {routine.ReturnType}"
                : $"PROCEDURE {routine.Name}({routine.ParameterSignature})";

            // The whole signature is escaped as one string. The body sits inside a details
            // element, so it starts collapsed in the browser.
            await writer.WriteLineAsync($"""
                <h3 class="mono">{HtmlReport.Escape(signature)}</h3>
                <p class="sub">
                  {HtmlReport.Escape(routine.DataAccess)} ·
                  {(routine.IsDeterministic ? "DETERMINISTIC" : "NOT DETERMINISTIC")} ·
                  SQL SECURITY {HtmlReport.Escape(routine.SecurityType)}
                </p>
                {(string.IsNullOrWhiteSpace(routine.Comment) ? string.Empty : "<p>" + HtmlReport.Escape(routine.Comment) + "</p>")}
                <details>
                  <summary>Cuerpo</summary>
                  <pre>{HtmlReport.Escape(routine.Body)}</pre>
                </details>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task WriteTriggersAsync(
        SchemaModel schema, TextWriter writer, CancellationToken cancellationToken)
    {
        if (schema.SafeTriggers.Length == 0)
        {
            return;
        }

        // All triggers share one table whose heading and header row go out in a single write.
        await writer.WriteLineAsync("""
            <h2>Triggers</h2>
            <table>
            <thead><tr><th>Trigger</th><th>Tabla</th><th>Momento</th><th>Evento</th></tr></thead>
            <tbody>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

        foreach (var trigger in schema.SafeTriggers.OrderBy(
                     item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Timing and Event are written through their string form in the interpolation, without
            // a call to Escape.
            await writer.WriteLineAsync($"""
                <tr>
                  <td class="mono">{HtmlReport.Escape(trigger.Name)}</td>
                  <td class="mono">{HtmlReport.Escape(trigger.Table)}</td>
                  <td>{trigger.Timing}</td>
                  <td>{trigger.Event}</td>
                </tr>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        await writer.WriteLineAsync("""
            </tbody>
            </table>
            """.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteEventsAsync(
        SchemaModel schema, TextWriter writer, CancellationToken cancellationToken)
    {
        if (schema.SafeEvents.Length == 0)
        {
            return;
        }

        await writer.WriteLineAsync("""
            <h2>Eventos programados</h2>
            <table>
            <thead><tr><th>Evento</th><th>Periodicidad</th><th>Estado</th></tr></thead>
            <tbody>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

        foreach (var scheduledEvent in schema.SafeEvents.OrderBy(
                     item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Recurring events show "cada", the interval value and the interval field, so 5 and
            // DAY read "cada 5 DAY". One-off events show ExecuteAt in the yyyy-MM-dd HH:mm:ss
            // format, or "una vez" when ExecuteAt is null.
            var cadence = scheduledEvent.IsRecurring
                ? "cada " + scheduledEvent.IntervalValue + " " + scheduledEvent.IntervalField
                : scheduledEvent.ExecuteAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "una vez";

            await writer.WriteLineAsync($"""
                <tr>
                  <td class="mono">{HtmlReport.Escape(scheduledEvent.Name)}</td>
                  <td>{HtmlReport.Escape(cadence)}</td>
                  <td>{HtmlReport.Escape(scheduledEvent.Status)}</td>
                </tr>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        await writer.WriteLineAsync("""
            </tbody>
            </table>
            """.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteSequencesAsync(
        SchemaModel schema, TextWriter writer, CancellationToken cancellationToken)
    {
        if (schema.SafeSequences.Length == 0)
        {
            return;
        }

        // The MariaDB note is fixed text that is written whenever at least one sequence exists.
        await writer.WriteLineAsync("""
            <h2>Secuencias</h2>
            <p class="sub">Las secuencias solo existen en MariaDB.</p>
            <table>
            <thead><tr>
              <th>Secuencia</th><th class="num">Inicio</th><th class="num">Incremento</th>
              <th class="num">Caché</th><th>Cíclica</th>
            </tr></thead>
            <tbody>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

        foreach (var sequence in schema.SafeSequences.OrderBy(
                     item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Start, increment and cache size are formatted with HtmlReport.Number and sit in
            // cells with the num class, while the cycle flag reads "sí" or "no".
            await writer.WriteLineAsync($"""
                <tr>
                  <td class="mono">{HtmlReport.Escape(sequence.Name)}</td>
                  <td class="num">{HtmlReport.Number(sequence.StartValue)}</td>
                  <td class="num">{HtmlReport.Number(sequence.Increment)}</td>
                  <td class="num">{HtmlReport.Number(sequence.CacheSize)}</td>
                  <td>{(sequence.Cycles ? "sí" : "no")}</td>
                </tr>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        await writer.WriteLineAsync("""
            </tbody>
            </table>
            """.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps the four named actions to their SQL keywords. Every other value, including any value
    /// not listed, is shown as "NO ACTION".
    /// </summary>
    private static string Describe(ForeignKeyAction action) => action switch
    {
        ForeignKeyAction.Cascade => "CASCADE",
        ForeignKeyAction.SetNull => "SET NULL",
        ForeignKeyAction.Restrict => "RESTRICT",
        ForeignKeyAction.SetDefault => "SET DEFAULT",
        _ => "NO ACTION"
    };
}
