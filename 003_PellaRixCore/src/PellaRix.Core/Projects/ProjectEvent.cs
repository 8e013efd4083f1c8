using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PellaRix.Core.Projects;

/// <summary>
/// Un evento configurado en un proyecto. Se evalúa al terminar una comparación y
/// puede mostrar, guardar o ejecutar el script, generar un reporte, guardar un
/// snapshot, disparar otro proyecto o un aviso por correo.
///
/// <para>Los eventos que <b>ejecutan</b> SQL (RunScript y RunSqlFile) solo se
/// permiten fuera de Android: una tablet no ejecuta scripts de un proyecto.</para>
/// </summary>
public sealed record ProjectEvent(
    ProjectEventKind Kind,
    bool Enabled = true,
    string Path = "",
    string TargetProjectId = "",
    ProjectSide Side = ProjectSide.Target,
    bool OnlyIfDifferences = false,
    int ReportDetail = 2)
{
    /// <summary>True si el evento ejecuta SQL.</summary>
    public bool RunsSql => Kind is ProjectEventKind.RunScript or ProjectEventKind.RunSqlFile;

    /// <summary>True para los eventos que disparan otro proyecto.</summary>
    public bool ChainsProject => Kind is ProjectEventKind.RunProjectAfterCompare or ProjectEventKind.RunProjectAfterScript;

    /// <summary>True si puede correr desde Android: leer o guardar datos.</summary>
    public bool AllowedOnAndroid => Kind is ProjectEventKind.ShowScript
        or ProjectEventKind.SaveScript
        or ProjectEventKind.GenerateReport
        or ProjectEventKind.SaveSnapshot;

    /// <summary>Nombre legible del evento, en español.</summary>
    public string Display => Kind switch
    {
        ProjectEventKind.ShowScript => "Mostrar el script de sincronización",
        ProjectEventKind.SaveScript => "Guardar el script de sincronización",
        ProjectEventKind.RunScript => "Ejecutar el script de sincronización",
        ProjectEventKind.GenerateReport => "Generar reporte de comparación",
        ProjectEventKind.SendEmail => "Enviar correo",
        ProjectEventKind.RunProjectAfterCompare => "Ejecutar otro proyecto tras comparar",
        ProjectEventKind.RunProjectAfterScript => "Ejecutar otro proyecto tras generar el script",
        ProjectEventKind.SaveSnapshot => "Guardar snapshot",
        ProjectEventKind.RunSqlFile => "Ejecutar un script SQL de archivo",
        _ => Kind.ToString()
    };

    /// <summary>Devuelve los problemas que impiden guardar el evento, o una lista vacía si está bien.</summary>
    public IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        // Only these four need a path; RunScript runs the generated script.
        var needsPath = Kind is ProjectEventKind.SaveScript
            or ProjectEventKind.GenerateReport
            or ProjectEventKind.SaveSnapshot
            or ProjectEventKind.RunSqlFile;
        if (needsPath && string.IsNullOrWhiteSpace(Path))
            issues.Add($"El evento «{Display}» necesita una ruta de archivo.");
        if (ChainsProject && string.IsNullOrWhiteSpace(TargetProjectId))
            issues.Add($"El evento «{Display}» no indica qué proyecto ejecutar.");
        // The detail level is checked only for GenerateReport. Other kinds ignore ReportDetail.
        if (Kind == ProjectEventKind.GenerateReport && ReportDetail is < 1 or > 4)
            issues.Add("El nivel de detalle del reporte debe estar entre 1 y 4.");
        return issues;
    }
}

