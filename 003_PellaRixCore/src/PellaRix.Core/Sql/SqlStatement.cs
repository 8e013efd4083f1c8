namespace PellaRix.Core.Sql;

/// <summary>
///     Una sentencia ya cortada del guion, con a qué línea y posición del editor corresponde.
/// </summary>
public sealed record SqlStatement(string Text, int Start, int Line)
{
    /// <summary>Cierto si la sentencia no tiene contenido ejecutable.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);

    /// <summary>Una línea recortada con lo que hace, para mostrarla como progreso.</summary>
    public string Preview
    {
        get
        {
            var collapsed = SqlTokenizer.Normalize(Text, true, true, false);

            // The preview is at most 60 characters plus the ellipsis. A 75-character statement
            // shows 61.
            return collapsed.Length <= 60 ? collapsed : collapsed[..60] + "…";
        }
    }
}
