using MySqlConnector;
using PellaRix.Core.Connections;
using PellaRix.Platform;

namespace PellaRix.Data;

/// <summary>Abre sesiones contra un servidor a partir de una conexión guardada.</summary>
public interface IConnectionFactory
{
    /// <summary>Abre la sesión; <paramref name="database"/> vacío o <c>null</c> no elige base.</summary>
    Task<DatabaseSession> OpenAsync(ConnectionProfile profile, string? database, CancellationToken cancellationToken = default);
}

/// <summary>Una conexión abierta y el servidor que responde en ella.</summary>
public sealed class DatabaseSession(MySqlConnection connection, ServerInfo server) : IAsyncDisposable
{
    public MySqlConnection Connection { get; } = connection;

    public ServerInfo Server { get; } = server;

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}

/// <summary>
/// Abre una <see cref="MySqlConnection"/> con la contraseña del almacén de secretos y reconoce el servidor:
/// versión, motor, <c>lower_case_table_names</c> y collation por defecto.
/// </summary>
public sealed class MySqlConnectionFactory(ISecretStore secrets) : IConnectionFactory
{
    public async Task<DatabaseSession> OpenAsync(ConnectionProfile profile, string? database, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var builder = new MySqlConnectionStringBuilder
        {
            Server = profile.Host,
            Port = (uint)profile.Port,
            UserID = profile.User,
            Password = secrets.Read(SecretKeys.DatabasePassword(profile.Id)) ?? string.Empty,
            Database = database ?? string.Empty,
            AllowUserVariables = true,
            ConnectionTimeout = 15,
        };

        var connection = new MySqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = new MySqlCommand("SELECT VERSION(), @@lower_case_table_names, @@collation_server", connection);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            var version = reader.GetString(0);
            var engine = version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? EngineKind.MariaDb : EngineKind.MySql;
            return new DatabaseSession(connection, new ServerInfo(engine, version, reader.GetString(2), Convert.ToInt32(reader.GetValue(1))));
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
