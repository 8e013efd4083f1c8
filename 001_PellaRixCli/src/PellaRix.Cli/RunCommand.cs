/*
 * Runs the "run" subcommand: it checks the option combinations, builds the shared services, then
 * runs either one resolved project or every batch-marked project through the executor and turns
 * the outcome into an exit code. ExecuteAsync rejects bad combinations before any service is
 * built, so a wrong invocation never touches the data folder. RunOneAsync finds its project
 * through Resolve, while RunAllAsync walks the batch projects in name order and keeps the worst
 * code through Worse. Both pass run options from BuildOptions and send results to standard output,
 * with progress, warnings and event lines going to standard error.
 */
using System.CommandLine;
using PellaRix.Automation;
using PellaRix.Core.Projects;

namespace PellaRix.Cli;

/// <summary>
/// <c>dravonix-mysql run</c>: ejecuta un proyecto y termina con un código de salida. Es para quien no
/// puede usar la interfaz de escritorio —un programador de tareas, un cron, un plugin de CI o un
/// pipeline— pero necesita lo mismo que un administrador de la base de datos: elegir el proyecto, los
/// eventos y, si los hay, que se apliquen solos.
/// </summary>
internal static class RunCommand
{
    /// <summary>
    /// Zero-or-one arity lets "--all" run without a project; ExecuteAsync then requires exactly one
    /// of the two.
    /// </summary>
    private static readonly Argument<string> s_project =
        new("proyecto")
        {
            Description = "Nombre del proyecto en el administrador, o ruta de un archivo .omsproj. " +
                          "Si el archivo no está registrado en el administrador se trata como plantilla " +
                          "de solo lectura y acepta el reemplazo de conexión.",
            Arity = ArgumentArity.ZeroOrOne
        };

    private static readonly Option<bool> s_all =
        new("--all") { Description = "Ejecuta todos los proyectos marcados en el administrador." };

    private static readonly Option<bool> s_log =
        new("--log") { Description = "Escribe el log de la ejecución en la carpeta de registros aunque el proyecto no lo tenga configurado." };

    private static readonly Option<bool> s_quiet =
        new("--quiet") { Description = "Sin interfaz ni detalle de progreso; solo el resultado. Termina al finalizar el proyecto y sus eventos." };

    private static readonly Option<bool> s_deploy =
        new("--deploy") { Description = "Al terminar la comparación, genera el script y lo aplica. Exige --yes. Si el proyecto tiene eventos configurados, los eventos tienen prioridad y esta opción se ignora con aviso." };

    private static readonly Option<bool> s_yes =
        new("--yes") { Description = "Confirma el despliegue. Obligatoria junto con --deploy." };

    private static readonly Option<bool> s_allowProduction =
        new("--allow-production") { Description = "Permite desplegar contra una conexión marcada como PRODUCCIÓN. Obligatoria junto con --deploy y --yes en ese caso." };

    private static readonly Option<int?> s_monitor =
        new("--monitor") { Description = "Abre la ventana en el monitor indicado, si el último usado ya no existe. Sin efecto con --quiet, que no abre ventana." };

    // Reemplazo de conexión, solo aplicable a plantillas.

    private static readonly Option<string> s_sourceServer = new("--source-server") { Description = "Servidor del origen (solo plantillas)." };
    /// <summary>
    /// The port is kept as text and passed unchanged into ConnectionOverride; no numeric check is
    /// made here.
    /// </summary>
    private static readonly Option<string> s_sourcePort = new("--source-port") { Description = "Puerto del origen (solo plantillas)." };
    private static readonly Option<string> s_sourceUser = new("--source-user") { Description = "Usuario del origen (solo plantillas)." };
    private static readonly Option<string> s_sourcePassword = new("--source-password") { Description = "Contraseña del origen (solo plantillas). Admite texto plano o una contraseña cifrada con prefijo «!», generada con encrypt-password." };
    private static readonly Option<string> s_sourceDatabase = new("--source-database") { Description = "Base de datos del origen (solo plantillas)." };

