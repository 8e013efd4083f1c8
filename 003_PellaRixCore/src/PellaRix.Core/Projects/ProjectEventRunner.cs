using System.Collections.Immutable;
using System.Text;

namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Decide qué eventos de un proyecto corren y deja constancia de todos: el ejecutor solo lanza los que
/// salen <see cref="EventOutcome.Done"/>.
/// </summary>
public static class ProjectEventRunner
{
    /// <summary>
    /// Un resultado por evento activo, en su orden: <see cref="EventOutcome.Done"/> si toca ejecutarlo,
    /// <see cref="EventOutcome.Skipped"/> si solo corre con diferencias y no las hay,
    /// <see cref="EventOutcome.NotAllowedHere"/> si en Android no se permite y
    /// <see cref="EventOutcome.Refused"/> si el permiso desatendido no lo cubre.
    /// </summary>
    public static ImmutableArray<EventResult> Plan(EventContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var results = ImmutableArray.CreateBuilder<EventResult>();
        foreach (var projectEvent in context.Project.Events.Active)
        {
            if (projectEvent.OnlyIfDifferences && !context.HasDifferences)
            {
                results.Add(new EventResult(projectEvent, EventOutcome.Skipped, "No hay diferencias."));
            }
            else if (context.Platform == RuntimePlatform.Android && !projectEvent.AllowedOnAndroid)
            {
                results.Add(new EventResult(projectEvent, EventOutcome.NotAllowedHere, "En Android este evento no se ejecuta."));
            }
            else if (!context.Project.Unattended.Permits(projectEvent.Kind, context.TargetIsProduction, out var reason))
            {
                results.Add(new EventResult(projectEvent, EventOutcome.Refused, reason));
            }
            else
            {
                results.Add(new EventResult(projectEvent, EventOutcome.Done));
            }
        }

        return results.ToImmutable();
    }

    /// <summary>Texto del registro de una ejecución: la cabecera y una línea por evento.</summary>
    public static string BuildLog(OmsProject project, EventContext context, ImmutableArray<EventResult> events, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(context);

        var log = new StringBuilder();
        log.AppendLine($"Proyecto: {project.Name} ({ProjectKindNames.Display(project.Kind)})");
        log.AppendLine($"Fecha: {utc:yyyy-MM-dd HH:mm:ss} UTC");
        log.AppendLine(context.HasDifferences ? "Resultado: hay diferencias." : "Resultado: sin diferencias.");
        if (context.TargetIsProduction)
        {
            log.AppendLine("Destino: PRODUCCIÓN.");
        }

        if (!events.IsDefaultOrEmpty)
        {
            log.AppendLine();
            log.AppendLine("Eventos:");
            foreach (var result in events)
            {
                log.AppendLine(result.LogLine);
            }
        }

        return log.ToString();
    }
}
