using System.Collections.Immutable;
using PellaRix.Core.Data;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;

namespace PellaRix.Automation;

/// <summary>
/// Resultado de ejecutar un <c>.oms</c>: agrega el resultado bruto del
/// componente (schema diff, data compare o sync script) con el estado de cada
/// evento, los artefactos generados y los avisos. El <see cref="ExitCode"/> es
/// el que consumirá la futura CLI y el Programador.
/// </summary>
/// <remarks>
/// Códigos de salida (misma convención para los tres tipos de proyecto):
///   0 = sin diferencias / éxito total,
///   1 = hay diferencias (modo comparación o despliegue en simulación),
///   2 = cancelado por el usuario,
///   3 = error de ejecución,
///   4 = proyecto u origen inválido (no se llegó a ejecutar: fallo de validación
///       o de resolución de conexiones; solo la CLI usa este código).
/// </remarks>
public sealed record ProjectRunResult(
    OmsProject Project,
    int ExitCode,
    SchemaDiff? SchemaDiff = null,
    DataCompareResult? DataResult = null,
    SyncScript? Script = null,
    ImmutableArray<EventResult> Events = default,
    ImmutableArray<string> GeneratedFiles = default,
    ImmutableArray<string> Warnings = default,
    string Error = "",
    string Log = "",
    TimeSpan Elapsed = default)
{
    /// <summary>Eventos normalizados (nunca <c>default</c>).</summary>
    public ImmutableArray<EventResult> SafeEvents => Events.IsDefault ? [] : Events;

    /// <summary>Artefactos generados (nunca <c>default</c>).</summary>
    public ImmutableArray<string> SafeFiles => GeneratedFiles.IsDefault ? [] : GeneratedFiles;

    /// <summary>Avisos normalizados (nunca <c>default</c>).</summary>
    public ImmutableArray<string> SafeWarnings => Warnings.IsDefault ? [] : Warnings;

    /// <summary>True si hubo diferencias que atender (código 1).</summary>
    public bool HasDifferences => ExitCode == 1;

    /// <summary>True si el proyecto falló (2 cancelado o 3 error).</summary>
    public bool Failed => ExitCode is 2 or 3;

    /// <summary>Resumen legible del resultado, según el tipo y el código.</summary>
    public string Summary => ExitCode switch
    {
        0 => "Sin diferencias.",
        1 => SchemaDiff is not null
            ? $"{SchemaDiff.SafeObjects.Count(static item => item.NeedsSync)} objeto(s) con diferencias."
            : DataResult?.Summary ?? "Hay diferencias.",
        3 => "Error al aplicar el script: " + Error,
        _ => "Error: " + Error
    };
}