    private static readonly Option<string> s_targetServer = new("--target-server") { Description = "Servidor del destino (solo plantillas)." };
    private static readonly Option<string> s_targetPort = new("--target-port") { Description = "Puerto del destino (solo plantillas)." };
    private static readonly Option<string> s_targetUser = new("--target-user") { Description = "Usuario del destino (solo plantillas)." };
    private static readonly Option<string> s_targetPassword = new("--target-password") { Description = "Contraseña del destino (solo plantillas). Admite texto plano o una contraseña cifrada con prefijo «!», generada con encrypt-password." };
    private static readonly Option<string> s_targetDatabase = new("--target-database") { Description = "Base de datos del destino (solo plantillas)." };

    public static Command Build()
    {
        var command = new Command("run", "Ejecuta un proyecto con sus opciones y eventos.");
        // Each static field above is registered on this command, and the later GetValue calls read
        // values back through these same instances.
        command.Add(s_project);
        command.Add(s_all);
        command.Add(s_log);
        command.Add(s_quiet);
        command.Add(s_deploy);
        command.Add(s_yes);
        command.Add(s_allowProduction);
        command.Add(s_monitor);
        command.Add(s_sourceServer);
        command.Add(s_sourcePort);
        command.Add(s_sourceUser);
        command.Add(s_sourcePassword);
        command.Add(s_sourceDatabase);
        command.Add(s_targetServer);
        command.Add(s_targetPort);
        command.Add(s_targetUser);
        command.Add(s_targetPassword);
        command.Add(s_targetDatabase);

        // The invocation's cancellation token is forwarded to ExecuteAsync and from there to every
        // executor run.
        command.SetAction(async (ParseResult parseResult, CancellationToken cancellationToken) =>
            await ExecuteAsync(parseResult, cancellationToken).ConfigureAwait(false));

        return command;
    }

