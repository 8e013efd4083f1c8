namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Clase de fichero de salida de un proyecto.
/// </summary>
public enum OutputKind
{
    /// <summary>Informe que el usuario ha pedido generar.</summary>
    Report,

    /// <summary>Script aparcado a la espera de ejecutar.</summary>
    Script,

    /// <summary>Fichero temporal.</summary>
    Temp,

    /// <summary>Instantánea del estado comparado.</summary>
    Snapshot,
}