/// <summary>
/// Permiso de ejecución sin supervisión. Sin él, un evento que ejecute SQL
/// no corre y deja constancia; con él, corre, y si el destino es producción
/// hace falta además el permiso de producción.
/// </summary>
public sealed record UnattendedPermission(
    bool Allowed = false,
    bool AllowedOnProduction = false,
    DateTime? GrantedUtc = null,
    string GrantedBy = "")
{
    /// <summary>Sin permiso concedido: el valor por defecto de un proyecto nuevo.</summary>
    public static UnattendedPermission None { get; } = new();

    /// <summary>
    /// Decide si se permite ejecutar un evento. Si no, <paramref name="reason"/>
    /// explica por qué, para poder dejarlo registrado en el log.
    /// </summary>
    public bool Permits(ProjectEventKind eventKind, bool targetIsProduction, out string reason)
    {
        // Only SQL-running events are guarded; every other kind is always permitted.
        var runsSql = eventKind is ProjectEventKind.RunScript or ProjectEventKind.RunSqlFile;
        if (!runsSql)
        {
            reason = string.Empty;
            return true;
        }
        if (!Allowed)
        {
            reason = "El proyecto no tiene activada «Permitir ejecución desatendida», así que no se ejecutará ningún script sin supervisión.";
            return false;
        }
        // The production check runs only after the general permission, so both must be set for a
        // production target.
        if (targetIsProduction && !AllowedOnProduction)
        {
            reason = "El destino está marcado como PRODUCCIÓN y el proyecto no tiene activada «Permitir ejecución desatendida en producción».";
            return false;
        }
        reason = string.Empty;
        return true;
    }
}

/// <summary>Lista de eventos de un proyecto, en orden de ejecución.</summary>
public sealed record ProjectEventList(ImmutableArray<ProjectEvent> Events)
{
    /// <summary>Lista sin ningún evento.</summary>
    public static ProjectEventList Empty { get; } = new(ImmutableArray<ProjectEvent>.Empty);

    /// <summary>Límite de proyectos encadenados para evitar un ciclo infinito.</summary>
    public const int MaxChainDepth = 10;

    /// <summary>
    /// IsDefaultOrEmpty also covers a default ImmutableArray, for example one never assigned, so it
    /// counts as empty.
    /// </summary>
    public bool IsEmpty => Events.IsDefaultOrEmpty;

    /// <summary>Solo los eventos activos, manteniendo el orden.</summary>
    public IEnumerable<ProjectEvent> Active =>
        Events.IsDefaultOrEmpty ? Array.Empty<ProjectEvent>() : Events.Where(e => e.Enabled);

    /// <summary>True si algún evento activo ejecuta SQL.</summary>
    public bool HasSqlExecution => Active.Any(e => e.RunsSql);

    /// <summary>Proyectos encadenados por los eventos activos.</summary>
    public ImmutableArray<string> ChainedProjectIds =>
        Active.Where(e => e.ChainsProject && !string.IsNullOrWhiteSpace(e.TargetProjectId))
              .Select(e => e.TargetProjectId)
              .ToImmutableArray();

    public ProjectEventList With(ProjectEvent projectEvent) => new(Events.Add(projectEvent));

    /// <summary>Todos los problemas de todos los eventos, o una lista vacía.</summary>
    public IReadOnlyList<string> Validate()
    {
        if (IsEmpty)
            return Array.Empty<string>();
        var issues = new List<string>();
        // Unlike Active, this also validates disabled events.
        foreach (var projectEvent in Events)
            issues.AddRange(projectEvent.Validate());
        return issues;
    }
}
#region Resultado

/// <summary>
/// Qué le pasó a un evento al evaluarse. <see cref="LogLine"/> es la línea que se
/// escribe en el registro: que nada quede sin constancia, hecho o no hecho.
/// </summary>
public sealed record EventResult(
    ProjectEvent Event,
    EventOutcome Outcome,
    string Detail = "")
{
    public string LogLine
    {
        get
        {
            var prefix = Outcome switch
            {
                EventOutcome.Done => "[OK]",
                EventOutcome.Refused => "[NEGADO]",
                EventOutcome.NotAllowedHere => "[NO AQUÍ]",
                EventOutcome.Skipped => "[OMITIDO]",
                _ => "[ERROR]"
            };
            // Only Done trims, so an empty Detail leaves no trailing space on a success line.
            var detail = Outcome == EventOutcome.Done ? $"{Event.Display}. {Detail}".TrimEnd()
                                                           : $"{Event.Display}. {Detail}";
            // The prefix is padded to 10 columns, so "[OK]" is followed by 7 spaces and "[NEGADO]"
            // by 3 before the text.
            return $"{prefix,-10} {detail}";
        }
    }
}
#endregion

#region Contexto para evaluar

/// <summary>Lo que hace falta para decidir si un evento puede correr.</summary>
public sealed record EventContext(
    OmsProject Project,
    bool HasDifferences,
    bool TargetIsProduction,
    RuntimePlatform Platform = RuntimePlatform.Desktop);
#endregion
