using PellaRix.Core.Schema;
using PellaRix.Platform;

namespace PellaRix.Data;

/// <summary>Snapshots de esquema guardados en disco.</summary>
public interface ISnapshotStore
{
    /// <summary>Carpeta por omisión de los snapshots.</summary>
    string Folder { get; }

    SchemaSnapshot Load(string path);

    /// <summary>Guarda el snapshot y devuelve la ruta completa.</summary>
    string Save(SchemaSnapshot snapshot, string path);
}

/// <summary>Cada snapshot es un <see cref="SchemaSnapshot"/> en JSON; por omisión en <c>snapshots</c> de la carpeta de datos.</summary>
public sealed class SnapshotStore(IAppPaths paths) : ISnapshotStore
{
    public string Folder { get; } = Path.Combine(paths.DataFolder, "snapshots");

    public SchemaSnapshot Load(string path) => DataJson.Read<SchemaSnapshot>(Path.GetFullPath(path, Folder));

    public string Save(SchemaSnapshot snapshot, string path)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var full = Path.GetFullPath(path, Folder);
        DataJson.Write(full, snapshot);
        return full;
    }
}
