using System.Text.Json.Serialization;

namespace PellaRix.Core.Connections;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Servidor que responde en una conexión, tal como se reconoce al conectar. Se guarda dentro de un
/// snapshot, así que solo lleva datos; lo demás se deduce de ellos.
/// </summary>
/// <param name="Engine">Motor del servidor.</param>
/// <param name="VersionText">Versión tal como la da <c>SELECT VERSION()</c>.</param>
/// <param name="DefaultCollation">Intercalación por defecto del servidor.</param>
/// <param name="LowerCaseTableNames">Valor de <c>lower_case_table_names</c>: 0 distingue mayúsculas en los nombres.</param>
public sealed record ServerInfo(
    EngineKind Engine,
    string VersionText,
    string DefaultCollation = "",
    int LowerCaseTableNames = 0)
{
    /// <summary>Servidor aún sin reconocer.</summary>
    public static ServerInfo Unknown { get; } = new(EngineKind.Unknown, string.Empty);

    /// <summary>Cómo compara el servidor los nombres de tablas y bases.</summary>
    [JsonIgnore]
    public StringComparer NameComparer =>
        LowerCaseTableNames == 0 ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>Secuencias (<c>CREATE SEQUENCE</c>): MariaDB 10.3 en adelante.</summary>
    [JsonIgnore]
    public bool SupportsSequences => Engine == EngineKind.MariaDb && Version >= new Version(10, 3);

    /// <summary>Tablas versionadas por el sistema: MariaDB 10.3.4 en adelante.</summary>
    [JsonIgnore]
    public bool SupportsSystemVersioning => Engine == EngineKind.MariaDb && Version >= new Version(10, 3, 4);

    /// <summary>Columnas invisibles: MariaDB 10.3.3 o MySQL 8.0.23 en adelante.</summary>
    [JsonIgnore]
    public bool SupportsInvisibleColumns => Engine switch
    {
        EngineKind.MariaDb => Version >= new Version(10, 3, 3),
        EngineKind.MySql => Version >= new Version(8, 0, 23),
        _ => false,
    };

    /// <summary>Motor y versión, para mostrar.</summary>
    [JsonIgnore]
    public string Display => Engine switch
    {
        EngineKind.MySql => $"MySQL {Version}",
        EngineKind.MariaDb => $"MariaDB {Version}",
        _ => string.IsNullOrWhiteSpace(VersionText) ? "Servidor desconocido" : VersionText,
    };

    /// <summary>Los números del principio de <see cref="VersionText"/> (<c>10.11.6-MariaDB</c> → 10.11.6).</summary>
    private Version Version
    {
        get
        {
            var digits = new string((VersionText ?? string.Empty).TakeWhile(c => char.IsAsciiDigit(c) || c == '.').ToArray()).Trim('.');
            return Version.TryParse(digits.Contains('.') ? digits : digits + ".0", out var parsed) ? parsed : new Version(0, 0);
        }
    }
}
