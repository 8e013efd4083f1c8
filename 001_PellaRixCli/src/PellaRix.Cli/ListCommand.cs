/*
 * Adds a "list" command with two subcommands that print the saved projects or the saved
 * connections as fixed-width text columns. Each action builds the full service set, reads the
 * repository's All collection, sorts it by name ignoring case, and writes one row per entry to
 * standard output. An empty collection writes a note to standard error and still returns success.
 * Column widths come from Fit, which pads or truncates every cell to an exact length.
 */
using System.CommandLine;
using PellaRix.Core.Connections;
using PellaRix.Core.Projects;

namespace PellaRix.Cli;

/// <summary>
/// Enumera lo que hay en la consola: los proyectos y las conexiones guardadas. La conexión por consola
/// solo funciona si el proyecto o la conexión ya existían, así que hace falta saber cómo se llaman.
/// </summary>
internal static class ListCommand
{
    public static Command Build()
    {
        var projects = new Command("projects", "Enumera los proyectos del administrador.");
        projects.SetAction(_ => ListProjects());

        var connections = new Command("connections", "Enumera las conexiones guardadas.");
        connections.SetAction(_ => ListConnections());

        var command = new Command("list", "Enumera los proyectos o las conexiones de este equipo.");
        command.Add(projects);
        command.Add(connections);
        return command;
    }

    private static int ListProjects()
    {
        var services = CliServices.Build();
        var all = services.Projects.All.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();

        if (all.Length == 0)
        {
            Console.Error.WriteLine("No hay proyectos registrados en este equipo.");
            return CliExitCodes.Success;
        }

        // Header spacing matches the Fit widths below (30, then 17) plus the single separating
        // spaces.
        Console.WriteLine("Nombre                         Tipo              Lote  Origen → Destino");
        foreach (var project in all)
        {
            Console.WriteLine(
                $"{Fit(project.Name, 30)} {Fit(ProjectKindNames.Display(project.Kind), 17)} " +
                $"{(project.IncludeInBatch ? "sí  " : "no  ")}  {project.Source.Display} → {project.Target.Display}");
        }

        return CliExitCodes.Success;
    }

    private static int ListConnections()
    {
        var services = CliServices.Build();
        var all = services.Connections.All.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToArray();

        if (all.Length == 0)
        {
            Console.Error.WriteLine("No hay conexiones guardadas en este equipo.");
            return CliExitCodes.Success;
        }

        Console.WriteLine("Nombre                         Servidor                    Marca");
        foreach (var connection in all)
        {
            Console.WriteLine($"{Fit(connection.Name, 30)} {Fit(connection.Display, 27)} " +
                              $"{(connection.IsProduction ? "PRODUCCIÓN" : string.Empty)}");
        }

        return CliExitCodes.Success;
    }

    /// <summary>
    /// Width 30: a 35-character name keeps 29 characters plus "…" for exactly 30; a 10-character
    /// name is padded with 20 spaces.
    /// </summary>
    private static string Fit(string text, int width) =>
        text.Length > width ? text[..(width - 1)] + "…" : text.PadRight(width);
}
