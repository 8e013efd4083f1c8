using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PellaRix.Core.Catalog;
using PellaRix.Core.Connections;

namespace PellaRix.Core.Schema;

/// <summary>
/// Diferencia de un objeto de base de datos concreto entre origen y destino.
/// </summary>
/// <param name="Kind">Tipo de objeto.</param>
/// <param name="Name">Nombre del objeto.</param>
/// <param name="State">Estado comparativo.</param>
/// <param name="Deltas">Propiedades concretas que difieren cuando State es
/// <see cref="DiffState.Different"/>.</param>
/// <param name="SourceDdl">DDL del objeto en el origen.</param>
/// <param name="TargetDdl">DDL del objeto en el destino.</param>
/// <param name="Incompatibility">Razón por la que la comparación no se puede hacer;
/// vacía si el objeto es comparable.</param>
public sealed record ObjectDiff(
    DatabaseObjectKind Kind,
    string Name,
    DiffState State,
    ImmutableArray<PropertyDelta> Deltas = default,
    string SourceDdl = "",
    string TargetDdl = "",
    string Incompatibility = "")
{
    /// <summary>
    /// Diferencias con un <see cref="ImmutableArray{T}"/> por defecto normalizado a vacío.
    /// </summary>
    public ImmutableArray<PropertyDelta> SafeDeltas =>
        Deltas.IsDefault ? ImmutableArray<PropertyDelta>.Empty : Deltas;

    /// <summary>
    /// Verdadero si <see cref="Incompatibility"/> indica una razón por la que la comparación
    /// no se puede realizar.
    /// </summary>
    public bool IsIncompatible =>
        !string.IsNullOrWhiteSpace(Incompatibility);

    /// <summary>
    /// Verdadero si alguna de las diferencias de <see cref="SafeDeltas"/> es destructiva
    /// (<see cref="PropertyDelta.IsDestructive"/>).
    /// </summary>
    public bool IsDestructive =>
        SafeDeltas.Any(delta => delta.IsDestructive);

    /// <summary>Verdadero si el estado no es <see cref="DiffState.Equal"/>.</summary>
    public bool NeedsSync =>
        State != DiffState.Equal;

    /// <summary>Resumen humano de la diferencia, seguro frente a <see cref="SafeDeltas"/> vacío.</summary>
    public string Summary
    {
        // The summary is display text only. It never throws, whatever State and Deltas hold.
        get
        {
            // An incompatibility reason overrides State, so an incompatible object never reads
            // "Sin diferencias" or a delta count, even when State is Equal.
            if (IsIncompatible) return Incompatibility;
            // Different, or any state not listed, uses the deltas. Exactly one delta shows its own
            // Display text; otherwise the count is shown. Going through SafeDeltas means an unset
            // Deltas reads "0 diferencias" and never indexes an empty array.
            return State switch
            {
                DiffState.Equal => "Sin diferencias",
                DiffState.OnlyInSource => "No existe en el destino",
                DiffState.OnlyInTarget => "No existe en el origen",
                _ => SafeDeltas.Length == 1 ? SafeDeltas[0].Display : $"{SafeDeltas.Length} diferencias"
            };
        }
    }
}

/// <summary>
/// Resultado completo de comparar los objetos entre dos esquemas.
/// Es inmutable: construirlo de una vez, y componer la salida con <c>with</c>.
/// </summary>
/// <param name="SourceDatabase">Catálogo/base de datos origen.</param>
/// <param name="TargetDatabase">Catálogo/base de datos destino.</param>
/// <param name="Source">Identificación del servidor origen.</param>
/// <param name="Target">Identificación del servidor destino.</param>
/// <param name="Objects">Diferencias por objeto.</param>
public sealed record SchemaDiff(
    string SourceDatabase,
    string TargetDatabase,
    ServerInfo Source,
    ServerInfo Target,
    ImmutableArray<ObjectDiff> Objects)
{
    /// <summary>Resultado vacío para arrancar la comparación.</summary>
    public static SchemaDiff Empty { get; } = new(
        string.Empty, string.Empty, ServerInfo.Unknown, ServerInfo.Unknown, ImmutableArray<ObjectDiff>.Empty);

    /// <summary>Diferencias ya validadas. <see cref="Objects"/> puede llegar por defecto.</summary>
    public ImmutableArray<ObjectDiff> SafeObjects =>
        Objects.IsDefault ? ImmutableArray<ObjectDiff>.Empty : Objects;

    /// <summary>Verdadera si el origen y el destino usan motores distintos.</summary>
    public bool IsCrossEngine =>
        Source.Engine != EngineKind.Unknown
        && Target.Engine != EngineKind.Unknown
        && Source.Engine != Target.Engine;

    /// <summary>Cantidad de objetos en el estado indicado.</summary>
    public int CountOf(DiffState state) =>
        SafeObjects.Count(item => item.State == state);

    /// <summary>Verdadero si hay alguna diferencia que inspeccionar.</summary>
    public bool HasDifferences =>
        SafeObjects.Any(item => item.NeedsSync);

    /// <summary>Objetos destructivos por sus diferencias o por ausencia en el origen.</summary>
    public IEnumerable<ObjectDiff> DestructiveObjects =>
        SafeObjects.Where(item => item.IsDestructive || item.State == DiffState.OnlyInTarget);

    /// <summary>Objetos cuya comparación no se puede realizar.</summary>
    public IEnumerable<ObjectDiff> IncompatibleObjects =>
        SafeObjects.Where(item => item.IsIncompatible);

    /// <summary>Código de salida de shell: 1 si hay diferencias y 0 si no.</summary>
    public int ExitCode =>
        HasDifferences ? 1 : 0;
}

/// <summary>
/// Metadatos de una vista (<c>VIEW</c>) del catálogo.
/// </summary>
/// <param name="Name">Nombre de la vista.</param>
/// <param name="Definition">Cuerpo de la consulta de la vista.</param>
/// <param name="CheckOption"><c>CHECK OPTION</c> de la vista.</param>
/// <param name="IsUpdatable">Si la vista es actualizable.</param>
/// <param name="Definer">Cuenta <c>definer</c> tal cual la reporta el catálogo.</param>
/// <param name="SecurityType"><c>SQL SECURITY</c> de la vista (<c>DEFINER</c> o <c>INVOKER</c>).</param>
/// <param name="CharacterSet">Juego de caracteres de la vista.</param>
/// <param name="Collation">Intercalación de la vista.</param>
public sealed record ViewDef(
    string Name,
    string Definition,
    string CheckOption = "NONE",
    bool IsUpdatable = false,
    string Definer = "",
    string SecurityType = "DEFINER",
    string CharacterSet = "",
    string Collation = "");

/// <summary>
/// Un parámetro de un procedimiento o función almacenada, una fila por parámetro.
/// </summary>
public sealed record ParameterDef(
    string Name,
    int Ordinal,
    string DataType,
    ParameterMode Mode = ParameterMode.In);
