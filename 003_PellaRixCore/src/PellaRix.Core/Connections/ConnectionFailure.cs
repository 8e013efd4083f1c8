namespace PellaRix.Core.Connections;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Causa por la que falló un intento de conexión.
/// </summary>
public enum ConnectionFailure
{
    /// <summary>El intento fue satisfactorio.</summary>
    None,

    /// <summary>El nombre de máquina no se resuelve.</summary>
    HostNotFound,

    /// <summary>Nada escucha en el puerto indicado.</summary>
    PortClosed,

    /// <summary>La máquina existe pero no responde a tiempo.</summary>
    Timeout,

    /// <summary>El servidor rechaza las credenciales presentadas.</summary>
    BadCredentials,

    /// <summary>La máquina no está autorizada a conectar a esa cuenta.</summary>
    HostNotAllowed,

    /// <summary>La cuenta no tiene los permisos necesarios.</summary>
    AccessDenied,

    /// <summary>La base de datos elegida no existe en el servidor.</summary>
    DatabaseNotFound,

    /// <summary>Falla la negociación TLS.</summary>
    Tls,

    /// <summary>Falla el túnel SSH que conduce hasta el servidor.</summary>
    Ssh,

    /// <summary>Cualquier otra causa.</summary>
    Other,
}
