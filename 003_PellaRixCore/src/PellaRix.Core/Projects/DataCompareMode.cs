namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Forma en que una comparación de datos resuelve las filas.
/// </summary>
public enum DataCompareMode
{
    /// <summary>Comparación automática.</summary>
    Automatic,

    /// <summary>Comparación columna a columna.</summary>
    Detailed,
}
