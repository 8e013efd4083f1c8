namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Entorno sobre el que corre la aplicación.
/// </summary>
public enum RuntimePlatform
{
    /// <summary>Escritorio.</summary>
    Desktop,

    /// <summary>Android.</summary>
    Android,

    /// <summary>La plataforma en la que se está ejecutando, decidida al arrancar.</summary>
    Auto,
}
