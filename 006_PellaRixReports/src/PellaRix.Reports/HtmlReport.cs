using System.Globalization;
using PellaRix.Core.Schema;
using PellaRix.Core.Skins;

namespace PellaRix.Reports;

/// <summary>
/// Las piezas comunes de los informes HTML: la cabecera con su hoja de estilo, coloreada con el tema del
/// informe, el pie, las tarjetas de totales, el escape y el formato de los números.
/// </summary>
public static class HtmlReport
{
    /// <summary>
    /// "N0" in this culture groups thousands with a period, e.g. 1234567 → "1.234.567".
    /// </summary>
    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>Abre la página: título, subtítulo, la hora del informe y los estilos de todas las clases que usan los informes.</summary>
    public static async Task WriteHeadAsync(TextWriter writer, ReportOptions options, string title, string subtitle, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(options);
        var skin = options.EffectiveSkin;
        // A token the skin lacks becomes "inherit", so a partial skin still yields valid CSS.
        string Color(SkinToken token) => skin.Colors.TryGetValue(token, out var color) ? color.ToString() : "inherit";
        // A custom title goes in front of the report's own, e.g. "Ventas · Comparación de
        // esquema".
        var heading = string.IsNullOrWhiteSpace(options.Title) ? title : options.Title + " · " + title;

        // With $$ a single brace stays literal CSS and only {{…}} interpolates. The sheet holds
        // the classes of every report, and the print rule forces white and black whatever the
        // skin. The timestamp is converted to local time and formatted with the invariant culture,
        // so its digits do not depend on the machine.
        await writer.WriteLineAsync($$"""
            <!DOCTYPE html>
            <html lang="es">
            <head>
            <meta charset="utf-8">
            <title>{{Escape(heading)}}</title>
            <style>
            body { background: {{Color(SkinToken.Background)}}; color: {{Color(SkinToken.Text)}}; font: 14px/1.5 system-ui, sans-serif; margin: 2em; }
            h1, h2, h3 { color: {{Color(SkinToken.Brand)}}; }
            table { border-collapse: collapse; width: 100%; margin: 1em 0; }
            th, td { border: 1px solid {{Color(SkinToken.Border)}}; padding: 4px 8px; text-align: left; vertical-align: top; }
            th { background: {{Color(SkinToken.Panel)}}; }
            pre { background: {{Color(SkinToken.Panel)}}; padding: 8px; overflow-x: auto; white-space: pre-wrap; }
            .mono, pre { font-family: ui-monospace, monospace; }
            .num { text-align: right; }
            .sub { color: {{Color(SkinToken.SecondaryText)}}; }
            .tarjetas, .lados, .diff { display: flex; gap: 1em; flex-wrap: wrap; }
            .tarjeta, .lado { background: {{Color(SkinToken.Panel)}}; border: 1px solid {{Color(SkinToken.Border)}}; padding: 8px 16px; }
            .diff > div { flex: 1; min-width: 0; }
            .tarjeta .valor, .base { font-size: 1.6em; font-weight: bold; }
            .titulo { font-weight: bold; }
            .aviso { background: {{Color(SkinToken.Warning)}}; color: {{Color(SkinToken.TextOnWarning)}}; padding: 8px 16px; margin: 1em 0; }
            .aviso.destructivo { border-left: 4px solid {{Color(SkinToken.Destructive)}}; }
            .estado { font-weight: bold; }
            .estado-igual { color: {{Color(SkinToken.Equal)}}; }
            .estado-diferente { color: {{Color(SkinToken.Different)}}; }
            .estado-origen { color: {{Color(SkinToken.OnlyInSource)}}; }
            .estado-destino { color: {{Color(SkinToken.OnlyInTarget)}}; }
            ul.arbol { list-style: none; }
            footer { margin-top: 2em; color: {{Color(SkinToken.SecondaryText)}}; }
            @media print { body { background: #fff; color: #000; } }
            </style>
            </head>
            <body>
            <h1>{{Escape(heading)}}</h1>
            <p class="sub">{{Escape(subtitle)}} · generado el {{options.EffectiveTimestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}}</p>
            """.ReplaceLineEndings("\n").AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Cierra la página con el pie del producto.</summary>
    public static async Task WriteFootAsync(TextWriter writer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writer);
        await writer.WriteLineAsync("<footer>Informe de Dravonix MySQL Studio.</footer>\n</body>\n</html>".AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Una tarjeta con un total y su rótulo; <paramref name="cssClass"/> la colorea.</summary>
    public static async Task WriteCountCardAsync(TextWriter writer, string label, string value, string? cssClass, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Null or empty adds no class, leaving plain "tarjeta".
        var classes = string.IsNullOrEmpty(cssClass) ? "tarjeta" : "tarjeta " + cssClass;
        await writer.WriteLineAsync($"""<div class="{classes}"><div class="valor">{Escape(value)}</div><div class="sub">{Escape(label)}</div></div>""".AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>El texto escapado para HTML; los acentos quedan tal cual, la página es UTF-8.</summary>
    public static string Escape(string? text) => (text ?? string.Empty)
        .Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal)
        .Replace("'", "&#39;", StringComparison.Ordinal);

    /// <summary>Un número con separador de miles.</summary>
    public static string Number(long value) => value.ToString("N0", Spanish);

    /// <summary>La clase CSS de un estado de comparación.</summary>
    public static string StateClass(DiffState state) => state switch
    {
        DiffState.Different => "estado-diferente",
        DiffState.OnlyInSource => "estado-origen",
        DiffState.OnlyInTarget => "estado-destino",
        _ => "estado-igual",
    };
}
