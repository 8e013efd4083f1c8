using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PellaRix.Core.Data;

// ------------------------------------------------------------------
// Resultado del comparador de datos. Clases puras: igualdad
// estructural de record y helpers de presentación (contadores,
// resumen).
//
// Las colecciones viajan como ImmutableArray; un valor sin
// inicializar (default) se lee siempre por SafeSamples/SafeTables,
// que lo convierten en una colección vacía.
// ------------------------------------------------------------------

/// <summary>
/// Resultado del contraste de un par de tablas.
/// </summary>
/// <param name="SourceTable">Tabla de origen.</param>
/// <param name="TargetTable">Tabla de destino.</param>
/// <param name="KeyColumns">Columnas de clave que intervienen en el cotejo.</param>
/// <param name="Equal">Filas idénticas tanto en origen como en destino.</param>
/// <param name="Different">Filas con clave en ambos lados pero firma distinta.</param>
/// <param name="OnlyInSource">Filas presentes en origen y ausentes en destino.</param>
/// <param name="OnlyInTarget">Filas presentes en destino y ausentes en origen.</param>
/// <param name="Samples">
/// Diferencias concretas, o <c>default</c> si no se recogieron
/// (ver <see cref="TableCompareResult.SafeSamples"/>).
/// </param>
/// <param name="Elapsed">Tiempo de contraste de la tabla.</param>
/// <param name="Skipped">Motivo de omisión (vacío si se contrastó).</param>
public sealed record TableCompareResult(
    string                      SourceTable,
    string                      TargetTable,
    ImmutableArray<string>      KeyColumns,
    long                        Equal           = 0,
    long                        Different       = 0,
    long                        OnlyInSource    = 0,
    long                        OnlyInTarget    = 0,
    ImmutableArray<RowDifference> Samples       = default,
    TimeSpan                    Elapsed         = default,
    string                      Skipped         = "")
{
    /// <summary>Límite de muestras.</summary>
    public const int MaxSamples = 1000;

    /// <summary>Muestras seguras (vacías si <see cref="Samples"/> no se inicializó).</summary>
    public ImmutableArray<RowDifference> SafeSamples =>
        !Samples.IsDefault ? Samples : ImmutableArray<RowDifference>.Empty;

    /// <summary>True si la tabla se omitió.</summary>
    public bool WasSkipped =>
        !string.IsNullOrWhiteSpace(Skipped);

    /// <summary>True si hay alguna diferencia de cualquier tipo.</summary>
    public bool HasDifferences =>
        Different + OnlyInSource + OnlyInTarget > 0;

    /// <summary>Total de filas vistas en el cotejo por clave.</summary>
    public long TotalRows =>
        Equal + Different + OnlyInSource + OnlyInTarget;

    /// <summary>Número de sentencias DML que el merge debería emitir.</summary>
    public long StatementCount =>
        Different + OnlyInSource + OnlyInTarget;

    /// <summary>Resumen legible para informe o pantalla (una línea).</summary>
    public string Summary
    {
        get
        {
            // Skip is checked before the counters because a skipped table usually keeps its zero
            // defaults and would otherwise read as "Sin diferencias" rather than show its reason.
            // WasSkipped uses IsNullOrWhiteSpace, so a reason made only of spaces counts as not
            // skipped.
            if (WasSkipped)
            {
                // The reason text is returned on its own. Any counters set on a skipped result
                // never show up in this line, even if they are nonzero.
                return Skipped;
            }
            // Each counter maps to the statement that would align the target: OnlyInSource becomes
            // INSERT, Different becomes UPDATE and OnlyInTarget becomes DELETE. This is the same
            // mapping DataCompareResult uses for its totals. Once any counter is nonzero, all
            // three are printed, zeros included: OnlyInSource=3, Different=2, OnlyInTarget=0 gives
            // "3 INSERT · 2 UPDATE · 0 DELETE".
            return HasDifferences
                ? $"{OnlyInSource} INSERT · {Different} UPDATE · {OnlyInTarget} DELETE"
                : "Sin diferencias";
        }
    }
}

/// <summary>
/// Resultado completo de un contraste de datos: diferencias por tabla
/// y contadores agregados.
/// </summary>
/// <param name="Tables">
/// Tablas contrastadas (incluidas las omitidas).
/// </param>
/// <param name="Elapsed">Tiempo total del contraste.</param>
public sealed record DataCompareResult(
    ImmutableArray<TableCompareResult> Tables,
    TimeSpan                           Elapsed)
{
    /// <summary>Resultado vacío.</summary>
    public static DataCompareResult Empty { get; } =
        new(ImmutableArray<TableCompareResult>.Empty, TimeSpan.Zero);

    /// <summary>Tablas seguras (vacías si <see cref="Tables"/> no se inicializó).</summary>
    public ImmutableArray<TableCompareResult> SafeTables =>
        Tables.IsDefault ? ImmutableArray<TableCompareResult>.Empty : Tables;

    /// <summary>True si alguna tabla tiene diferencias.</summary>
    public bool HasDifferences =>
        SafeTables.Any(table => table.HasDifferences);

    /// <summary>Total de INSERT a poblar.</summary>
    public long Inserts =>
        SafeTables.Sum(table => table.OnlyInSource);

    /// <summary>Total de UPDATE.</summary>
    public long Updates =>
        SafeTables.Sum(table => table.Different);

    /// <summary>Total de DELETE a quitar.</summary>
    public long Deletes =>
        SafeTables.Sum(table => table.OnlyInTarget);

    /// <summary>Tablas omitidas.</summary>
    public IEnumerable<TableCompareResult> Skipped =>
        SafeTables.Where(table => table.WasSkipped);

    /// <summary>
    /// Código de salida para CI: <c>0</c> si todo igual,
    /// <c>1</c> si hay diferencias.
    /// </summary>
    public int ExitCode =>
        HasDifferences ? 1 : 0;

    /// <summary>Resumen legible en una línea.</summary>
    public string Summary =>
        $"{Inserts} INSERT · {Updates} UPDATE · {Deletes} DELETE " +
        $"en {SafeTables.Length} tablas ({Elapsed.TotalSeconds:N1} s)";
}
