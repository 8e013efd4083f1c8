/*
 * Builds a throwaway user for running the console end to end: a temporary home with a data folder
 * under .config, saved connections, stored passwords and a test database server. Tests add
 * projects with Register, then call RunAsync, which starts the program as its own process with
 * that home. Disposing drops the server and deletes the folder, so each test takes its own
 * instance.
 */
using System.Diagnostics;
using PellaRix.Data.Tests;
using PellaRix.Platform;

namespace PellaRix.Cli.Tests;

/// <summary>
/// Un usuario nuevo para el programa: su propia carpeta personal, con la carpeta de datos escrita a mano como
/// la escribiría él (conexiones, proyectos registrados, secretos, preferencias), y el programa ejecutado en su
/// propio proceso.
/// </summary>
internal sealed class CliHome : IAsyncDisposable
{
    public CliHome()
    {
        // Property initializers run first, so Home already holds the temporary folder here.
        DataFolder = Directory.CreateDirectory(Path.Combine(Home, ".config", AppPaths.ProductFolder)).FullName;
        Secrets = new FileSecretStore(Path.Combine(DataFolder, "secretos.json"), new AesSecretProtector(Path.Combine(DataFolder, "secretos.llave")));
        // Two connections reach the test server, and the second is flagged as production. The
        // third names an unresolvable host, for projects whose own connection must never be used.
        Write("conexiones.json", $$"""
            [{ "Id": "local", "Name": "Local", "Host": "{{TestServer.Setting("HOST")}}", "Port": {{TestServer.Setting("PORT")}}, "User": "{{TestServer.Setting("USER")}}" },
             { "Id": "prod", "Name": "Producción", "Host": "{{TestServer.Setting("HOST")}}", "Port": {{TestServer.Setting("PORT")}}, "User": "{{TestServer.Setting("USER")}}", "IsProduction": true },
             { "Id": "lejana", "Name": "Lejana", "Host": "no-existe.invalid", "Port": 1, "User": "nadie" }]
            """);
        // Only the two reachable connections get a password.
        Secrets.Write(SecretKeys.DatabasePassword("local"), TestServer.Setting("PASSWORD"));
        Secrets.Write(SecretKeys.DatabasePassword("prod"), TestServer.Setting("PASSWORD"));
    }

    public TestServer Server { get; } = new();

    public string Home { get; } = Directory.CreateTempSubdirectory("pellarix-cli-").FullName;

    public string DataFolder { get; }

    public FileSecretStore Secrets { get; }

    public string Write(string relativePath, string text)
    {
        var path = Path.Combine(DataFolder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Escribe <c>proyectos/&lt;id&gt;.omsproj</c> y lo registra en <c>proyectos.json</c>.</summary>
    public void Register(string id, string kind, string source, string target, string more = "")
    {
        Write($"proyectos/{id}.omsproj", Project(id, kind, source, target, more));
        var registry = Path.Combine(DataFolder, "proyectos.json");
        // Trimming the brackets keeps the inner list, so registering a then b gives
        // ["proyectos/a.omsproj", "proyectos/b.omsproj"].
        var entries = File.Exists(registry) ? File.ReadAllText(registry).Trim('[', ']', ' ', '\n') : string.Empty;
        File.WriteAllText(registry, $"[{entries}{(entries.Length > 0 ? ", " : string.Empty)}\"proyectos/{id}.omsproj\"]");
    }

    /// <summary>
    /// Source and target are raw JSON objects, and more is pasted before the closing brace, so it
    /// must start with a comma.
    /// </summary>
    public static string Project(string id, string kind, string source, string target, string more = "") => $$"""
        { "Id": "{{id}}", "Name": "{{id}}", "Kind": "{{kind}}", "Source": {{source}}, "Target": {{target}}{{more}} }
        """;

    public static string Live(string database, string connection = "local") => $$"""{ "ConnectionId": "{{connection}}", "Database": "{{database}}" }""";

    public async Task<(int Code, string Out, string Error)> RunAsync(string arguments, string? input = null)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "dravonix-mysql.dll")}\" {arguments}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            WorkingDirectory = Home,
        };
        // HOME is the temporary folder, and XDG_CONFIG_HOME is removed so an inherited value
        // cannot lead the child away from the .config folder prepared above.
        start.Environment["HOME"] = Home;
        start.Environment.Remove("XDG_CONFIG_HOME");
        using var process = Process.Start(start)!;
        if (input is not null)
        {
            await process.StandardInput.WriteAsync(input);
        }

        // Closed even without input, so a command reading a line sees end of input instead of
        // waiting.
        process.StandardInput.Close();
        // Both streams are read before waiting for exit, so a full pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Home, recursive: true);
    }
}
