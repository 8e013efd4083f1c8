namespace PellaRix.Core.Catalog;

//--------------------------------------------------------------------------------------------------

using PellaRix.Core.Connections;
using System.Collections.Immutable;

/// <summary>
/// Acceso de lectura al catálogo de un servidor abierto.
/// </summary>
public interface ICatalogSource : IAsyncDisposable
{
    /// <summary>Servidor que está respondiendo, reconocido tras conectar.</summary>
    ServerInfo Server { get; }

    /// <summary>Lista las bases de datos del servidor.</summary>
    /// <param name="includeSystem">
    /// Cuando es <see langword="true"/> se incluyen las bases internas del servidor.
    /// </param>
    Task<ImmutableArray<DatabaseSummary>> ReadDatabasesAsync(
        bool includeSystem = false,
        CancellationToken cancellationToken = default);

    /// <summary>Lista los objetos de una base de un tipo concreto.</summary>
    Task<ImmutableArray<DatabaseObject>> ReadObjectsAsync(
        string database, DatabaseObjectKind kind, CancellationToken cancellationToken = default);

    /// <summary>Recupera el texto de definición de un objeto.</summary>
    Task<string> ReadDefinitionAsync(
        string database, DatabaseObjectKind kind, string name, CancellationToken cancellationToken = default);

    /// <summary>Recupera una ventana de filas de una tabla.</summary>
    Task<DataPage> ReadRowsAsync(
        string database, string table, int limit = 1000, int offset = 0, CancellationToken cancellationToken = default);
}
