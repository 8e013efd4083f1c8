namespace PellaRix.Core.Catalog;

//--------------------------------------------------------------------------------------------------

using PellaRix.Core.Connections;

/// <summary>
/// Abre una lectura de catálogo a partir de un perfil de conexión.
/// </summary>
public interface ICatalogSourceFactory
{
    Task<ICatalogSource> OpenAsync(ConnectionProfile profile, CancellationToken cancellationToken = default);
}
