namespace PellaRix.Core.Schema;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Tipo de una columna generada, de los dos que admite MySQL para ellas.
/// Una columna común no lleva nada de esto y usa <see cref="None"/>.
/// </summary>
public enum GeneratedKind
{
    None,

    /// <summary>Calculada al leerse; no ocupa espacio en disco.</summary>
    Virtual,

    /// <summary>Calculada al escribirse y almacenada como cualquier otro dato.</summary>
    Stored,
}
