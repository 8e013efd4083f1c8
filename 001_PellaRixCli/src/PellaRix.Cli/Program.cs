using System.CommandLine;

namespace PellaRix.Cli;

/// <summary>
/// Punto de entrada de Dravonix MySQL Studio por consola. Sin ventana: ejecuta un proyecto y devuelve un
/// código de salida. Está pensada para programadores de tareas y orquestadores (cron, plugins de CI,
/// pipelines de despliegue) que no pueden usar la interfaz de escritorio pero sí la misma herramienta
/// que sus administradores de la base de datos.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var root = new RootCommand(
            "Dravonix MySQL Studio para MySQL y MariaDB: compara y sincroniza esquemas y datos. " +
            "Códigos de salida: 0 = sin diferencias, 1 = hay diferencias, 2 = error, " +
            "3 = error al aplicar el script.");

        root.Subcommands.Add(RunCommand.Build());
        root.Subcommands.Add(EncryptPasswordCommand.Build());
        root.Subcommands.Add(ListCommand.Build());

        // The action's return value becomes the process exit code, so the codes listed in the root
        // description are what callers see.
        return await root.Parse(args).InvokeAsync().ConfigureAwait(false);
    }
}
