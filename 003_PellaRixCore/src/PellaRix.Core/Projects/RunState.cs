namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Estado de una comparación en curso.
/// </summary>
public enum RunState
{
    /// <summary>Está en lista y aún no ha empezado.</summary>
    Queued,

    /// <summary>Arrancó y todavía no ha terminado.</summary>
    Running,

    /// <summary>Ha producido su resultado.</summary>
    Completed,

    /// <summary>Terminó sin un resultado válido que entregar.</summary>
    Failed,

    /// <summary>Se canceló.</summary>
    Cancelled,
}
