using System.Collections.Immutable;
using PellaRix.Core.Connections;
using PellaRix.Platform;

namespace PellaRix.Data;

/// <summary>Las conexiones guardadas en este equipo.</summary>
public interface IConnectionRepository
{
    ImmutableArray<ConnectionProfile> All { get; }

    /// <summary>La conexión con ese id, o <c>null</c>.</summary>
    ConnectionProfile? ById(string id);
}

/// <summary>
/// Conexiones en <c>conexiones.json</c> de la carpeta de datos: una lista JSON de <see cref="ConnectionProfile"/>.
/// Las contraseñas no están ahí, sino en el almacén de secretos.
/// </summary>
public sealed class ConnectionRepository : IConnectionRepository
{
    private readonly string _file;

    public ConnectionRepository(IAppPaths paths, ISecretStore secrets)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(secrets);
        _file = Path.Combine(paths.DataFolder, "conexiones.json");
    }

    public ImmutableArray<ConnectionProfile> All =>
        File.Exists(_file) ? DataJson.Read<ImmutableArray<ConnectionProfile>>(_file) : [];

    public ConnectionProfile? ById(string id) =>
        All.FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase));
}
