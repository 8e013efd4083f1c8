namespace PellaRix.Core.Schema;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Modo de un parámetro de rutina.
/// </summary>
/// <remarks>
/// <see cref="Return"/> distingue el tipo de retorno de una función de sus parámetros reales.
/// </remarks>
public enum ParameterMode
{
    In,
    Out,
    InOut,
    Return,
}
