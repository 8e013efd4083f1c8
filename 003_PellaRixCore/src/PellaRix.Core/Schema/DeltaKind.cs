namespace PellaRix.Core.Schema;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Naturaleza de una diferencia entre nodos del esquema.
/// </summary>
public enum DeltaKind
{
    /// <summary>El elemento se añadió.</summary>
    Added,

    /// <summary>El elemento se retiró.</summary>
    Removed,

    /// <summary>El elemento existe en ambos lados, pero difiere en su definición.</summary>
    Changed,
}
