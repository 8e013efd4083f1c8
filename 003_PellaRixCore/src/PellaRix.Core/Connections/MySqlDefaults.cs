namespace PellaRix.Core.Connections;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Valores por defecto del puerto de servidor y del puerto SSH.
/// </summary>
/// <remarks>
/// MySQL y MariaDB escuchan ambos en 3306 por defecto, así que un único valor basta.
/// </remarks>
public static class MySqlDefaults
{
    /// <summary>Puerto por defecto de MySQL y MariaDB.</summary>
    public const int Port = 3306;

    /// <summary>Puerto por defecto del demonio SSH usado para el túnel.</summary>
    public const int SshPort = 22;
}
