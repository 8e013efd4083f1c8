using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace PellaRix.Core.Schema;

/// <summary>
/// Guión de sincronización completo: la secuencia ordenada de SQL para llevar el esquema de
/// <c>Source</c> a <c>Target</c>.
/// </summary>
public sealed record SyncScript
{
    public static SyncScript Empty { get; } = new(ImmutableArray<ScriptStep>.Empty, "", "");

    /// <summary>Delimitador alternativo que exigen los vuelcos con <c>DELIMITER</c>.</summary>
    public const string AlternateDelimiter = "$$";

    public SyncScript(
        ImmutableArray<ScriptStep> Steps,
        string SourceDatabase = "",
        string TargetDatabase = "",
        ImmutableArray<string> Excluded = default)
    {
        this.Steps = Steps;
        this.SourceDatabase = SourceDatabase;
        this.TargetDatabase = TargetDatabase;
        this.Excluded = Excluded;
    }

    /// <summary>Pasos en su orden de ejecución.</summary>
    public ImmutableArray<ScriptStep> Steps { get; init; }

    /// <summary>Base de origen. Vacía cuando el guión no nace de una comparación.</summary>
    public string SourceDatabase { get; init; }

    /// <summary>Base de destino.</summary>
    public string TargetDatabase { get; init; }

    /// <summary>
    /// Identificadores de objeto omitidos deliberadamente.
    /// </summary>
    public ImmutableArray<string> Excluded { get; init; }

    /// <summary>
    /// Pasos con <see cref="Steps"/> garantizado no nulo.
    /// </summary>
    public ImmutableArray<ScriptStep> SafeSteps =>
        Steps.IsDefault ? ImmutableArray<ScriptStep>.Empty : Steps;

    /// <summary>
    /// Exclusiones con <see cref="Excluded"/> garantizado no nulo.
    /// </summary>
    public ImmutableArray<string> SafeExcluded =>
        Excluded.IsDefault ? ImmutableArray<string>.Empty : Excluded;

    /// <summary>¿No hay nada que hacer?</summary>
    public bool IsEmpty => SafeSteps.IsEmpty;

    /// <summary>Pasos presentes en el script.</summary>
    public int StepCount => SafeSteps.Length;

    /// <summary>Pasos que destruyen datos.</summary>
    public IEnumerable<ScriptStep> DestructiveSteps =>
        SafeSteps.Where(step => step.IsDestructive);

    /// <summary>Pasos que pueden bloquear la tabla.</summary>
    public IEnumerable<ScriptStep> BlockingSteps =>
        SafeSteps.Where(step => step.InvolvesLargeTable);

    /// <summary>¿Hay pasos peligrosos?</summary>
    public bool HasDestructiveChanges => DestructiveSteps.Any();

    /// <summary>
    /// Serializa el guión para descargarlo o copiarlo.
    /// </summary>
    /// <remarks>
    /// Los pasos con delimitador propio se agrupan en un bloque
    /// <c>DELIMITER $$ … DELIMITER ;</c>; las sentencias ordinarias quedan fuera de él.
    /// </remarks>
    public string ToSql(bool includeHeader = true)
    {
        var builder = new StringBuilder();

        if (includeHeader)
        {
            builder.AppendLine("-- Script de sincronización generado por Dravonix MySQL Studio");

            if (!string.IsNullOrWhiteSpace(SourceDatabase))
            {
                builder.AppendLine($"-- Origen:  {SourceDatabase}");
                builder.AppendLine($"-- Destino: {TargetDatabase}");
            }

            builder.AppendLine($"-- Pasos: {StepCount}");

            if (HasDestructiveChanges)
            {
                builder.AppendLine($"-- AVISO: {DestructiveSteps.Count()} de estos pasos pueden perder datos.");
            }

            foreach (var excluded in SafeExcluded)
            {
                builder.AppendLine($"-- Excluido: {excluded}");
            }

            builder.AppendLine();
        }

        bool alternateOpen = false;

        foreach (var step in SafeSteps)
        {
            if (step.IsStatementBody && !alternateOpen)
            {
                builder.AppendLine("DELIMITER $$");
                builder.AppendLine();
                alternateOpen = true;
            }
            else if (!step.IsStatementBody && alternateOpen)
            {
                builder.AppendLine("DELIMITER ;");
                builder.AppendLine();
                alternateOpen = false;
            }

            if (step.HasWarning)
            {
                builder.AppendLine($"-- {step.Note}");
            }

            builder.AppendLine(step.Sql.TrimEnd());
            builder.AppendLine(step.IsStatementBody ? AlternateDelimiter : ";");
            builder.AppendLine();
        }

        if (alternateOpen)
        {
            builder.AppendLine("DELIMITER ;");
        }

        return builder.ToString();
    }

    /// <summary>Alias semántico de <see cref="Steps"/> — lo único que el ejecutor debe recorrer.</summary>
    public IEnumerable<ScriptStep> ExecutableSteps => SafeSteps;
}
