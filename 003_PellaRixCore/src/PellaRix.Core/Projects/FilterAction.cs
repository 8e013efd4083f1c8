namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Efecto de aplicar un filtro sobre una selección de objetos.
/// </summary>
public enum FilterAction
{
    /// <summary>Añade el elemento a la selección, si casa con alguna regla.</summary>
    Include,

    /// <summary>Retira el elemento de la selección, si casa con alguna regla.</summary>
    Exclude,
}
