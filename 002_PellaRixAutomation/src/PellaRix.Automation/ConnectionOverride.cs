using PellaRix.Core.Connections;

namespace PellaRix.Automation;

/// <summary>
/// Sustitución puntual de una conexión del proyecto sin tocar <c>.oms</c>.
/// Cada campo es opcional: sólo lo indicado sobreescribe al del proyecto. No
/// guarda contraseña en <c>.oms</c>; sólo puede inyectarse por flag, entorno o
/// perfil del usuario.
/// </summary>
public sealed record ConnectionOverride(
    string? Server = null,
    string? Port = null,
    string? User = null,
    string? Password = null,
    string? Database = null)
{
    /// <summary>True si al menos un campo está informado.</summary>
    public bool Any => Server is not null || Port is not null || User is not null
                       || Password is not null || Database is not null;

    /// <summary>
    /// Aplica los campos informados sobre un <see cref="ConnectionProfile"/> ya
    /// resuelto. La contraseña NO pasa por aquí: se inyecta aparte y nunca se
    /// serializa.
    /// </summary>
    public ConnectionProfile ApplyTo(ConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        int port = profile.Port;
        if (Port is not null && int.TryParse(Port, out int parsed) && parsed is > 0 and <= 65535)
        {
            port = parsed;
        }

        return profile with
        {
            Host = Server ?? profile.Host,
            Port = port,
            User = User ?? profile.User,
            Database = Database ?? profile.Database
        };
    }

    /// <summary>
    /// Comprueba que los campos informados sean coherentes. Devuelve avisos en
    /// lugar de lanzar: la validación fina ocurre al resolver la conexión.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> problems = [];
        if (Port is not null && (!int.TryParse(Port, out int port) || port is < 1 or > 65535))
        {
            problems.Add($"El puerto «{Port}» no es un número de puerto válido.");
        }

        return problems;
    }
}
