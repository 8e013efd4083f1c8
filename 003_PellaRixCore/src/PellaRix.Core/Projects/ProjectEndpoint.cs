namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Un lado de un proyecto: una base viva de una conexión guardada, o un fichero de snapshot.
/// </summary>
/// <param name="ConnectionId">Conexión guardada; vacía si el lado es un snapshot.</param>
/// <param name="Database">Base de la conexión; vacía para usar la de la conexión.</param>
/// <param name="SnapshotPath">Fichero de snapshot; vacío si el lado es una base viva.</param>
public sealed record ProjectEndpoint(string ConnectionId = "", string Database = "", string SnapshotPath = "")
{
    /// <summary>Lado sin configurar.</summary>
    public static ProjectEndpoint Empty { get; } = new();

    /// <summary>El lado se lee de un fichero de snapshot.</summary>
    public bool IsSnapshot => !string.IsNullOrWhiteSpace(SnapshotPath);

    /// <summary>El lado dice de dónde leer.</summary>
    public bool IsConfigured => IsSnapshot || !string.IsNullOrWhiteSpace(ConnectionId);

    /// <summary>De dónde se lee, para mostrar.</summary>
    public string Display =>
        IsSnapshot ? $"snapshot {Path.GetFileName(SnapshotPath)}"
        : !IsConfigured ? "(sin configurar)"
        : string.IsNullOrWhiteSpace(Database) ? ConnectionId : $"{ConnectionId}/{Database}";
}
