/*
 * Tests the file-backed stores in the data folder: a schema snapshot saved to JSON and loaded
 * back, the encrypted secret store and its protector, and the connection and project repositories
 * read from hand-written files. The snapshot test uses TestServer's live server. The other two
 * build a TemporaryPaths folder and delete it in finally.
 */
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Platform;
using PellaRix.Schema;

namespace PellaRix.Data.Tests;

public sealed class StoreTests
{
    [Fact]
    public async Task A_saved_snapshot_loads_back_equal()
    {
        await using var server = new TestServer();
        var database = await server.CreateDatabaseAsync("foto",
            "CREATE TABLE t (id INT PRIMARY KEY, nombre VARCHAR(10) DEFAULT 'a', KEY ix (nombre))",
            "CREATE VIEW v AS SELECT id FROM t", "CREATE SEQUENCE s");
        await using var session = await server.Factory.OpenAsync(server.Profile, database);
        var model = await new SchemaReader().ReadAsync(session, database);
        var store = new SnapshotStore(server.Paths);

        string saved = store.Save(SchemaSnapshot.Capture(model, "foto"), "foto.snapshot.json");
        var loaded = store.Load(saved);

        // Save returns the full path inside store.Folder. The loaded schema must keep the server
        // details and compare with no differences against the model that was read.
        Assert.Equal(Path.Combine(store.Folder, "foto.snapshot.json"), saved);
        Assert.Equal(session.Server, loaded.Schema.Server);
        Assert.False(new SchemaComparer().Compare(model, loaded.Schema).HasDifferences);
        // The written JSON is expected not to contain the SafeTables property name.
        Assert.DoesNotContain("SafeTables", File.ReadAllText(saved));
    }

    [Fact]
    public void Secrets_are_written_encrypted_read_and_deleted_and_a_tampered_one_is_refused()
    {
        var paths = new TemporaryPaths();
        try
        {
            var store = FileSecretStore.ForCurrentPlatform(paths);
            store.Write("conexion.a", "contraseña");
            string file = Path.Combine(paths.DataFolder, "secretos.json");

            Assert.Equal("contraseña", store.Read("conexion.a"));
            Assert.DoesNotContain("contraseña", File.ReadAllText(file));
            // The AES key file is expected to allow only owner read and write. ForCurrentPlatform
            // uses that file off Windows, and this line and the AES checks below assume such a
            // run.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(paths.DataFolder, "secretos.llave")));

            // A second protector over the same key file must decrypt what this one produces.
            // Flipping the last byte, or decrypting with another key file, must make Unprotect
            // return null.
            var protector = new AesSecretProtector(Path.Combine(paths.DataFolder, "secretos.llave"));
            byte[] cipher = protector.Protect([1, 2, 3]);
            cipher[^1] ^= 0xFF;
            Assert.Null(protector.Unprotect(cipher));
            Assert.Null(new AesSecretProtector(Path.Combine(paths.DataFolder, "otra.llave")).Unprotect(protector.Protect([1, 2, 3])));

            // Inserting four Base64 characters after each '!' keeps the length a multiple of four.
            // FileSecretStore.Read therefore gets past decoding, so the null comes from the
            // protector rejecting the altered bytes.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"!", "\"!AAAA", StringComparison.Ordinal));
            Assert.Null(store.Read("conexion.a"));

            store.Delete("conexion.a");
            Assert.Null(store.Read("conexion.a"));
        }
        finally
        {
            Directory.Delete(paths.DataFolder, recursive: true);
        }
    }

    [Fact]
    public void Connections_and_projects_load_from_their_files()
    {
        var paths = new TemporaryPaths();
        try
        {
            File.WriteAllText(Path.Combine(paths.DataFolder, "conexiones.json"),
                """[{ "Id": "prod", "Name": "Producción", "Host": "db.ejemplo", "Port": 3307, "User": "app", "IsProduction": true }]""");
            Directory.CreateDirectory(Path.Combine(paths.DataFolder, "proyectos"));
            File.WriteAllText(Path.Combine(paths.DataFolder, "proyectos", "ventas.omsproj"), """
                { "Id": "p1", "Name": "Ventas", "Kind": "SchemaCompare", "IncludeInBatch": true,
                  "Source": { "ConnectionId": "prod", "Database": "ventas" },
                  "Target": { "SnapshotPath": "ventas.snapshot.json" },
                  "Events": { "Events": [ { "Kind": "SaveScript", "Path": "ventas.sql" } ] } }
                """);
            // The second listed project has no file, and only the existing one is expected to
            // load.
            File.WriteAllText(Path.Combine(paths.DataFolder, "proyectos.json"), """["proyectos/ventas.omsproj", "proyectos/borrado.omsproj"]""");

            var connections = new ConnectionRepository(paths, FileSecretStore.ForCurrentPlatform(paths));
            var projects = new ProjectRepository(paths);

            // ById is expected to ignore case, so PROD finds prod. ByNameOrFileName likewise
            // accepts either the file name or the project name in another case.
            Assert.Equal(("db.ejemplo", 3307, true), (connections.ById("PROD")!.Host, connections.ById("prod")!.Port, connections.ById("prod")!.IsProduction));
            var project = Assert.Single(projects.All);
            Assert.Equal(project.Name, projects.BatchProjects.Single().Name);
            Assert.Equal("p1", projects.ByNameOrFileName("ventas.omsproj")!.Id);
            Assert.Equal(project.Id, projects.ByNameOrFileName("VENTAS")!.Id);
            Assert.True(projects.IsRegistered(projects.PathOf("p1")!));
            Assert.True(project.Target.IsSnapshot);
            Assert.Equal(ProjectEventKind.SaveScript, project.Events.Events.Single().Kind);
            Assert.Null(projects.ById("borrado"));
        }
        finally
        {
            Directory.Delete(paths.DataFolder, recursive: true);
        }
    }
}
