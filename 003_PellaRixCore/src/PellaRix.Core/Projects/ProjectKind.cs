namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Tipos de proyecto.
/// </summary>
public enum ProjectKind
{
    /// <summary>Comparación de estructura.</summary>
    SchemaCompare,

    /// <summary>Comparación de datos.</summary>
    DataCompare,

    /// <summary>Vista de schema de sólo lectura.</summary>
    SchemaView,
}
