using System.Collections.Immutable;
using PellaRix.Core.Catalog;
using PellaRix.Core.Schema;

namespace PellaRix.Reports;

/// <summary>
/// El informe de la comparación de esquemas: en qué se parecen dos bases
/// de datos y en qué no, con las definiciones lado a lado.
///
/// <para>
/// Se calculan aquí, porque el informe los promete: los que <i>pueden
/// perder datos</i>, contados aparte; los <i>no compatibles</i>, excluidos
/// del script; cada par de definiciones, en un detalle plegado; y un aviso
/// de cambio de motor cuando los dos lados no hablan el mismo lenguaje.
/// Todo sale de <see cref="SchemaDiff"/>, que ya separa cada cosa, así que
/// esto es presentación y no vuelve a comparar.
/// </para>
/// </summary>
public static class SchemaCompareReport
{
    /// <summary>
    /// Lo más largo que se trae una definición al informe. Un informe con
    /// miles de líneas no lo lee nadie; lo que no cabe dice cuánto quedó
    /// afuera.
    /// </summary>
    public const int MaxDdlLines = 400;

    /// <summary>
    /// Escribe el informe completo y deja el escritor sin cerrar.
    /// </summary>
    /// <param name="diff">Lo devuelto por el motor de comparación.</param>
    /// <param name="writer">Donde queda el informe.</param>
    /// <param name="options">
    /// El tema y el nivel de detalle; por omisión, <see cref="ReportOptions.Default"/>.
    /// </param>
    /// <param name="cancellationToken">
    /// Un esquema de miles de objetos, cada uno con su definición, lleva
    /// su tiempo; por aquí se avisa que se deje de escribir.
    /// </param>
    public static async Task WriteAsync(
        SchemaDiff diff,
        TextWriter writer,
        ReportOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The writer is left open for the caller. Only the theme and the detail level come from
        // options.
        ArgumentNullException.ThrowIfNull(diff);
        ArgumentNullException.ThrowIfNull(writer);
        options ??= ReportOptions.Default;

        await HtmlReport.WriteHeadAsync(writer, options,
            "Comparación de esquema",
            $"{diff.SourceDatabase} → {diff.TargetDatabase}",
            cancellationToken).ConfigureAwait(false);

        // Fixed order: the two sides, the totals and the warnings always appear. The object tables
        // only appear from ReportDetail.List.
        await WriteSidesAsync(diff, writer, cancellationToken).ConfigureAwait(false);
        await WriteSummaryAsync(diff, writer, cancellationToken).ConfigureAwait(false);
        await WriteWarningsAsync(diff, writer, cancellationToken).ConfigureAwait(false);

        if (options.Detail >= ReportDetail.List)
        {
            await WriteObjectsAsync(diff, writer, options, cancellationToken).ConfigureAwait(false);
        }

        await HtmlReport.WriteFootAsync(writer, cancellationToken).ConfigureAwait(false);
    }

    // ----- Los dos lados --------------------------------------------

