namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Causa por la que una cadena de proyectos no puede usarse para comparar.
/// </summary>
public enum ChainProblem
{
    /// <summary>La cadena es válida y cada proyecto existe.</summary>
    None,

    /// <summary>El mismo proyecto aparece dos veces en la cadena.</summary>
    Cycle,

    /// <summary>La cadena supera el límite de profundidad permitido.</summary>
    TooDeep,

    /// <summary>Un proyecto de la cadena ya no está en el conjunto.</summary>
    MissingProject,
}
