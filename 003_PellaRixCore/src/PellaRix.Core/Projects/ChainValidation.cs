using System.Collections.Immutable;

namespace PellaRix.Core.Projects;

/// <summary>
/// Resultado de validar una cadena de proyectos: el problema encontrado, el
/// orden en que se ejecutarían, el recorrido donde apareció el problema y un
/// mensaje para el usuario.
/// </summary>
public sealed record ChainValidation(
    ChainProblem Problem,
    ImmutableArray<string> Order,
    ImmutableArray<string> Path,
    string Message)
{
    public bool IsValid => Problem == ChainProblem.None;
}
