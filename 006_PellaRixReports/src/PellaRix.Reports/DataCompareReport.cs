using PellaRix.Core.Data;

namespace PellaRix.Reports;

/// <summary>
/// El informe de una comparación de datos: los totales, una fila por tabla con sus cuentas (y el motivo de
/// las omitidas) y, con más detalle, las diferencias de muestra de cada tabla.
/// </summary>
public static class DataCompareReport
{
    /// <summary>Cuántas muestras por tabla se listan antes del nivel <see cref="ReportDetail.Full"/>.</summary>
    public const int SamplesBeforeFull = 20;

    /// <summary>
    /// Writes the whole page and leaves the writer open. The summary cards are always written. The
    /// per-table list appears from ReportDetail.List, and sample rows from WithConclusion. Those
    /// rows are capped at SamplesBeforeFull until Full.
    /// </summary>
    public static async Task WriteAsync(
        DataCompareResult data,
        TextWriter writer,
        string sourceDatabase,
        string targetDatabase,
        ReportOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(writer);
        options ??= ReportOptions.Default;

        await HtmlReport.WriteHeadAsync(writer, options, "Comparación de datos", $"{sourceDatabase} → {targetDatabase}", cancellationToken).ConfigureAwait(false);
        await writer.WriteLineAsync("<h2>Resumen</h2>\n<div class=\"tarjetas\">".AsMemory(), cancellationToken).ConfigureAwait(false);
        var tables = data.SafeTables;
        // Skipped tables count only in their own card. The row sums run over every table, skipped
        // or not, and are summed as long so large row counts do not overflow.
        foreach (var (label, value, css) in new (string, long, string?)[]
        {
            ("Tablas comparadas", tables.Count(table => !table.WasSkipped), null),
            ("Filas iguales", tables.Sum(table => table.Equal), "estado-igual"),
            ("Filas diferentes", tables.Sum(table => table.Different), "estado-diferente"),
            ("Solo en origen", tables.Sum(table => table.OnlyInSource), "estado-origen"),
            ("Solo en destino", tables.Sum(table => table.OnlyInTarget), "estado-destino"),
            ("Tablas omitidas", tables.Count(table => table.WasSkipped), null),
        })
        {
            await HtmlReport.WriteCountCardAsync(writer, label, HtmlReport.Number(value), css, cancellationToken).ConfigureAwait(false);
        }

        await writer.WriteLineAsync($"</div>\n<p class=\"sub\">{HtmlReport.Escape(data.Summary)}</p>".AsMemory(), cancellationToken).ConfigureAwait(false);

        if (options.Detail >= ReportDetail.List)
        {
            await writer.WriteLineAsync("""
                <h2>Tablas</h2>
                <table>
                <thead><tr><th>Tabla</th><th class="num">Iguales</th><th class="num">Diferentes</th><th class="num">Solo en origen</th><th class="num">Solo en destino</th><th>Detalle</th></tr></thead>
                <tbody>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
            foreach (var table in tables)
            {
                // One name when both sides match, otherwise the mapping, e.g. "clientes →
                // clients".
                var name = table.SourceTable == table.TargetTable ? table.SourceTable : $"{table.SourceTable} → {table.TargetTable}";
                await writer.WriteLineAsync($"""
                    <tr><td class="mono">{HtmlReport.Escape(name)}</td><td class="num">{HtmlReport.Number(table.Equal)}</td><td class="num estado-diferente">{HtmlReport.Number(table.Different)}</td><td class="num estado-origen">{HtmlReport.Number(table.OnlyInSource)}</td><td class="num estado-destino">{HtmlReport.Number(table.OnlyInTarget)}</td><td>{HtmlReport.Escape(table.WasSkipped ? "Omitida: " + table.Skipped : string.Empty)}</td></tr>
                    """.AsMemory(), cancellationToken).ConfigureAwait(false);
            }

            await writer.WriteLineAsync("</tbody>\n</table>".AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        if (options.Detail >= ReportDetail.WithConclusion)
        {
            // Tables with no samples get no section, even though they still have a row in the list
            // above.
            foreach (var table in tables.Where(table => !table.SafeSamples.IsEmpty))
            {
                // At Full, int.MaxValue lifts the cap, so every sample is listed and the "more"
                // line never appears.
                await WriteSamplesAsync(table, writer, options.Detail >= ReportDetail.Full ? int.MaxValue : SamplesBeforeFull, cancellationToken).ConfigureAwait(false);
            }
        }

        await HtmlReport.WriteFootAsync(writer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One table of sample rows under the source table's name; the key column names go in the
    /// header. At most limit rows are written, followed by a line counting the rest.
    /// </summary>
    private static async Task WriteSamplesAsync(TableCompareResult table, TextWriter writer, int limit, CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync($"""
            <h3 class="mono">{HtmlReport.Escape(table.SourceTable)}</h3>
            <table>
            <thead><tr><th class="estado">Estado</th><th>Clave ({HtmlReport.Escape(string.Join(", ", table.KeyColumns))})</th><th>Diferencias</th></tr></thead>
            <tbody>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        foreach (var sample in table.SafeSamples.Take(limit))
        {
            // Checked per row because a table can carry many samples.
            cancellationToken.ThrowIfCancellationRequested();
            // Any state not matched here, Equal included, is shown as equal.
            var (css, state) = sample.State switch
            {
                RowState.OnlyInSource => ("estado-origen", "Solo en origen"),
                RowState.OnlyInTarget => ("estado-destino", "Solo en destino"),
                RowState.Different => ("estado-diferente", "Diferente"),
                _ => ("estado-igual", "Igual"),
            };
            var cells = string.Join("<br>", sample.SafeCells.Select(cell => $"<span class=\"mono\">{HtmlReport.Escape(cell.Column)}</span>: {HtmlReport.Escape(cell.Display)}"));
            // The state text is one of the literals above, so only the key and the cells need
            // escaping.
            await writer.WriteLineAsync($"""<tr class="{css}"><td class="estado">{state}</td><td class="mono">{HtmlReport.Escape(sample.KeyDisplay)}</td><td>{cells}</td></tr>""".AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        // E.g. 35 samples with a limit of 20 write 20 rows and then "… y 15 más.".
        if (table.SafeSamples.Length > limit)
        {
            await writer.WriteLineAsync($"<tr><td colspan=\"3\" class=\"sub\">… y {HtmlReport.Number(table.SafeSamples.Length - limit)} más.</td></tr>".AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        await writer.WriteLineAsync("</tbody>\n</table>".AsMemory(), cancellationToken).ConfigureAwait(false);
    }
}
