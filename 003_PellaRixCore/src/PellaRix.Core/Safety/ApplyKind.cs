namespace PellaRix.Core.Safety;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Naturaleza de la diferencia que un script pretende aplicar sobre el destino.
/// </summary>
public enum ApplyKind
{
    /// <summary>
    /// Diferencia de objetos: tablas, vistas, rutinas, usuarios y roles.
    /// </summary>
    Schema,

    /// <summary>
    /// Diferencia de filas de una tabla.
    /// </summary>
    Data,
}
