namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Categoría de un valor embebido en el SQL de una comparación.
/// </summary>
public enum SqlValueKind
{
    /// <summary>Valor que no encaja en ninguna otra categoría.</summary>
    Other,

    /// <summary>Cadena.</summary>
    Text,

    /// <summary>Fecha u hora.</summary>
    Temporal,

    /// <summary>Cifra de coma flotante.</summary>
    Float,
}
