namespace PellaRix.Core.Data;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Naturaleza de una fila en la comparación de datos.
/// </summary>
public enum RowState
{
    /// <summary>La fila existe con el mismo contenido en ambos lados.</summary>
    Equal,

    /// <summary>La fila existe en los dos lados pero difiere en al menos una columna.</summary>
    Different,

    /// <summary>La fila se encontró sólo en el origen.</summary>
    OnlyInSource,

    /// <summary>La fila se encontró sólo en el destino.</summary>
    OnlyInTarget,
}
