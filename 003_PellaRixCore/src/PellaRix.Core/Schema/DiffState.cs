namespace PellaRix.Core.Schema;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Estado de un nodo durante una comparación de schema o de datos.
/// </summary>
public enum DiffState
{
    /// <summary>Ambos lados presentan el mismo elemento sin diferencias.</summary>
    Equal,

    /// <summary>Existe en ambos lados, pero su definición o su contenido difieren.</summary>
    Different,

    /// <summary>El elemento existe en el origen y no en el destino.</summary>
    OnlyInSource,

    /// <summary>El elemento existe en el destino y no en el origen.</summary>
    OnlyInTarget,
}
