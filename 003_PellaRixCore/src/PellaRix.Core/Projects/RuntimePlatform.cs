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
}
