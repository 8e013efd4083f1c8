namespace PellaRix.Core.Connections;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Sistema que responde en el servidor.
/// </summary>
public enum EngineKind
{
    /// <summary>Aún no ha llegado la respuesta del handshake.</summary>
    Unknown,

    /// <summary>MySQL.</summary>
    MySql,

    /// <summary>MariaDB.</summary>
    MariaDb,
}