    private static async Task<int> ExecuteAsync(ParseResult parseResult, CancellationToken cancellationToken)
    {
        var quiet = parseResult.GetValue(s_quiet);
        var deploy = parseResult.GetValue(s_deploy);
        var yes = parseResult.GetValue(s_yes);
        var all = parseResult.GetValue(s_all);
        var requested = parseResult.GetValue(s_project);

        // Deploy without confirmation fails here. The production guard is not checked in this
        // method; AllowProduction only travels to the executor through BuildOptions.
        if (deploy && !yes)
        {
            await Console.Error.WriteLineAsync(
                    "--deploy exige --yes: la consola no aplica cambios sin confirmación explícita. " +
                    "Contra una conexión marcada como PRODUCCIÓN hace falta además --allow-production.")
                .ConfigureAwait(false);
            return CliExitCodes.Failed;
        }

        // "run --all nightly" is rejected, so a single name never silently narrows or widens a
        // batch.
        if (all && !string.IsNullOrWhiteSpace(requested))
        {
            await Console.Error.WriteLineAsync(
                    "--all ejecuta todos los proyectos marcados: no se puede combinar con el nombre de un proyecto.")
                .ConfigureAwait(false);
            return CliExitCodes.Failed;
        }

        // A bare "run", or a blank name without --all, fails here, which guarantees a non-blank
        // name on the single-project path.
        if (!all && string.IsNullOrWhiteSpace(requested))
        {
            await Console.Error.WriteLineAsync(
                    "Indique el nombre de un proyecto, la ruta de un archivo .omsproj, o --all.")
                .ConfigureAwait(false);
            return CliExitCodes.Failed;
        }

        CliServices services;
        try
        {
            // Only I/O and access errors become a clean exit code; any other exception from
            // building services propagates.
            services = CliServices.Build();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Console.Error.WriteLineAsync($"No se pudo abrir la carpeta de datos del producto: {ex.Message}")
                .ConfigureAwait(false);
            return CliExitCodes.Failed;
        }

        // Progress is subscribed only when not quiet, so --quiet leaves the executor with no
        // listener.
        if (!quiet)
        {
            // El progreso va a la salida de error, para que la salida estándar quede con el resultado
            // y pueda redirigirse a un fichero por separado.
            services.Executor.Progress += (_, message) => Console.Error.WriteLine("  " + message);
        }

        // The null-forgiving operator is justified by the check above: when all is false,
        // requested is non-blank.
        return all
            ? await RunAllAsync(services, parseResult, quiet, cancellationToken).ConfigureAwait(false)
            : await RunOneAsync(services, parseResult, requested!, quiet, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> RunOneAsync(
        CliServices services,
        ParseResult parseResult,
        string requested,
        bool quiet,
        CancellationToken cancellationToken)
    {
        // On failure Resolve returns a null project together with a ready-to-print message.
        var (project, filePath, isTemplate, error) = Resolve(services, requested);
        if (project is null)
        {
            await Console.Error.WriteLineAsync(error).ConfigureAwait(false);
            return CliExitCodes.Failed;
        }

        // The template flag from Resolve is carried into the options, so only an unregistered
        // .omsproj file is run as a template.
        var options = BuildOptions(parseResult, isTemplate);
        var result = await services.Executor.RunAsync(project, filePath, options, cancellationToken)
            .ConfigureAwait(false);

        WriteResult(result, quiet);
        if (parseResult.GetValue(s_log))
            WriteLogFile(services, result, quiet);

        // The executor's own exit code is returned unchanged for a single project.
        return result.ExitCode;
    }

    private static async Task<int> RunAllAsync(
        CliServices services,
        ParseResult parseResult,
        bool quiet,
        CancellationToken cancellationToken)
    {
        // A case-insensitive name order gives a stable run order, for example "alpha", "Beta",
        // "gamma", regardless of how the names are capitalised.
        var projects = services.Projects.BatchProjects
            .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (projects.Length == 0)
        {
            await Console.Error.WriteLineAsync(
                    "Ningún proyecto está marcado para la ejecución en lote. " +
                    "Marque «Incluir en la ejecución en lote» en el administrador de proyectos.")
                .ConfigureAwait(false);
            return CliExitCodes.Failed;
        }

        if (!quiet)
            await Console.Error.WriteLineAsync($"{projects.Length} proyecto(s) en lote.").ConfigureAwait(false);

        var worst = CliExitCodes.Success;
        // Options are built once with isTemplate false, so every batch project shares the same
        // connection-override values and none is run as a template.
        var options = BuildOptions(parseResult, isTemplate: false);

        foreach (var project in projects)
        {
            // Cancellation is checked between projects and ends the loop with an exception, not
            // with the worst code so far.
            cancellationToken.ThrowIfCancellationRequested();
            // A project with no known path is run with an empty file path rather than skipped.
            var result = await services.Executor.RunAsync(
                    project, services.Projects.PathOf(project.Id) ?? string.Empty, options, cancellationToken)
                .ConfigureAwait(false);

            // En el lote no hay interfaz que muestre el resumen, aunque el proyecto la tuviera activa.
            await Console.Out.WriteLineAsync($"{project.Name}: {result.Summary}").ConfigureAwait(false);
            // With --log, each project writes its own log file.
            if (parseResult.GetValue(s_log))
                WriteLogFile(services, result, quiet);

            // El código de salida del lote es el peor de los proyectos: uno con diferencias y otro con
            // error dejan el lote en error, de modo que un orquestador nunca dé por bueno un cambio que
            // no se aplicó entero.
            worst = Worse(worst, result.ExitCode);
        }

        return worst;
    }

    /// <summary>
    /// Ranks exit codes so the batch reports its worst one. Success ranks 0, Differences 1, Failed
    /// 2, and any other code 3. For example, Success, then Differences, then Failed gives Failed,
    /// while Failed followed by Differences stays Failed.
    /// </summary>
    private static int Worse(int current, int candidate)
    {
        static int Rank(int code) => code switch
        {
            CliExitCodes.Success => 0,
            CliExitCodes.Differences => 1,
            CliExitCodes.Failed => 2,
            _ => 3
        };

        // The strict comparison means a tie keeps the current code.
        return Rank(candidate) > Rank(current) ? candidate : current;
    }

    /// <summary>
    /// Resuelve lo que se pidió: el nombre de un proyecto del administrador, o la ruta de un archivo
    /// <c>.omsproj</c>. Si el archivo está registrado, se usa él y sus credenciales guardadas; si no lo
    /// está, se carga como plantilla y se admite el reemplazo de conexión.
    /// </summary>
    private static (OmsProject? Project, string FilePath, bool IsTemplate, string Error) Resolve(
        CliServices services,
        string requested)
    {
        // The extension, compared case-insensitively, decides between a file and a name, so a path
        // without ".omsproj" is looked up as a project name.
        if (requested.EndsWith(OmsProject.FileExtension, StringComparison.OrdinalIgnoreCase))
        {
            // The full path is what gets compared with the registered project paths.
            var fullPath = Path.GetFullPath(requested);
            if (!File.Exists(fullPath))
                return (null, string.Empty, false, $"No existe el archivo «{fullPath}».");

            // If the path is registered but no project's path matches it case-insensitively,
            // control falls through to loading the file as a template.
            if (services.Projects.IsRegistered(fullPath))
            {
                var registered = services.Projects.All
                    .FirstOrDefault(project =>
                        string.Equals(services.Projects.PathOf(project.Id), fullPath, StringComparison.OrdinalIgnoreCase));

                if (registered is not null)
                    return (registered, fullPath, false, string.Empty);
            }

            try
            {
                // Only I/O, access and JSON errors are turned into a message; any other exception
                // from LoadTemplate propagates.
                return (services.Projects.LoadTemplate(fullPath), fullPath, true, string.Empty);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                return (null, string.Empty, false, $"No se pudo leer el proyecto «{fullPath}»: {ex.Message}");
            }
        }

        // Names are resolved by the repository, which also accepts a file name, and the stored
        // path is returned, or empty when there is none.
        var byName = services.Projects.ByNameOrFileName(requested);
        if (byName is not null)
            return (byName, services.Projects.PathOf(byName.Id) ?? string.Empty, false, string.Empty);

        return (null, string.Empty, false, $"No hay ningún proyecto llamado «{requested}» en el administrador.");
    }

    /// <summary>
    /// Options that were not given produce default values, and Platform is left at its default.
    /// FromCommandLine is always true on this path.
    /// </summary>
    private static ProjectRunOptions BuildOptions(ParseResult parseResult, bool isTemplate) => new(
        Deploy: parseResult.GetValue(s_deploy),
        Confirmed: parseResult.GetValue(s_yes),
        AllowProduction: parseResult.GetValue(s_allowProduction),
        FromCommandLine: true,
        Platform: default,
        Source: new ConnectionOverride(
            parseResult.GetValue(s_sourceServer),
            parseResult.GetValue(s_sourcePort),
            parseResult.GetValue(s_sourceUser),
            parseResult.GetValue(s_sourcePassword),
            parseResult.GetValue(s_sourceDatabase)),
        Target: new ConnectionOverride(
            parseResult.GetValue(s_targetServer),
            parseResult.GetValue(s_targetPort),
            parseResult.GetValue(s_targetUser),
            parseResult.GetValue(s_targetPassword),
            parseResult.GetValue(s_targetDatabase)),
        IsTemplate: isTemplate);

    /// <summary>
    /// The summary always goes to standard output. Warnings and event lines go to standard error,
    /// and only when not quiet.
    /// </summary>
    private static void WriteResult(ProjectRunResult result, bool quiet)
    {
        Console.WriteLine(result.Summary);
        if (quiet)
            return;

        foreach (var warning in result.SafeWarnings)
            Console.Error.WriteLine("Aviso: " + warning);

        foreach (var eventResult in result.SafeEvents)
            Console.Error.WriteLine(eventResult.LogLine);

        // Generated file paths go to standard output with the summary, so redirecting it captures
        // both.
        foreach (var file in result.SafeFiles)
            Console.WriteLine(file);
    }

    private static void WriteLogFile(CliServices services, ProjectRunResult result, bool quiet)
    {
        try
        {
            // The local time stamp has one-second resolution. Two runs of the same project in the
            // same second produce the same name, and the second write replaces the first.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The file is named after the project's suggested file name without its extension,
            // followed by the stamp.
            var name = $"{Path.GetFileNameWithoutExtension(result.Project.SuggestedFileName)}-{stamp}.log";
            var path = Path.Combine(services.Paths.LogFolder, name);
            // The log is written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, result.Log, new System.Text.UTF8Encoding(false));
            if (!quiet)
                Console.Error.WriteLine("Log: " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // El log es accesorio: no debe decidir el resultado de la ejecución.
            Console.Error.WriteLine("No se pudo escribir el log: " + ex.Message);
        }
    }
}