    private static async Task WriteSidesAsync(SchemaDiff diff, TextWriter writer,
        CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync($"""
            <div class="lados">
              <div class="lado">
                <div class="sub">Origen</div>
                <div class="base">{HtmlReport.Escape(diff.SourceDatabase)}</div>
                <div class="sub">{HtmlReport.Escape(diff.Source.Display)}</div>
                <div class="sub mono">{HtmlReport.Escape(diff.Source.DefaultCollation)}</div>
              </div>
              <div class="lado">
                <div class="sub">Destino</div>
                <div class="base">{HtmlReport.Escape(diff.TargetDatabase)}</div>
                <div class="sub">{HtmlReport.Escape(diff.Target.Display)}</div>
                <div class="sub mono">{HtmlReport.Escape(diff.Target.DefaultCollation)}</div>
              </div>
            </div>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

        // The engine notice is written only when the two sides differ in engine.
        if (!diff.IsCrossEngine)
        {
            return;
        }

        await writer.WriteLineAsync($"""
            <div class="aviso">
              <strong>Motores distintos.</strong>
              El origen es {HtmlReport.Escape(diff.Source.Display)} y el destino
              {HtmlReport.Escape(diff.Target.Display)}. El script se genera para el
              dialecto del destino y lo que no sea portable se marca «No compatible».
            </div>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    // ----- El resumen -----------------------------------------------

    private static async Task WriteSummaryAsync(SchemaDiff diff, TextWriter writer,
        CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync("""
            <h2>Resumen</h2>
            <div class="tarjetas">
            """.AsMemory(), cancellationToken).ConfigureAwait(false);
        await HtmlReport.WriteCountCardAsync(writer, "Objetos comparados",
            HtmlReport.Number(diff.SafeObjects.Length), null, cancellationToken).ConfigureAwait(false);
        // The cards always appear in this order, each coloured by its state's CSS class.
        foreach (var state in new[]
        {
            DiffState.Different, DiffState.OnlyInSource,
            DiffState.OnlyInTarget, DiffState.Equal,
        })
        {
            await HtmlReport.WriteCountCardAsync(writer, DiffStateNames.Display(state),
                HtmlReport.Number(diff.CountOf(state)),
                HtmlReport.StateClass(state), cancellationToken).ConfigureAwait(false);
        }
        await writer.WriteLineAsync("</div>".AsMemory(), cancellationToken).ConfigureAwait(false);

        await writer.WriteLineAsync("""
            <h3>Por tipo de objeto</h3>
            <table>
            <thead><tr>
              <th>Tipo</th><th class="num">Total</th><th class="num">Diferentes</th>
              <th class="num">Solo en origen</th><th class="num">Solo en destino</th>
              <th class="num">Iguales</th>
            </tr></thead>
            <tbody>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        // Kinds come in the enum's declaration order, and a kind with no objects gets no row.
        foreach (var kind in Enum.GetValues<DatabaseObjectKind>())
        {
            var ofKind = diff.SafeObjects.Where(item => item.Kind == kind).ToImmutableArray();
            if (ofKind.Length == 0)
            {
                continue;
            }
            await writer.WriteLineAsync($"""
                <tr>
                  <td>{HtmlReport.Escape(DatabaseObjectKindNames.Plural(kind))}</td>
                  <td class="num">{ofKind.Length}</td>
                  <td class="num estado-diferente">{Count(DiffState.Different)}</td>
                  <td class="num estado-origen">{Count(DiffState.OnlyInSource)}</td>
                  <td class="num estado-destino">{Count(DiffState.OnlyInTarget)}</td>
                  <td class="num estado-igual">{Count(DiffState.Equal)}</td>
                </tr>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

            // Counts within the current kind only, since it reads this iteration's ofKind.
            int Count(DiffState state) => ofKind.Count(item => item.State == state);
        }

        await writer.WriteLineAsync("""
            </tbody>
            </table>
            """.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    // ----- Lo que se debe leer con cuidado --------------------------

    private static async Task WriteWarningsAsync(SchemaDiff diff, TextWriter writer,
        CancellationToken cancellationToken)
    {
        // Separados: estos son los que un script puede perder, y separarlos
        // de un vistazo es lo mínimo para que alguien lo lea dos veces antes
        // de aplicarlo.
        var destructive = diff.DestructiveObjects.ToImmutableArray();
        // Incompatible objects are only counted here; their reason is in each object's Detalle
        // cell.
        var incompatible = diff.IncompatibleObjects.ToImmutableArray();

        // Each warning appears only when it has at least one object; otherwise the page has no
        // notice.
        if (destructive.Length > 0)
        {
            await writer.WriteLineAsync($"""
                <div class="aviso destructivo">
                  <strong>{destructive.Length} objeto(s) con cambios que pueden perder datos:</strong>
                  {HtmlReport.Escape(string.Join(", ", destructive.Select(item => item.Name)))}.
                  Sincronizarlos borra columnas, acorta tipos o elimina objetos del destino.
                </div>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }
        if (incompatible.Length > 0)
        {
            await writer.WriteLineAsync($"""
                <div class="aviso">
                  <strong>{incompatible.Length} objeto(s) no compatibles con el destino.</strong>
                  Quedan excluidos del script por omisión; el motivo está en la columna Detalle.
                </div>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        }
    }

    // ----- Los objetos, agrupados -----------------------------------

    private static async Task WriteObjectsAsync(SchemaDiff diff, TextWriter writer,
        ReportOptions options, CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync("""
            <h2>Objetos</h2>
            """.AsMemory(), cancellationToken).ConfigureAwait(false);

        foreach (var kind in Enum.GetValues<DatabaseObjectKind>())
        {
            // Sorted by name ignoring case, so names differing only in case sit together.
            var ofKind = diff.SafeObjects
                .Where(item => item.Kind == kind)
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToImmutableArray();
            if (ofKind.Length == 0)
            {
                continue;
            }

            await writer.WriteLineAsync(
                ($"<h3>{HtmlReport.Escape(DatabaseObjectKindNames.Plural(kind))} "
                    + $"({ofKind.Length})</h3>").AsMemory(),
                cancellationToken).ConfigureAwait(false);
            await writer.WriteLineAsync("""
                <table>
                <thead><tr><th style="width:140px">Estado</th><th>Objeto</th><th>Detalle</th></tr></thead>
                <tbody>
                """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

            foreach (var item in ofKind)
            {
                // Checked per object because a schema can hold thousands of them.
                cancellationToken.ThrowIfCancellationRequested();
                // The Detalle cell is left open so the deltas and definitions below land inside
                // it; it is closed after them. The summary text appears only from ListWithDetail.
                await writer.WriteLineAsync($"""
                    <tr class="{HtmlReport.StateClass(item.State)}">
                      <td class="estado">{HtmlReport.Escape(DiffStateNames.Display(item.State))}</td>
                      <td class="mono">{HtmlReport.Escape(item.Name)}</td>
                      <td>{(options.Detail >= ReportDetail.ListWithDetail ? HtmlReport.Escape(item.Summary) : string.Empty)}
                    """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);

                // Las diferencias van debajo del resumen: rotuladas, de la que
                // pueden perder datos marcada aparte de la que no, que es la
                // información que se viene a buscar.
                if (options.Detail >= ReportDetail.WithConclusion)
                {
                    await WriteDeltasAsync(item, writer, cancellationToken).ConfigureAwait(false);
                }
                if (options.Detail >= ReportDetail.Full)
                {
                    await WriteDefinitionsAsync(item, writer, cancellationToken).ConfigureAwait(false);
                }
                await writer.WriteLineAsync("""
                      </td>
                    </tr>
                    """.AsMemory(), cancellationToken).ConfigureAwait(false);
            }

            await writer.WriteLineAsync("""
                </tbody>
                </table>
                """.AsMemory(), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A bulleted list of the object's differences, with each one that can lose data coloured and
    /// labelled. Nothing is written when there are none, so no empty list appears.
    /// </summary>
    private static async Task WriteDeltasAsync(ObjectDiff item, TextWriter writer,
        CancellationToken cancellationToken)
    {
        if (item.SafeDeltas.Length == 0)
        {
            return;
        }

        await writer.WriteLineAsync("    <ul>".AsMemory(), cancellationToken).ConfigureAwait(false);
        foreach (var delta in item.SafeDeltas)
        {
            // Changes that can lose data take the "only in target" colour and a bold label.
            var marker = delta.IsDestructive
                ? " class=\"estado-destino\""
                : string.Empty;
            await writer.WriteLineAsync($"""      <li{marker}>{HtmlReport.Escape(delta.Display)}{(delta.IsDestructive ? " <strong>(puede perder datos)</strong>" : string.Empty)}</li>""".AsMemory(), cancellationToken)
                .ConfigureAwait(false);
        }
        await writer.WriteLineAsync("    </ul>".AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Las definiciones lado a lado, dentro de un detalle plegado: un
    /// <c>CREATE</c> largo no se mete entero en la página y el informe
    /// sigue recorriéndose sin perderse entre ellos.
    /// </summary>
    private static async Task WriteDefinitionsAsync(ObjectDiff item, TextWriter writer,
        CancellationToken cancellationToken)
    {
        // Nothing at all when neither side has a definition. If only one side is missing, Clip
        // shows a placeholder for it.
        if (string.IsNullOrWhiteSpace(item.SourceDdl)
            && string.IsNullOrWhiteSpace(item.TargetDdl))
        {
            return;
        }

        // Not escaped again here: Clip already escapes, and its placeholder markup must stay
        // markup.
        await writer.WriteLineAsync($"""
                <details>
                  <summary>Definiciones de {HtmlReport.Escape(item.Name)}</summary>
                  <div class="diff">
                    <div>
                      <div class="titulo">Origen</div>
                      <pre>{Clip(item.SourceDdl)}</pre>
                    </div>
                    <div>
                      <div class="titulo">Destino</div>
                      <pre>{Clip(item.TargetDdl)}</pre>
                    </div>
                  </div>
                </details>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Una definición escapada y recortada a <see cref="MaxDdlLines"/>,
    /// con el recorte dicho en el informe y no solo perdido: quien lo lee
    /// sabe que lo que ve no es todo.
    /// </summary>
    private static string Clip(string ddl)
    {
        // Only null or empty gives the placeholder; a whitespace-only definition is escaped and
        // shown as is.
        if (string.IsNullOrEmpty(ddl))
        {
            return "<span class=\"sub\">(no existe en este lado)</span>";
        }
        // Line endings are normalised only for counting and cutting. A definition that fits is
        // escaped with its original endings.
        var lines = ddl.ReplaceLineEndings("\n").Split('\n');
        if (lines.Length <= MaxDdlLines)
        {
            return HtmlReport.Escape(ddl);
        }
        // E.g. 450 lines show the first 400, then "… recortado: 50 línea(s) más.".
        return $"{HtmlReport.Escape(string.Join('\n', lines.Take(MaxDdlLines)))}"
            + $"\n<span class=\"sub\">… recortado: {lines.Length - MaxDdlLines} línea(s) más. "
            + $"La definición completa está en el script.</span>";
    }
}
