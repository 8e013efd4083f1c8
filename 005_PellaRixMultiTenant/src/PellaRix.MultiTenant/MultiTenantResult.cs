namespace PellaRix.MultiTenant;

using System;
using System.Collections.Immutable;
using System.Linq;

/// <summary>Cómo acabó un tenant.</summary>
public enum TenantState
{
    /// <summary>Todavía no se ha comparado.</summary>
    Pending,

    /// <summary>Esquema idéntico al maestro.</summary>
    UpToDate,

    /// <summary>Esquema distinto al maestro.</summary>
    Behind,

    /// <summary>Falló la comparación.</summary>
    Failed,
}

/// <summary>Nombres en castellano de los estados de un tenant.</summary>
public static class TenantStateNames
{
    /// <summary>Texto que se muestra del estado de un tenant.</summary>
    public static string Display(TenantState state) => state switch
    {
        TenantState.Pending => "Sin comparar",
        TenantState.UpToDate => "Al día",
        TenantState.Behind => "Desfasada",
        TenantState.Failed => "Error",
        _ => state.ToString(),
    };

    /// <summary>
    /// Token del tema que colorea un estado.
    /// Se convierte en color en el cliente de escritorio.
    /// </summary>
    public static string SkinToken(TenantState state) => state switch
    {
        TenantState.UpToDate => "Equal",
        TenantState.Behind => "Different",
        TenantState.Failed => "Destructive",
        _ => "SecondaryText",
    };
}

/// <summary>Una base de un tenant que se compara con el maestro.</summary>
/// <param name="ConnectionId">Conexión de donde sale la base.</param>
/// <param name="Database">La base en sí.</param>
public sealed record TenantTarget(string ConnectionId, string Database)
{
    /// <inheritdoc />
    public override string ToString() => Database;
}

/// <summary>Lo que ha resultado comparar un tenant con el maestro.</summary>
/// <param name="Target">El tenant del que es este resultado.</param>
/// <param name="State">Cómo ha acabado.</param>
/// <param name="Different">Objetos distintos.</param>
/// <param name="OnlyInMaster">Objetos que el tenant no tiene y el maestro sí.</param>
/// <param name="OnlyInTenant">Objetos que el tenant tiene y el maestro no.</param>
/// <param name="Equal">Objetos idénticos.</param>
/// <param name="Error">Mensaje de error del estado fallido.</param>
/// <param name="ComparedUtc">Cuándo se comparó. <see langword="null"/> si no se ha comparado.</param>
/// <param name="Elapsed">Cuánto ha tardado.</param>
public sealed record TenantResult(
    TenantTarget Target,
    TenantState State,
    int Different = 0,
    int OnlyInMaster = 0,
    int OnlyInTenant = 0,
    int Equal = 0,
    string Error = "",
    DateTime? ComparedUtc = null,
    TimeSpan Elapsed = default)
{
    /// <summary>Objetos que difieren entre maestro y tenant.</summary>
    public int Pending => Different + OnlyInMaster + OnlyInTenant;

    /// <summary>Resumen corto del resultado.</summary>
    public string Summary => State switch
    {
        TenantState.Failed => Error,

        TenantState.UpToDate => "Al día",

        TenantState.Behind => $"{Different} dif · {OnlyInMaster} faltan · {OnlyInTenant} sobran",

        _ => "Sin comparar",
    };
}

/// <summary>Lo que ha resultado comparar todos los tenants.</summary>
/// <param name="MasterDatabase">La base maestra contra la que se compara.</param>
/// <param name="Results">Un resultado por tenant.</param>
/// <param name="Elapsed">Cuánto ha tardado todo.</param>
public sealed record MultiTenantResult(
    string MasterDatabase,
    ImmutableArray<TenantResult> Results,
    TimeSpan Elapsed)
{
    /// <summary>Resultados, o vacío si no se han asignado.</summary>
    public ImmutableArray<TenantResult> SafeResults =>
        !Results.IsDefault ? Results : ImmutableArray<TenantResult>.Empty;

    /// <summary>Tenants al día con el maestro.</summary>
    public int UpToDateCount => SafeResults.Count(result => result.State == TenantState.UpToDate);

    /// <summary>Tenants con el esquema distinto al maestro.</summary>
    public int BehindCount => SafeResults.Count(result => result.State == TenantState.Behind);

    /// <summary>Tenants donde ha fallado la comparación.</summary>
    public int FailedCount => SafeResults.Count(result => result.State == TenantState.Failed);

    /// <summary>Hay al menos un tenant desfasado respecto al maestro.</summary>
    public bool HasDifferences => BehindCount > 0;

    /// <summary>
    /// 0 si todo al día, 1 si hay diferencias, 2 si ha fallado la comparación.
    /// Es el código de salida de la CLI.
    /// </summary>
    public int ExitCode
    {
        get
        {
            if (FailedCount > 0)
            {
                return 2;
            }

            return HasDifferences ? 1 : 0;
        }
    }

    /// <summary>Resumen corto del resultado.</summary>
    public string Summary =>
        $"{UpToDateCount} al día · {BehindCount} desfasadas · {FailedCount} con error " +
        $"({Elapsed.TotalSeconds:N1} s)";

    /// <summary>Un resultado vacío.</summary>
    public static MultiTenantResult Empty { get; } = new(
        string.Empty,
        ImmutableArray<TenantResult>.Empty,
        TimeSpan.Zero);
}
