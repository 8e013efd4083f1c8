namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Alcance al que se aplica una conversión de tipos.
/// </summary>
public enum ConversionScope
{
    /// <summary>El paso sólo afecta a la comparación de esquemas.</summary>
    CompareOnly,

    /// <summary>El paso afecta a la comparación de esquemas y a la emisión de scripts.</summary>
    CompareAndScript,
}
