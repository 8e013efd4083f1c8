namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Una de las dos partes de una comparación: el origen al que se lee y el
/// destino sobre el que se escribe.
/// </summary>
public enum ProjectSide
{
    /// <summary>El lado del que se parte en la comparación.</summary>
    Source,

    /// <summary>El lado sobre el que recae un eventual cambio.</summary>
    Target,
}
