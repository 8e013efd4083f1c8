using System.Collections.Immutable;
using System.Text;

namespace PellaRix.Core.Projects;

/// <summary>
/// Opciones de la exportación a CSV.
/// </summary>
public sealed record DataExportOptions
{
    /// <summary>
    /// Separador entre columnas. Coma por omisión; punto y coma donde la coma es el separador decimal.
    /// </summary>
    public string ColumnDelimiter { get; init; } = ",";

    /// <summary>Separador entre filas. CRLF por omisión, que es lo que espera Excel.</summary>
    public string RowDelimiter { get; init; } = "\r\n";

    /// <summary>
    /// Carácter que envuelve los valores. Comillas dobles por omisión. Vacío desactiva el
    /// entrecomillado y por tanto la escapada.
    /// </summary>
    public string TextQualifier { get; init; } = "\"";

    /// <summary>
    /// Entrecomillar todos los valores, no solo los que lo necesitan.
    /// </summary>
    public bool AlwaysQualify { get; init; }

    /// <summary>
    /// Cómo se escribe un <c>NULL</c>. Vacío por omisión; <c>\N</c> para <c>LOAD DATA</c>.
    /// </summary>
    public string NullText { get; init; } = "";

    /// <summary>Codificación del archivo.</summary>
    public string EncodingName { get; init; } = "utf-8";

    /// <summary>Primera fila con los nombres de las columnas.</summary>
    public bool IncludeHeader { get; init; } = true;

    /// <summary>
    /// Añadir el tipo de cada columna al encabezado. Desactivado por omisión.
    /// </summary>
    public bool IncludeTypesInHeader { get; init; }

    /// <summary>Opciones por omisión.</summary>
    public static DataExportOptions Default { get; } = new();

    /// <summary>Descripción de cada opción, por su nombre, para la interfaz.</summary>
    public static ImmutableArray<(string Name, string Description)> Descriptions { get; } =
    [
        ("ColumnDelimiter",   "Separador entre columnas. Coma por omisión; punto y coma donde la coma es el separador decimal."),
        ("RowDelimiter",      "Separador entre filas. CRLF por omisión, que es lo que espera Excel."),
        ("TextQualifier",     "Carácter que envuelve los valores. Comillas dobles por omisión."),
        ("AlwaysQualify",     "Entrecomillar todos los valores, no solo los que lo necesitan."),
        ("NullText",          "Cómo se escribe un NULL. Vacío por omisión; \\N para LOAD DATA."),
        ("EncodingName",      "Codificación del archivo."),
        ("IncludeHeader",     "Primera fila con los nombres de las columnas."),
        ("IncludeTypesInHeader", "Añadir el tipo de cada columna al encabezado."),
    ];

    /// <summary>
    /// Resuelve la codificación, con vuelco a UTF-8 si el nombre no existe en esta plataforma.
    /// </summary>
    public Encoding ResolveEncoding()
    {
        try
        {
            return Encoding.GetEncoding(EncodingName);
        }
        catch (ArgumentException)
        {
            return Encoding.UTF8;
        }
    }

    /// <summary>
    /// Aplica el entrecomillado a un valor ya convertido a texto.
    /// </summary>
    /// <param name="value"><c>null</c> escribe <see cref="NullText"/>, que no se entrecomilla.</param>
    /// <remarks>
    /// Se duplica el delimitador del texto dentro del valor, no el de columna, como en la RFC 4180.
    /// </remarks>
    public string Format(string? value)
    {
        if (value is null)
        {
            return NullText;
        }

        if (TextQualifier.Length == 0)
        {
            return value;
        }

        var mustQualify = AlwaysQualify
            || value.Contains(ColumnDelimiter, StringComparison.Ordinal)
            || value.Contains(TextQualifier, StringComparison.Ordinal)
            || value.Contains('\n', StringComparison.Ordinal)
            || value.Contains('\r', StringComparison.Ordinal);

        if (!mustQualify)
        {
            return value;
        }

        var escaped = value.Replace(TextQualifier, TextQualifier + TextQualifier, StringComparison.Ordinal);
        return TextQualifier + escaped + TextQualifier;
    }

    /// <summary>
    /// Errores de coherencia de las opciones.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];

        if (ColumnDelimiter.Length == 0)
        {
            errors.Add("El separador de columnas no puede estar vacío.");
        }

        if (RowDelimiter.Length == 0)
        {
            errors.Add("El separador de filas no puede estar vacío.");
        }

        if (ColumnDelimiter == TextQualifier && TextQualifier.Length > 0)
        {
            errors.Add("El separador de columnas y el calificador de texto no pueden ser el mismo carácter: el archivo no se podría volver a leer.");
        }

        return errors;
    }
}
