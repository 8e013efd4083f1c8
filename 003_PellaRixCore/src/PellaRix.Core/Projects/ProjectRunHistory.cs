using System.Collections.Immutable;

namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>Un apunte del historial de un proyecto: cuándo corrió y cómo acabó.</summary>
/// <param name="StartedUtc">Inicio de la ejecución.</param>
/// <param name="Outcome">Cómo terminó.</param>
public sealed record ProjectRunRecord(DateTime StartedUtc, RunOutcome Outcome)
{
    /// <summary>El resultado en texto corto, para la lista de proyectos.</summary>
    public string OutcomeDisplay => Outcome switch
    {
        RunOutcome.NoDifferences => "Sin diferencias",
        RunOutcome.Differences => "Con diferencias",
        RunOutcome.Applied => "Aplicado",
        RunOutcome.Failed => "Error",
        RunOutcome.Cancelled => "Cancelado",
        RunOutcome.Refused => "Rechazado",
        _ => Outcome.ToString(),
    };
}

/// <summary>Historial de ejecuciones de un proyecto, del más antiguo al más reciente.</summary>
public sealed record ProjectRunHistory(ImmutableArray<ProjectRunRecord> Runs)
{
    /// <summary>Sin ejecuciones.</summary>
    public static ProjectRunHistory Empty { get; } = new(ImmutableArray<ProjectRunRecord>.Empty);

    /// <summary>El historial con un apunte más al final.</summary>
    public ProjectRunHistory Add(ProjectRunRecord record) =>
        new((Runs.IsDefault ? ImmutableArray<ProjectRunRecord>.Empty : Runs).Add(record));
}
