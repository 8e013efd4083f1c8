/*
 * Builds the header placed at the top of each generated sync script. The template text has its
 * percent-delimited markers replaced with values from a ScriptHeaderContext. Each resulting line
 * is then prefixed with "-- " so the whole header is SQL comments. Markers pairs each marker that
 * Render substitutes with a description.
 */
using System.Collections.Immutable;

namespace PellaRix.Core.Projects;

/// <summary>
/// Encabezado inicial de los scripts generados. Los marcadores se sustituyen en el
/// momento de generar el script y cada línea sale como comentario SQL.
/// </summary>
public sealed record ScriptHeaderTemplate(string Text = "")
{
    public const string DefaultText =
        "Script de sincronización para %ApplyServer% · %ApplyDatabase%\n" +
        "Origen: %SourceServer% · %SourceDatabase%\n" +
        "Generado por %AppName% %AppVersion% el %TimeStamp% por %User%\n" +
        "Proyecto: %Project%\n\n" +
        "Respalde %ApplyDatabase% antes de ejecutarlo.";

    public static ScriptHeaderTemplate Default { get; } = new(DefaultText);

    /// <summary>
    /// Blank or whitespace-only Text, including the record's "" default, falls back to DefaultText,
    /// so clearing the template never produces an empty header.
    /// </summary>
    public string EffectiveText => string.IsNullOrWhiteSpace(Text) ? DefaultText : Text;

    public static ImmutableArray<(string Marker, string Description)> Markers { get; } =
    [
        ("%ApplyServer%", "Servidor donde se aplica el script."),
        ("%ApplyDatabase%", "Base donde se aplica."),
        ("%SourceServer%", "Servidor del que salió."),
        ("%SourceDatabase%", "Base de la que salió."),
        ("%TimeStamp%", "Fecha y hora de generación."),
        ("%User%", "Usuario que lo generó."),
        ("%Project%", "Nombre del proyecto."),
        ("%AppName%", "Nombre del producto."),
        ("%AppVersion%", "Versión del producto."),
    ];

    public string Render(ScriptHeaderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Matching is ordinal and case-sensitive, so "%user%" or any unlisted marker stays in the
        // output as written.
        var text = EffectiveText
            .Replace("%ApplyServer%", context.TargetServer, StringComparison.Ordinal)
            .Replace("%ApplyDatabase%", context.TargetDatabase, StringComparison.Ordinal)
            .Replace("%SourceServer%", context.SourceServer, StringComparison.Ordinal)
            .Replace("%SourceDatabase%", context.SourceDatabase, StringComparison.Ordinal)
            .Replace("%TimeStamp%", context.TimeStamp, StringComparison.Ordinal)
            .Replace("%User%", context.User, StringComparison.Ordinal)
            .Replace("%Project%", context.Project, StringComparison.Ordinal)
            .Replace("%AppName%", context.AppName, StringComparison.Ordinal)
            .Replace("%AppVersion%", context.AppVersion, StringComparison.Ordinal);

        var builder = new System.Text.StringBuilder();
        // Converting CRLF and CR to "\n" before splitting gives one comment line per template
        // line. A blank line, like the one in DefaultText, comes out as "-- ".
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            builder.Append("-- ").AppendLine(line.TrimEnd());
        }
        // This trims the newline added by the last AppendLine, so the caller decides the spacing
        // after the header.
        return builder.ToString().TrimEnd();
    }
}
