/*
 * Test fixture for a live MariaDB. It creates a throwaway data folder and writes the server
 * password from the PELLARIX_TEST_* variables into an encrypted secret store there. That store is
 * handed to the connection factory so sessions can open. Databases it creates are recorded and
 * dropped on dispose, before the data folder is deleted.
 */
using MySqlConnector;
using PellaRix.Core.Connections;
using PellaRix.Platform;

namespace PellaRix.Data.Tests;

/// <summary>
/// El MariaDB de pruebas que arranca <c>scripts/with-mariadb.sh</c>: la máquina, el puerto y la cuenta vienen
/// de las variables PELLARIX_TEST_*.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    private readonly List<string> _databases = [];

    public TestServer()
    {
        Paths = new TemporaryPaths();
        Secrets = FileSecretStore.ForCurrentPlatform(Paths);
        Profile = new ConnectionProfile("pruebas", "Pruebas", Setting("HOST"), int.Parse(Setting("PORT")), Setting("USER"));
        // The password is written before Factory, which is given this same store, opens any
        // session.
        Secrets.Write(SecretKeys.DatabasePassword(Profile.Id), Setting("PASSWORD"));
        Factory = new MySqlConnectionFactory(Secrets);
    }

    public TemporaryPaths Paths { get; }

    public ISecretStore Secrets { get; }

    public ConnectionProfile Profile { get; }

    public MySqlConnectionFactory Factory { get; }

    public static string Setting(string name) =>
        Environment.GetEnvironmentVariable("PELLARIX_TEST_" + name)
        ?? throw new InvalidOperationException($"Falta PELLARIX_TEST_{name}: ejecute las pruebas con scripts/with-mariadb.sh.");

    /// <summary>Crea una base nueva con ese prefijo y ejecuta en ella cada sentencia.</summary>
    public async Task<string> CreateDatabaseAsync(string prefix, params string[] statements)
    {
        // The first eight hex digits of a GUID keep the names of concurrent tests apart, e.g.
        // origen_3f2a9c1b.
        var name = prefix + "_" + Guid.NewGuid().ToString("n")[..8];
        // Recorded before creation, so a database whose statements fail afterwards is still
        // dropped. DROP DATABASE IF EXISTS tolerates a CREATE that never happened.
        _databases.Add(name);
        await ExecuteAsync(null, $"CREATE DATABASE `{name}`");
        await ExecuteAsync(name, statements);
        return name;
    }

    public async Task ExecuteAsync(string? database, params string[] statements)
    {
        // One session runs all the statements in order. A failing statement throws and skips the
        // rest.
        await using var session = await Factory.OpenAsync(Profile, database);
        foreach (var sql in statements)
        {
            await using var command = new MySqlCommand(sql, session.Connection);
            await command.ExecuteNonQueryAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var database in _databases)
        {
            await ExecuteAsync(null, $"DROP DATABASE IF EXISTS `{database}`");
        }

        // Deleted only after the drops, because they still open sessions through the secret store
        // kept in this folder.
        Directory.Delete(Paths.DataFolder, recursive: true);
    }
}

/// <summary>Una carpeta de datos de usar y tirar.</summary>
public sealed class TemporaryPaths : IAppPaths
{
    /// <summary>
    /// Each instance gets a new pellarix-* folder under the system temp path, and logs go to the
    /// same folder.
    /// </summary>
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("pellarix-").FullName;

    public string LogFolder => DataFolder;
}
