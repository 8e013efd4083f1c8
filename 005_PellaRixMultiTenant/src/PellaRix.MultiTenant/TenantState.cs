namespace PellaRix.MultiTenant;

/// <summary>Estado de un tenant en una ejecución multi-tenant.</summary>
public enum TenantState
{
    /// <summary>Aún no se ha procesado.</summary>
    Pending,
    /// <summary>No difiere del maestro.</summary>
    UpToDate,
    /// <summary>Presenta diferencias respecto del maestro.</summary>
    Behind,
    /// <summary>No se pudo comparar (error de conexión, permisos, etc.).</summary>
    Failed
}
