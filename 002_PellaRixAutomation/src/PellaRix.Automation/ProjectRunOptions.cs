using PellaRix.Core.Projects;

namespace PellaRix.Automation;

/// <summary>
/// Opciones de ejecución de un <c>.oms</c>: flags que NO se guardan en el
/// proyecto (decisiones de sesión/política del usuario).
/// </summary>
public sealed record ProjectRunOptions(
    bool Deploy = false,
    bool Confirmed = false,
    bool AllowProduction = false,
    bool FromCommandLine = false,
    RuntimePlatform Platform = RuntimePlatform.Auto,
    ConnectionOverride? Source = null,
    ConnectionOverride? Target = null,
    bool IsTemplate = false)
{
    /// <summary>Opciones por defecto.</summary>
    public static ProjectRunOptions Default { get; } = new();

    /// <summary>True si hay alguna sustitución puntual de conexión.</summary>
    public bool HasOverrides => (Source?.Any ?? false) || (Target?.Any ?? false);

    /// <summary>Copia segura para proyectos encadenados.</summary>
    public ProjectRunOptions ForChainedProject() =>
        this with { Source = null, Target = null, IsTemplate = false, Deploy = false };
}
