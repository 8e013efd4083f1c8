namespace PellaRix.Core.Connections;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Conexión guardada. La contraseña no va aquí: vive en el almacén de secretos, bajo
/// <c>SecretKeys.DatabasePassword(Id)</c>.
/// </summary>
/// <param name="Id">Identificador estable, el que citan los proyectos.</param>
/// <param name="Name">Nombre que ve el usuario.</param>
/// <param name="Host">Máquina del servidor.</param>
/// <param name="Port">Puerto del servidor.</param>
/// <param name="User">Cuenta con la que se conecta.</param>
/// <param name="Database">Base por defecto; vacía si no hay.</param>
/// <param name="IsProduction">El servidor es de PRODUCCIÓN: aplicar en él exige un permiso más.</param>
public sealed record ConnectionProfile(
    string Id,
    string Name,
    string Host,
    int Port = MySqlDefaults.Port,
    string User = "",
    string Database = "",
    bool IsProduction = false)
{
    /// <summary>Cuenta, máquina y puerto, para mostrar.</summary>
    public string Display => $"{User}@{Host}:{Port}";
}
