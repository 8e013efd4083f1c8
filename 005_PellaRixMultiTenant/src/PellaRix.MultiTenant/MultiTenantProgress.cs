namespace PellaRix.MultiTenant;

/// <summary>Cuánto va del trabajo y en qué tenant va.</summary>
/// <param name="Completed">Tenants ya comparados.</param>
/// <param name="Total">Tenants en total.</param>
/// <param name="Current">Por qué tenant va.</param>
public sealed record MultiTenantProgress(int Completed, int Total, string Current)
{
    /// <summary>Texto de progreso.</summary>
    public string Display => $"{Completed} de {Total}: {Current}";

    /// <summary>Fracción completada, entre 0 y 1.</summary>
    public double Fraction => Total == 0 ? 0 : (double)Completed / Total;
}
