/*
 * Renders an HTML report of one database schema to a TextWriter. WriteAsync fixes the order: a
 * head with the schema name, server and object count, then an optional section for one chosen
 * object, then a collapsible tree of all objects grouped by kind, then a foot. A chosen name is
 * looked up first as a table, whose columns are listed, and otherwise as a view, routine, trigger
 * or event, whose source text goes into a pre block. Names and source text are written through
 * HtmlReport.Escape.
 */
using PellaRix.Core.Catalog;
using PellaRix.Core.Schema;

namespace PellaRix.Reports;

public static class SchemaViewReport
{
    /// <summary>
    /// A null schema or writer throws before anything is written, and a null options falls back to
    /// ReportOptions.Default. A null, empty or whitespace selectedObject skips the selection
    /// section, so only the tree follows the head.
    /// </summary>
    public static async Task WriteAsync(
        SchemaModel schema,
        TextWriter writer,
        string? selectedObject = null,
        ReportOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(writer);
        options ??= ReportOptions.Default;
        await HtmlReport.WriteHeadAsync(
            writer,
            options,
            "Vista de esquema · " + schema.Name,
            schema.Server.Display + " · " + HtmlReport.Number(schema.ObjectCount) + " objetos",
            cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(selectedObject))
        {
            await WriteSelectedAsync(schema, selectedObject, writer, cancellationToken).ConfigureAwait(false);
        }

        await WriteTreeAsync(schema, writer, cancellationToken).ConfigureAwait(false);
        await HtmlReport.WriteFootAsync(writer, cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteSelectedAsync(
        SchemaModel schema,
        string name,
        TextWriter writer,
        CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync(
            ("<h2>Objeto seleccionado: <span class=\"mono\">" + HtmlReport.Escape(name) + "</span></h2>").AsMemory(),
            cancellationToken).ConfigureAwait(false);
        // Tables are checked before the other kinds, so a table wins over a view, routine, trigger
        // or event with the same name.
        var table = schema.Table(name);
        if (table is not null)
        {
            await writer.WriteLineAsync($"""
<p class="sub">
  Tabla · {HtmlReport.Escape(table.Engine)} ·
  {HtmlReport.Escape(table.Collation)} ·
  {table.SafeColumns.Length} columna(s), {table.SafeIndexes.Length} índice(s),
  {table.SafeForeignKeys.Length} clave(s) ajena(s)
</p>
<table>
<thead><tr><th>Columna</th><th>Tipo</th><th>Nulo</th><th>Por omisión</th></tr></thead>
<tbody>
""".ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
            // Rows are ordered by Ordinal, not by name, so they follow the table's column order.
            foreach (var column in table.SafeColumns.OrderBy(item => item.Ordinal))
            {
                await writer.WriteLineAsync(
                    ("<tr><td class=\"mono\">" +
                    HtmlReport.Escape(column.Name) + "</td>" +
                    "<td class=\"mono\">" + HtmlReport.Escape(column.ColumnType) + "</td>" +
                    "<td>" + (column.IsNullable ? "sí" : "no") + "</td>" +
                    "<td class=\"mono\">" + HtmlReport.Escape(column.Default ?? string.Empty) + "</td>" +
                    "</tr>").AsMemory(),
                    cancellationToken).ConfigureAwait(false);
            }

            await writer.WriteLineAsync("</tbody>\n</table>".AsMemory(), cancellationToken).ConfigureAwait(false);
            // Returning here keeps a table from also getting the definition block or the not-found
            // message.
            return;
        }

        var definition = Definition(schema, name);
        // Null covers two cases that print the same message: no view, routine, trigger or event
        // matched, or the matched object's text is itself null.
        if (definition is null)
        {
            await writer.WriteLineAsync("<p class=\"sub\">El objeto no está en este esquema.</p>".AsMemory(), cancellationToken).ConfigureAwait(false);
            return;
        }

        await writer.WriteLineAsync(
            ("<pre>" + HtmlReport.Escape(definition) + "</pre>").AsMemory(),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Searches views, routines, triggers and then events using the schema's NameComparer, and
    /// returns the first match's source text. When the same name exists under several kinds, this
    /// search order decides which text is shown.
    /// </summary>
    private static string? Definition(SchemaModel schema, string name)
    {
        var comparer = schema.NameComparer;
        var view = schema.SafeViews.FirstOrDefault(item => comparer.Equals(item.Name, name));
        if (view is not null)
        {
            return view.Definition;
        }

        var routine = schema.SafeRoutines.FirstOrDefault(item => comparer.Equals(item.Name, name));
        if (routine is not null)
        {
            return routine.Body;
        }

        var trigger = schema.SafeTriggers.FirstOrDefault(item => comparer.Equals(item.Name, name));
        if (trigger is not null)
        {
            return trigger.Statement;
        }

        var scheduledEvent = schema.SafeEvents.FirstOrDefault(item => comparer.Equals(item.Name, name));
        return scheduledEvent?.Body;
    }

    private static async Task WriteTreeAsync(SchemaModel schema, TextWriter writer, CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync(
            ("<h2>Árbol de " + HtmlReport.Escape(schema.Name) + "</h2>").AsMemory(),
            cancellationToken).ConfigureAwait(false);
        // Kinds are walked in enum declaration order. A kind with no names is skipped, so no empty
        // details block is written.
        foreach (var kind in Enum.GetValues<DatabaseObjectKind>())
        {
            // Sorting ignores case ordinally, whatever schema.NameComparer does; for example
            // "alpha", "Beta", "gamma".
            var names = schema.NamesOf(kind).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
            if (names.Length == 0)
            {
                continue;
            }

            await writer.WriteLineAsync($"""
<details open>
  <summary>
    {HtmlReport.Escape(DatabaseObjectKindNames.Glyph(kind))}
    {HtmlReport.Escape(DatabaseObjectKindNames.Plural(kind))} ({names.Length})
  </summary>
  <ul class="arbol">
""".ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
            foreach (var name in names)
            {
                // Checking before each row stops a long list between rows, as well as inside each
                // write.
                cancellationToken.ThrowIfCancellationRequested();
                // Only tables get the inline column count and engine suffix.
                var detail = kind == DatabaseObjectKind.Table ? Columns(schema, name) : string.Empty;
                await writer.WriteLineAsync(
                    ("    <li class=\"mono\">" + HtmlReport.Escape(name) + detail + "</li>").AsMemory(),
                    cancellationToken).ConfigureAwait(false);
            }

            await writer.WriteLineAsync("  </ul>\n</details>".AsMemory(), cancellationToken).ConfigureAwait(false);
        }
    }

    private static string Columns(SchemaModel schema, string name)
    {
        var table = schema.Table(name);
        // An unknown table yields an empty suffix. The suffix is already markup, so it is appended
        // after the name is escaped, not escaped itself.
        return table is null
            ? string.Empty
            : $" <span class=\"sub\">{table.SafeColumns.Length} columnas, {HtmlReport.Escape(table.Engine)}</span>";
    }
}
