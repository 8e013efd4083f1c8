namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Resultado de ejecutar un evento de los que un proyecto define.
/// </summary>
public enum EventOutcome
{
    /// <summary>El evento se ejecutó y devolvió éxito.</summary>
    Done,

    /// <summary>El evento se rehusó.</summary>
    Refused,

    /// <summary>Este evento no puede darse en la plataforma donde corre.</summary>
    NotAllowedHere,

    /// <summary>No había nada que ejecutar.</summary>
    Skipped,

    /// <summary>El evento se puso en marcha y falló.</summary>
    Failed,
}
