namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Valor de salida que un proyecto de lotes devuelve al proceso.
/// </summary>
public enum RunOutcome
{
    /// <summary>Las dos partes coinciden.</summary>
    NoDifferences = 0,

    /// <summary>Hay diferencias y el proyecto sólo llegó a mostrarlas, sin escribir nada.</summary>
    Differences = 1,

    /// <summary>Las diferencias se aplicaron al destino.</summary>
    Applied = 2,

    /// <summary>La comparación o el script fallaron.</summary>
    Failed = 3,

    /// <summary>Se canceló antes del resultado.</summary>
    Cancelled = 4,

    /// <summary>Se pidió una escritura que no estaba permitida.</summary>
    Refused = 5,
}
