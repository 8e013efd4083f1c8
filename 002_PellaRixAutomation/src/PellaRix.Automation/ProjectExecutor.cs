/*
 * Runs a saved project from start to finish. RunAsync settles the Auto platform and enters
 * RunCoreAsync at depth 1. RunCoreAsync sends the project to one of three paths: schema compare,
 * data compare or schema view. Each path resolves its sides (a live database or a snapshot)
 * through ResolveAsync and builds an ExecutionContext. It then runs the planned events in order
 * and, for compares, an optional deploy, and Finish builds the result and the log. One warnings
 * list and one files list per run are passed by reference through every step, so later events see
 * what earlier ones produced. Chained projects re-enter RunCoreAsync with the depth raised by one.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text;
using PellaRix.Core.Connections;
using PellaRix.Core.Data;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Core.Sql;
using PellaRix.Data;
using PellaRix.DataCompare;
using PellaRix.Platform;
using PellaRix.Reports;
using PellaRix.Schema;

namespace PellaRix.Automation;

/// <summary>
/// Ejecuta un <see cref="OmsProject"/>: lee los dos lados —bases vivas o snapshots—, compara, genera el
/// script y lanza sus eventos en orden.
/// </summary>
public sealed partial class ProjectExecutor
{
    /// <summary>Profundidad máxima de proyectos encadenados.</summary>
    public const int MaxChainDepth = ProjectEventList.MaxChainDepth;

    /// <summary>
    /// Collaborators taken by the constructor. Every one except the email sender is null-checked
    /// there, so later code uses them without further checks.
    /// </summary>
    private readonly IProjectRepository _projects;
    private readonly IConnectionRepository _connections;
    private readonly IConnectionFactory _factory;
    private readonly ISchemaReader _schemaReader;
    private readonly IScriptExecutor _scriptExecutor;
    private readonly ISnapshotStore _snapshots;
    private readonly ISecretStore _secrets;
    private readonly IAppPaths _paths;
    /// <summary>
    /// Optional. When it is null, each SendEmail event ends as Failed with a message instead of
    /// throwing.
    /// </summary>
    private readonly IEmailSender? _email;

    public ProjectExecutor(
        IProjectRepository projects,
        IConnectionRepository connections,
        IConnectionFactory factory,
        ISchemaReader schemaReader,
        IScriptExecutor scriptExecutor,
        ISnapshotStore snapshots,
        ISecretStore secrets,
        IAppPaths paths,
        IEmailSender? email = null)
    {
        // Only the email sender is allowed to be null. Every other dependency throws
        // ArgumentNullException here, before any run can start.
        ArgumentNullException.ThrowIfNull(projects);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(schemaReader);
        ArgumentNullException.ThrowIfNull(scriptExecutor);
        ArgumentNullException.ThrowIfNull(snapshots);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(paths);

        _projects = projects;
        _connections = connections;
        _factory = factory;
        _schemaReader = schemaReader;
        _scriptExecutor = scriptExecutor;
        _snapshots = snapshots;
        _secrets = secrets;
        _paths = paths;
        _email = email;
    }

    /// <summary>Cada paso, para mostrarlo en pantalla o escribirlo a la consola.</summary>
    public event EventHandler<string>? Progress;

    /// <summary>
    /// Public entry point. Chained projects skip this method and call RunCoreAsync directly, so
    /// Auto is resolved once for the whole chain.
    /// </summary>
    public Task<ProjectRunResult> RunAsync(
        OmsProject project,
        string projectPath = "",
        ProjectRunOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Auto se resuelve aquí, antes de que nada lo lea: la plataforma en la que de verdad se corre.
        options = (options ?? ProjectRunOptions.Default) is { Platform: RuntimePlatform.Auto } auto
            ? auto with { Platform = OperatingSystem.IsAndroid() ? RuntimePlatform.Android : RuntimePlatform.Desktop }
            : options;
        // Depth 1 marks the top-level run. RunChainedProjectAsync adds one for each link, and the
        // depth is handed to Precheck together with the options.
        return RunCoreAsync(project, projectPath, options ?? ProjectRunOptions.Default, 1, cancellationToken);
    }

    // ------------------------------------------------------------------------
    // Ejecución
    // ------------------------------------------------------------------------

    private async Task<ProjectRunResult> RunCoreAsync(
        OmsProject project,
        string projectPath,
        ProjectRunOptions options,
        int depth,
        CancellationToken cancellationToken)
    {
        // The stopwatch covers the whole run, including the precheck. Finish or Failure stops it
        // before the duration is recorded.
        var clock = Stopwatch.StartNew();
        // These lists are created once per run and shared by reference with every step. A chained
        // run gets its own lists, and its files are later appended to this run's list.
        var warnings = new List<string>();
        var files = new List<string>();

        try
        {
            // Precheck returns a finished result when the run must not go on. A null result means
            // continue.
            if (Precheck(project, options, depth, warnings, clock) is { } impossible)
            {
                return impossible;
            }

            Report($"Ejecutando «{project.Name}» ({ProjectKindNames.Display(project.Kind)}).");

            // Any kind other than SchemaCompare or DataCompare runs as a schema view, which reads
            // only the source.
            return project.Kind switch
            {
                ProjectKind.SchemaCompare => await RunSchemaCompareAsync(project, projectPath, options, depth, warnings, files, clock, cancellationToken).ConfigureAwait(false),
                ProjectKind.DataCompare => await RunDataCompareAsync(project, projectPath, options, depth, warnings, files, clock, cancellationToken).ConfigureAwait(false),
                _ => await RunSchemaViewAsync(project, projectPath, options, depth, warnings, files, clock, cancellationToken).ConfigureAwait(false)
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a failed result with exit code 2 instead of an exception, so
            // callers always get a ProjectRunResult. Warnings and files gathered so far are kept.
            return Failure(project, "La ejecución se canceló.", warnings, files, clock);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any other exception becomes a failure carrying the innermost message of an
            // aggregate. OutOfMemoryException is not caught and still propagates.
            return Failure(project, Describe(error), warnings, files, clock);
        }
    }

    private async Task<ProjectRunResult> RunSchemaCompareAsync(
        OmsProject project,
        string projectPath,
        ProjectRunOptions options,
        int depth,
        List<string> warnings,
        List<string> files,
        Stopwatch clock,
        CancellationToken cancellationToken)
    {
        // In a template run the command-line connection overrides replace parts of each profile;
        // otherwise no override applies. Both sides are disposed when this method returns, which
        // closes sessions and removes temporary passwords, so events and deploy must finish inside
        // it.
        await using var source = await ResolveAsync(project.Source, options.IsTemplate ? options.Source : null, project, cancellationToken).ConfigureAwait(false);
        await using var target = await ResolveAsync(project.Target, options.IsTemplate ? options.Target : null, project, cancellationToken).ConfigureAwait(false);

        Report($"Comparando {source.Schema.Name} con {target.Schema.Name}.");

        var schemaOptions = project.SchemaOptions;
        // Object names are matched with the target server's name comparer, so case sensitivity
        // follows the server being synchronized. The database mappings let differently named
        // databases pair up.
        var comparer = new SchemaComparer(schemaOptions, project.PersistentFilter, target.Server.NameComparer, project.DatabaseMappings);
        var diff = comparer.Compare(source.Schema, target.Schema);

        // The script is planned in the target's dialect, using the same schema options as the
        // comparison. The project's own scripts and mappings are woven into the plan.
        var planner = new SyncPlanner(ScriptDialect.For(target.Server, schemaOptions), schemaOptions);
        var script = planner.Plan(diff, source.Schema, target.Schema, scripts: project.Scripts, mappings: project.DatabaseMappings);

        var context = new ExecutionContext(project, projectPath, options, depth, source, target, diff, Data: null, script);
        var events = await RunEventsAsync(context, warnings, files, cancellationToken).ConfigureAwait(false);
        // Deploy runs after the events. DeployIfAskedAsync does nothing when the project defines
        // any event.
        var deployError = await DeployIfAskedAsync(context, warnings, cancellationToken).ConfigureAwait(false);

        // A non-empty deploy error forces exit code 3 and replaces the diff's own exit code.
        // Otherwise the diff decides whether differences were found.
        return Finish(project, deployError.Length > 0 ? 3 : diff.ExitCode, diff, data: null, script, events, warnings, files, deployError, context, clock);
    }

    private async Task<ProjectRunResult> RunDataCompareAsync(
        OmsProject project,
        string projectPath,
        ProjectRunOptions options,
        int depth,
        List<string> warnings,
        List<string> files,
        Stopwatch clock,
        CancellationToken cancellationToken)
    {
        // Sides are resolved exactly as in a schema compare. Here, though, both must turn out to
        // be live databases.
        await using var source = await ResolveAsync(project.Source, options.IsTemplate ? options.Source : null, project, cancellationToken).ConfigureAwait(false);
        await using var target = await ResolveAsync(project.Target, options.IsTemplate ? options.Target : null, project, cancellationToken).ConfigureAwait(false);

        // A snapshot side has no session. Rows are read from both connections, so both sides must
        // be live.
        if (source.Session is null || target.Session is null)
        {
            return Failure(project, "Comparar datos necesita dos bases vivas: un snapshot guarda la estructura, no las filas.", warnings, files, clock);
        }

        // The data script is named from the project's suggested file name. For example,
        // "ventas.oms" becomes "ventas-datos.sql", which is then resolved as a script output.
        var scriptPath = ResolveOutput(project, projectPath, options, ScriptNameFor(project), OutputKind.Script);
        Report($"Comparando datos de {source.Schema.Name} con {target.Schema.Name}.");

        DataCompareResult data;
        // Disposal at the end of this block writes the script writer out and closes the file. The
        // file is therefore complete before it is recorded, copied by SaveScript or read back by
        // the deploy.
        await using (var writer = CreateFile(scriptPath))
        await using (var scriptWriter = new DataScriptWriter(writer, target.Schema.Name, project.DataOptions))
        {
            // The header goes out before comparing because the comparer streams statements into
            // the same writer while it reads rows.
            await scriptWriter.WriteHeaderAsync(source.Schema.Name, cancellationToken).ConfigureAwait(false);

            var comparer = new DataComparer(project.DataOptions);
            data = await comparer.CompareAsync(
                source.Session.Connection,
                target.Session.Connection,
                source.Schema.Name,
                target.Schema.Name,
                source.Schema,
                target.Schema,
                scriptWriter,
                new Progress<DataCompareProgress>(progress => Report(progress.Display)),
                cancellationToken).ConfigureAwait(false);

            // The footer closes the script after every table has been compared. If an exception
            // occurs earlier, this line is skipped.
            await scriptWriter.WriteFooterAsync(cancellationToken).ConfigureAwait(false);
        }

        // The file is recorded only after a complete write. An exception inside the block skips
        // this line, so a partial file is not listed.
        files.Add(scriptPath);

        // The context carries the script as a path, not as a SyncScript. SaveScriptAsync and
        // DeployIfAskedAsync branch on DataScriptPath to handle it.
        var context = new ExecutionContext(project, projectPath, options, depth, source, target, Diff: null, data, Script: null, scriptPath);
        var events = await RunEventsAsync(context, warnings, files, cancellationToken).ConfigureAwait(false);
        var deployError = await DeployIfAskedAsync(context, warnings, cancellationToken).ConfigureAwait(false);

        // As with schema compares, a deploy error forces exit code 3. Otherwise the data
        // comparison's exit code is used.
        return Finish(project, deployError.Length > 0 ? 3 : data.ExitCode, null, data, null, events, warnings, files, deployError, context, clock);
    }

    private async Task<ProjectRunResult> RunSchemaViewAsync(
        OmsProject project,
        string projectPath,
        ProjectRunOptions options,
        int depth,
        List<string> warnings,
        List<string> files,
        Stopwatch clock,
        CancellationToken cancellationToken)
    {
        // Only the source is read. It is released once when the method returns, even though the
        // context uses it for both sides.
        await using var source = await ResolveAsync(project.Source, options.IsTemplate ? options.Source : null, project, cancellationToken).ConfigureAwait(false);

        // The source is passed as the target too, so events that read Target or pick a side all
        // work on the same schema model.
        var context = new ExecutionContext(project, projectPath, options, depth, source, source, Diff: null, Data: null, Script: null);
        var events = await RunEventsAsync(context, warnings, files, cancellationToken).ConfigureAwait(false);

        // Schema views always end with exit code 0 and never deploy.
        return Finish(project, 0, null, null, null, events, warnings, files, deployError: string.Empty, context, clock);
    }

    // ------------------------------------------------------------------------
    // Eventos
    // ------------------------------------------------------------------------

    private async Task<ImmutableArray<EventResult>> RunEventsAsync(ExecutionContext context, List<string> warnings, List<string> files, CancellationToken cancellationToken)
    {
        // The event runner decides each event's outcome up front. It uses whether differences
        // exist, whether the target is production, and the runtime platform. Only events planned
        // as Done are executed below.
        var plan = ProjectEventRunner.Plan(new EventContext(context.Project, context.HasDifferences, context.TargetIsProduction, context.Options.Platform));
        // With nothing planned, the plan itself is returned and no event code runs.
        if (plan.IsDefaultOrEmpty)
        {
            return plan;
        }

        // Results are collected in plan order, one per planned decision. The final array therefore
        // lines up with the plan.
        var results = ImmutableArray.CreateBuilder<EventResult>(plan.Length);
        foreach (var decision in plan)
        {
            // Cancellation is checked between events, so a cancelled run stops before starting the
            // next one.
            cancellationToken.ThrowIfCancellationRequested();

            // Decisions other than Done are copied into the results with their planned reason,
            // without running anything.
            if (decision.Outcome != EventOutcome.Done)
            {
                results.Add(decision);
                continue;
            }

            Report($"Evento: {decision.Event.Display}.");
            try
            {
                results.Add(await ExecuteEventAsync(decision.Event, context, files, cancellationToken).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that RunCoreAsync turns the whole run into a cancelled failure,
                // instead of recording just one failed event.
                throw;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // A failing event does not stop the rest. It is recorded as Failed, also added to
                // the warnings, and the next event still runs.
                results.Add(new EventResult(decision.Event, EventOutcome.Failed, Describe(error)));
                warnings.Add($"El evento «{decision.Event.Display}» falló: {Describe(error)}");
            }
        }

        return results.ToImmutable();
    }

    private async Task<EventResult> ExecuteEventAsync(ProjectEvent projectEvent, ExecutionContext context, List<string> files, CancellationToken cancellationToken)
    {
        // ShowScript, CloseTab and CloseApplication do no work here. They only return a message
        // that depends on the platform. Both chaining kinds go through the same method. Unknown
        // kinds yield a Failed result instead of throwing.
        return projectEvent.Kind switch
        {
            ProjectEventKind.ShowScript => new EventResult(projectEvent, EventOutcome.Done, context.Options.Platform == RuntimePlatform.Desktop ? "El script queda disponible para mostrarlo." : "El script queda disponible para compartirlo."),
            ProjectEventKind.SaveScript => await SaveScriptAsync(projectEvent, context, files, cancellationToken).ConfigureAwait(false),
            ProjectEventKind.RunScript => await RunScriptAsync(projectEvent, context, cancellationToken).ConfigureAwait(false),
            ProjectEventKind.GenerateReport => await GenerateReportAsync(projectEvent, context, files, cancellationToken).ConfigureAwait(false),
            ProjectEventKind.SendEmail => await SendEmailAsync(projectEvent, context, files, cancellationToken).ConfigureAwait(false),
            ProjectEventKind.SaveSnapshot => SaveSnapshot(projectEvent, context, files),
            ProjectEventKind.RunSqlFile => await RunSqlFileAsync(projectEvent, context, cancellationToken).ConfigureAwait(false),
            ProjectEventKind.RunProjectAfterCompare or ProjectEventKind.RunProjectAfterScript => await RunChainedProjectAsync(projectEvent, context, files, cancellationToken).ConfigureAwait(false),
            ProjectEventKind.CloseTab => new EventResult(projectEvent, EventOutcome.Done, context.Options.Platform == RuntimePlatform.Desktop ? "La pestaña del proyecto se cerrará al terminar." : "Sin pestañas que cerrar en esta plataforma."),
            ProjectEventKind.CloseApplication => new EventResult(projectEvent, EventOutcome.Done, context.Options.Platform == RuntimePlatform.Desktop ? "La aplicación se cerrará al terminar." : "Sin aplicación que cerrar en esta plataforma."),
            _ => new EventResult(projectEvent, EventOutcome.Failed, "Este evento todavía no se ejecuta.")
        };
    }

    /// <summary>
    /// A data compare has already written its script to disk, so saving copies that file. Otherwise
    /// the schema script is rendered with its header into the resolved path.
    /// </summary>
    private async Task<EventResult> SaveScriptAsync(ProjectEvent projectEvent, ExecutionContext context, List<string> files, CancellationToken cancellationToken)
    {
        var path = ResolveOutput(context.Project, context.ProjectPath, context.Options, projectEvent.Path, OutputKind.Script);

        var dataScript = context.DataScriptPath;
        if (!string.IsNullOrEmpty(dataScript))
        {
            // Paths are compared without regard to case. When the event resolves to the same file
            // as the data script, nothing is copied and the path is not added twice, because
            // RunDataCompareAsync already listed it.
            if (!string.Equals(dataScript, path, StringComparison.OrdinalIgnoreCase))
            {
                // The copy needs its destination folder to exist, and any existing file there is
                // overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.Copy(dataScript, path, overwrite: true);
                files.Add(path);
            }

            return new EventResult(projectEvent, EventOutcome.Done, path);
        }

        // Schema views carry no script, so the event is skipped rather than writing an empty file.
        if (context.Script is null)
        {
            return new EventResult(projectEvent, EventOutcome.Skipped, "No hay script que guardar.");
        }

        // CreateFile makes the folder and truncates any existing file before the rendered script
        // is written.
        await using var writer = CreateFile(path);
        await writer.WriteAsync(context.Script.ToSql(includeHeader: true).AsMemory(), cancellationToken).ConfigureAwait(false);

        files.Add(path);
        return new EventResult(projectEvent, EventOutcome.Done, path);
    }

    private async Task<EventResult> RunScriptAsync(ProjectEvent projectEvent, ExecutionContext context, CancellationToken cancellationToken)
    {
        // The event plan has already decided that this event runs. This check only refuses a
        // target that has no live connection.
        if (context.Target.Session is null)
        {
            return new EventResult(projectEvent, EventOutcome.Failed, "El destino es un snapshot: no se puede aplicar nada sobre un archivo.");
        }

        // A data compare also arrives here with a null Script, so this event skips it. Only the
        // deploy path applies a data script.
        if (context.Script is null || context.Script.IsEmpty)
        {
            return new EventResult(projectEvent, EventOutcome.Skipped, "El script no tiene pasos.");
        }

        // The executor runs with continueOnError set and a threshold of 0, the same settings as
        // the schema deploy. The data deploy uses the project's ErrorThreshold instead.
        var execution = await _scriptExecutor.ExecuteAsync(
            context.Target.Session,
            context.Target.Schema.Name,
            context.Script,
            continueOnError: true,
            threshold: 0,
            new Progress<ExecutionProgress>(progress => Report(progress.Display)),
            cancellationToken).ConfigureAwait(false);

        // Success reports how many steps the executor applied. Failure reports the first failing
        // step through DescribeFailure.
        return execution.Succeeded
            ? new EventResult(projectEvent, EventOutcome.Done, $"{execution.SucceededCount} paso(s) aplicados.")
            : new EventResult(projectEvent, EventOutcome.Failed, DescribeFailure(execution));
    }

    private async Task<EventResult> GenerateReportAsync(ProjectEvent projectEvent, ExecutionContext context, List<string> files, CancellationToken cancellationToken)
    {
        // A blank event path falls back to the project's default report name, which ends in .html.
        var path = ResolveOutput(context.Project, context.ProjectPath, context.Options, projectEvent.Path, OutputKind.Report);
        // The event's detail setting is converted to report options by ReportOptions.DetailFrom.
        var reportOptions = new ReportOptions(Detail: ReportOptions.DetailFrom(projectEvent.ReportDetail));

        // The report type follows the context. A schema diff comes first, then a data result, and
        // otherwise a schema view of the source is written. The path that ReportFile.WriteAsync
        // returns is the one recorded.
        var saved = await ReportFile.WriteAsync(path, writer => context switch
        {
            { Diff: { } diff } => SchemaCompareReport.WriteAsync(diff, writer, reportOptions, cancellationToken),
            { Data: { } data } => DataCompareReport.WriteAsync(data, writer, context.Source.Schema.Name, context.Target.Schema.Name, reportOptions, cancellationToken),
            _ => SchemaViewReport.WriteAsync(context.Source.Schema, writer, selectedObject: null, reportOptions, cancellationToken)
        }, cancellationToken).ConfigureAwait(false);

        files.Add(saved);
        return new EventResult(projectEvent, EventOutcome.Done, saved);
    }

    private async Task<EventResult> SendEmailAsync(ProjectEvent projectEvent, ExecutionContext context, List<string> files, CancellationToken cancellationToken)
    {
        if (_email is null)
        {
            return new EventResult(projectEvent, EventOutcome.Failed, "Esta ejecución no tiene configurado el envío de correo.");
        }

        // The subject ends with a note on whether differences were found, taken from
        // HasDifferences. That value covers both a schema diff and a data comparison.
        var subject = $"Dravonix MySQL Studio · {context.Project.Name} · {(context.HasDifferences ? "hay diferencias" : "sin diferencias")}";
        // The files listed so far become attachments, including those from earlier events and
        // chained projects. Files made by later events are left out, so event order decides what
        // is attached.
        var attachments = files.ToArray();

        await _email.SendAsync(subject, BuildEmailBody(context), attachments, cancellationToken).ConfigureAwait(false);
        // The message only counts attachments. For example, two files give "Correo enviado con 2
        // adjunto(s).".
        return new EventResult(projectEvent, EventOutcome.Done, attachments.Length == 0 ? "Correo enviado sin adjuntos." : $"Correo enviado con {attachments.Length} adjunto(s).");
    }

    private EventResult SaveSnapshot(ProjectEvent projectEvent, ExecutionContext context, List<string> files)
    {
        // Any Side other than Source picks the target. In a schema view both resolve to the
        // source.
        var side = projectEvent.Side == ProjectSide.Source ? context.Source : context.Target;
        var path = ResolveOutput(context.Project, context.ProjectPath, context.Options, projectEvent.Path, OutputKind.Snapshot);

        // The snapshot is captured from the side's in-memory schema, which may itself have come
        // from a snapshot. It takes the output file name without its extension as its name.
        var snapshot = SchemaSnapshot.Capture(side.Schema, Path.GetFileNameWithoutExtension(path), $"Generado por el proyecto «{context.Project.Name}».");
        // The store returns the path it actually saved to, and that path is the one recorded and
        // reported.
        var saved = _snapshots.Save(snapshot, path);

        files.Add(saved);
        return new EventResult(projectEvent, EventOutcome.Done, saved);
    }

    private async Task<EventResult> RunSqlFileAsync(ProjectEvent projectEvent, ExecutionContext context, CancellationToken cancellationToken)
    {
        // The SQL runs against the chosen side's live session. Any Side other than Source selects
        // the target.
        var side = projectEvent.Side == ProjectSide.Source ? context.Source : context.Target;
        if (side.Session is null)
        {
            return new EventResult(projectEvent, EventOutcome.Failed, "Ese lado es un snapshot: no se puede ejecutar SQL contra un archivo.");
        }

        // The SQL file path is resolved like a script output. A bare name is therefore looked up
        // under the same folder rules as generated scripts.
        var path = ResolveOutput(context.Project, context.ProjectPath, context.Options, projectEvent.Path, OutputKind.Script);
        if (!File.Exists(path))
        {
            return new EventResult(projectEvent, EventOutcome.Failed, $"No existe el archivo «{path}».");
        }

        var sql = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        // Empty statements are dropped. Each remaining statement becomes a non-destructive
        // data-phase step named after the file. A statement whose text contains a semicolon, such
        // as "BEGIN SELECT 1; END", is flagged as a statement body.
        var statements = SqlStatementSplitter.Split(sql)
            .Where(statement => !statement.IsEmpty)
            .Select(statement => new ScriptStep(ScriptPhase.Data, Path.GetFileName(path), statement.Text, IsDestructive: false, IsStatementBody: statement.Text.Contains(';', StringComparison.Ordinal)))
            .ToImmutableArray();

        // A file that holds only blanks or empty statements is skipped rather than reported as a
        // failure.
        if (statements.Length == 0)
        {
            return new EventResult(projectEvent, EventOutcome.Skipped, "El archivo no tiene sentencias.");
        }

        // The script is labelled with the source schema name and runs against the chosen side's
        // schema. No progress is reported for these steps.
        var execution = await _scriptExecutor.ExecuteAsync(side.Session, side.Schema.Name, new SyncScript(statements, context.Source.Schema.Name, side.Schema.Name), continueOnError: true, threshold: 0, progress: null, cancellationToken).ConfigureAwait(false);
        return execution.Succeeded
            ? new EventResult(projectEvent, EventOutcome.Done, $"{execution.SucceededCount} sentencia(s) ejecutadas desde «{path}».")
            : new EventResult(projectEvent, EventOutcome.Failed, $"«{path}»: " + DescribeFailure(execution));
    }

    private async Task<EventResult> RunChainedProjectAsync(ProjectEvent projectEvent, ExecutionContext context, List<string> files, CancellationToken cancellationToken)
    {
        // The chained project is looked up by id in the project repository. An unknown id fails
        // only this event, not the run.
        var next = _projects.ById(projectEvent.TargetProjectId);
        if (next is null)
        {
            return new EventResult(projectEvent, EventOutcome.Failed, $"El proyecto encadenado «{projectEvent.TargetProjectId}» no existe.");
        }

        // The chained project runs recursively with its stored path (empty when unknown), options
        // from ForChainedProject and depth plus one. A cancellation inside it comes back as a
        // failed result. The next check in RunEventsAsync then stops this run.
        var inner = await RunCoreAsync(next, _projects.PathOf(next.Id) ?? string.Empty, context.Options.ForChainedProject(), context.Depth + 1, cancellationToken).ConfigureAwait(false);
        // The chained run's SafeFiles join this run's list, so later events here, such as an
        // email, can attach them. Its warnings stay in its own result.
        files.AddRange(inner.SafeFiles);

        return inner.Failed
            ? new EventResult(projectEvent, EventOutcome.Failed, $"El proyecto «{next.Name}» terminó con error: {inner.Error}")
            : new EventResult(projectEvent, EventOutcome.Done, $"El proyecto «{next.Name}» terminó: {inner.Summary}");
    }

    /// <summary>
    /// Returns an empty string when the deploy succeeds or nothing is applied, and the failure text
    /// otherwise. Only a non-empty value leads to exit code 3. A deploy happens only when it is
    /// asked for and the project defines no events; a project with events applies changes only
    /// through RunScript. Every refusal below adds a warning but returns empty, so it does not
    /// change the exit code.
    /// </summary>
    private async Task<string> DeployIfAskedAsync(ExecutionContext context, List<string> warnings, CancellationToken cancellationToken)
    {
        if (!context.Options.Deploy || !context.Project.Events.IsEmpty)
        {
            return string.Empty;
        }

        if (context.Options.Platform == RuntimePlatform.Android)
        {
            warnings.Add("En Android el producto no aplica cambios: solo genera, muestra, guarda o comparte el script.");
            return string.Empty;
        }

        if (!context.Options.Confirmed)
        {
            warnings.Add("No se aplicó nada: --deploy exige --yes, la confirmación explícita del usuario.");
            return string.Empty;
        }

        if (context.TargetIsProduction && !context.Options.AllowProduction)
        {
            warnings.Add("No se aplicó nada: el destino está marcado como PRODUCCIÓN y hace falta además --allow-production.");
            return string.Empty;
        }

        if (context.Target.Session is null)
        {
            warnings.Add("No se aplicó nada: el destino es un snapshot.");
            return string.Empty;
        }

        // An empty or missing schema script falls through to the data script, if the run produced
        // one.
        if (context.Script is null || context.Script.IsEmpty)
        {
            // Comparar datos generó su propio script: se aplica igual que uno de esquema.
            if (context.DataScriptPath is { Length: > 0 } path)
            {
                return await DeployDataScriptAsync(context, path, cancellationToken).ConfigureAwait(false);
            }

            return string.Empty;
        }

        Report("Aplicando el script al destino.");
        var execution = await _scriptExecutor.ExecuteAsync(
            context.Target.Session,
            context.Target.Schema.Name,
            context.Script,
            continueOnError: true,
            threshold: 0,
            new Progress<ExecutionProgress>(progress => Report(progress.Display)),
            cancellationToken).ConfigureAwait(false);

        // An empty return means the script was applied. Any failure is described from the first
        // failing step.
        return execution.Succeeded ? string.Empty : DescribeFailure(execution);
    }

    private async Task<string> DeployDataScriptAsync(ExecutionContext context, string scriptPath, CancellationToken cancellationToken)
    {
        // The data script is read back from the file written during the comparison. That file is
        // complete because the writers were disposed before this point.
        var sql = await File.ReadAllTextAsync(scriptPath, cancellationToken).ConfigureAwait(false);
        // Every non-empty statement becomes a non-destructive data step labelled "datos". Unlike
        // RunSqlFileAsync, no step is flagged as a statement body.
        var statements = SqlStatementSplitter.Split(sql)
            .Where(statement => !statement.IsEmpty)
            .Select(statement => new ScriptStep(ScriptPhase.Data, "datos", statement.Text, IsDestructive: false))
            .ToImmutableArray();

        // An empty script counts as success, so nothing is sent to the server.
        if (statements.Length == 0)
        {
            return string.Empty;
        }

        // Target.Session is not null here, because DeployIfAskedAsync returns earlier for a
        // snapshot target. Unlike the schema deploy, the threshold comes from the project's data
        // options.
        var execution = await _scriptExecutor.ExecuteAsync(context.Target.Session!, context.Target.Schema.Name, new SyncScript(statements, context.Source.Schema.Name, context.Target.Schema.Name), continueOnError: true, threshold: context.Project.DataOptions.ErrorThreshold, progress: null, cancellationToken).ConfigureAwait(false);
        return execution.Succeeded ? string.Empty : "script de datos: " + DescribeFailure(execution);
    }

    private static string DescribeFailure(ExecutionResult execution)
    {
        // The first recorded failure is preferred. For example, a failure on step "clientes" with
        // error "dup key" gives "falló en «clientes»: dup key".
        var failure = execution.Failures.FirstOrDefault();
        if (failure is not null)
        {
            return $"falló en «{failure.Step.ObjectName}»: {failure.Error}";
        }

        // With no failure recorded, the message names the step where execution stopped, or falls
        // back to a generic text.
        return execution.StoppedAt is { } stopped ? $"se detuvo en «{stopped.ObjectName}»." : "falló sin indicar el paso.";
    }

    // ------------------------------------------------------------------------
    // Resolución de cada lado
    // ------------------------------------------------------------------------

    private async Task<ResolvedSide> ResolveAsync(ProjectEndpoint endpoint, ConnectionOverride? connectionOverride, OmsProject project, CancellationToken cancellationToken)
    {
        // Snapshots need neither a connection nor a secret. They are never treated as production
        // and have no session.
        if (endpoint.IsSnapshot)
        {
            var snapshot = _snapshots.Load(endpoint.SnapshotPath);
            return new ResolvedSide(snapshot.Schema, snapshot.Schema.Server, session: null, isProduction: false, temporarySecretKey: string.Empty, _secrets);
        }

        // An unknown connection id throws. RunCoreAsync turns that into a failed run.
        var profile = _connections.ById(endpoint.ConnectionId)
            ?? throw new InvalidOperationException($"El proyecto usa la conexión «{endpoint.ConnectionId}», que no existe en este equipo.");

        var temporaryKey = string.Empty;
        // The override applies only when it carries some value. When it includes a password, the
        // decrypted text is stored under the key of a new random profile id, and the profile takes
        // that id. The saved profile's own secret is never touched.
        if (connectionOverride?.Any == true)
        {
            profile = connectionOverride.ApplyTo(profile);
            if (connectionOverride.Password is not null)
            {
                var profileId = "plantilla-" + Guid.NewGuid().ToString("n");
                // Decryption uses a protector built from the app paths. A null result means the
                // password cannot be decrypted on this machine, and the run fails.
                var plain = CommandLinePassword.Decrypt(CommandLinePassword.ProtectorFor(_paths), connectionOverride.Password)
                    ?? throw new InvalidOperationException("La contraseña cifrada no se pudo descifrar en este equipo. Vuelva a generarla aquí con «dravonix-mysql encrypt-password».");

                temporaryKey = SecretKeys.DatabasePassword(profileId);
                _secrets.Write(temporaryKey, plain);
                profile = profile with { Id = profileId };
            }
        }

        // Precedence is the override's database, then the endpoint's, then the profile's. For
        // example, a blank endpoint, a profile "ventas" and an override "ventas_test" give
        // "ventas_test".
        var database = string.IsNullOrWhiteSpace(endpoint.Database) ? profile.Database : endpoint.Database;
        if (connectionOverride?.Database is { Length: > 0 } overriddenDatabase)
        {
            database = overriddenDatabase;
        }

        DatabaseSession session;
        try
        {
            // If opening fails, the temporary secret is deleted before rethrowing. The exception
            // filter means this happens only when a temporary key exists.
            session = await _factory.OpenAsync(profile, database, cancellationToken).ConfigureAwait(false);
        }
        catch when (temporaryKey.Length > 0)
        {
            _secrets.Delete(temporaryKey);
            throw;
        }

        try
        {
            // Grants are read unless the schema options ignore them, and the grant scope follows
            // CompareAllAccounts. The reader's progress messages are forwarded to the Progress
            // event.
            var schema = await _schemaReader.ReadAsync(session, database, project.LoadFilter, new Progress<string>(Report), project.SchemaOptions.IgnoreGrants ? null : new GrantReadScope(project.SchemaOptions.CompareAllAccounts), cancellationToken).ConfigureAwait(false);
            // From here the returned side owns the session and the temporary key, and it releases
            // both when disposed.
            return new ResolvedSide(schema, session.Server, session, profile.IsProduction, temporaryKey, _secrets);
        }
        catch
        {
            // A read failure closes the session and removes the temporary secret here, because no
            // ResolvedSide exists yet to do it.
            await session.DisposeAsync().ConfigureAwait(false);
            if (temporaryKey.Length > 0)
            {
                _secrets.Delete(temporaryKey);
            }

            throw;
        }
    }

    /// <summary>
    /// Resuelve un archivo de salida. No se escribe aquí: cada evento decide cuándo lo crea.
    ///
    /// La decisión de dónde cae un archivo sin nombre completo está en <see cref="OutputPathResolver"/>; lo que queda
    /// aquí son las carpetas base.
    /// </summary>
    private string ResolveOutput(OmsProject project, string projectPath, ProjectRunOptions options, string fileName, OutputKind kind)
    {
        // A blank file name falls back to the project's default name for the kind. A project path
        // supplies the project's folder; without one the folder is empty.
        var defaultName = string.IsNullOrWhiteSpace(fileName) ? DefaultNameFor(project, kind) : fileName;
        var projectFolder = string.IsNullOrWhiteSpace(projectPath) ? string.Empty : Path.GetDirectoryName(Path.GetFullPath(projectPath)) ?? string.Empty;

        // Snapshots go to the snapshot store's own folder, and the other kinds sit under the data
        // folder. Any kind not listed, including Script, goes to the scripts folder.
        var defaultFolder = kind switch
        {
            OutputKind.Snapshot => _snapshots.Folder,
            OutputKind.Temp => Path.Combine(_paths.DataFolder, "temp"),
            OutputKind.Report => Path.Combine(_paths.DataFolder, "reportes"),
            _ => Path.Combine(_paths.DataFolder, "scripts")
        };

        // The resolver decides between the given name, the project folder and the base folder. It
        // also knows whether the run started from the command line.
        return OutputPathResolver.Resolve(defaultName, kind, projectFolder, defaultFolder, fromCommandLine: options.FromCommandLine);
    }

    private static string DefaultNameFor(OmsProject project, OutputKind kind)
    {
        // For example, a SuggestedFileName of "ventas.oms" gives "ventas.html" for a report and
        // "ventas" plus the snapshot extension for a snapshot. Any other kind gives "ventas.sql".
        var stem = Path.GetFileNameWithoutExtension(project.SuggestedFileName);
        return kind switch
        {
            OutputKind.Report => stem + ".html",
            OutputKind.Snapshot => stem + SchemaSnapshot.FileExtension,
            _ => stem + ".sql"
        };
    }

    private static string ScriptNameFor(OmsProject project) => Path.GetFileNameWithoutExtension(project.SuggestedFileName) + "-datos.sql";

    private static StreamWriter CreateFile(string path)
    {
        // The path is made absolute first, so a relative name still yields a folder to create.
        var fullName = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(fullName);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Any existing file is truncated, and the text is written as UTF-8 without a byte order
        // mark.
        return new StreamWriter(fullName, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    private static string BuildEmailBody(ExecutionContext context)
    {
        // The body gives the project, the source, and the target with a production marker. It then
        // adds either the schema counts, the data summary or a schema-view note.
        var body = new StringBuilder();
        body.AppendLine($"Proyecto: {context.Project.Name}");
        body.AppendLine($"Origen:  {context.Source.Schema.Name}");
        body.AppendLine("Destino: " + context.Target.Schema.Name + (context.TargetIsProduction ? "  [PRODUCCIÓN]" : string.Empty));
        body.AppendLine();

        if (context.Diff is { } diff)
        {
            body.AppendLine($"Diferentes: {diff.CountOf(DiffState.Different)}, solo en origen: {diff.CountOf(DiffState.OnlyInSource)}, solo en destino: {diff.CountOf(DiffState.OnlyInTarget)}, iguales: {diff.CountOf(DiffState.Equal)}.");
        }
        else if (context.Data is { } data)
        {
            body.AppendLine(data.Summary);
        }
        else
        {
            body.AppendLine("Vista de esquema, sin comparación.");
        }

        body.AppendLine();
        body.AppendLine("Enviado por Dravonix MySQL Studio.");
        return body.ToString();
    }

    // ------------------------------------------------------------------------
    // Resultado
    // ------------------------------------------------------------------------

    private ProjectRunResult Finish(
        OmsProject project,
        int exitCode,
        SchemaDiff? diff,
        DataCompareResult? data,
        SyncScript? script,
        ImmutableArray<EventResult> events,
        List<string> warnings,
        List<string> files,
        string deployError,
        ExecutionContext context,
        Stopwatch clock)
    {
        // The clock is stopped before the log is built, so the logged and returned durations
        // match.
        clock.Stop();

        var log = BuildLog(project, context, events, warnings, files, deployError, clock.Elapsed);
        // The lists are copied into immutable arrays, so later changes to them do not affect the
        // returned result.
        return new ProjectRunResult(project, exitCode, diff, data, script, events, files.ToImmutableArray(), warnings.ToImmutableArray(), deployError, log, clock.Elapsed);
    }

    private ProjectRunResult Failure(OmsProject project, string error, List<string> warnings, List<string> files, Stopwatch clock)
    {
        // A failure result always carries exit code 2, with no diff, data, script or events. The
        // error text is placed in the deploy-error position, and the log lists only the project,
        // the error and the warnings.
        clock.Stop();

        var log = new StringBuilder();
        log.AppendLine($"Proyecto: {project.Name}");
        log.AppendLine($"Error: {error}");
        foreach (var warning in warnings)
        {
            log.AppendLine($"[AVISO]    {warning}");
        }

        return new ProjectRunResult(project, 2, SchemaDiff: null, DataResult: null, Script: null, ImmutableArray<EventResult>.Empty, files.ToImmutableArray(), warnings.ToImmutableArray(), error, log.ToString(), clock.Elapsed);
    }

    private static string BuildLog(OmsProject project, ExecutionContext context, ImmutableArray<EventResult> events, List<string> warnings, List<string> files, string deployError, TimeSpan elapsed)
    {
        // The log starts from the event runner's log. That log is built with an EventContext
        // matching the one used for planning and stamped with the current UTC time. Schema counts,
        // the data summary, warnings, files, any deploy error and the duration are appended after
        // it.
        var log = new StringBuilder(ProjectEventRunner.BuildLog(project, new EventContext(project, context.HasDifferences, context.TargetIsProduction, context.Options.Platform), events, DateTime.UtcNow));

        if (context.Diff is { } diff)
        {
            log.AppendLine();
            log.AppendLine($"Esquema: {diff.CountOf(DiffState.Different)} diferentes, {diff.CountOf(DiffState.OnlyInSource)} solo en origen, {diff.CountOf(DiffState.OnlyInTarget)} solo en destino, {diff.CountOf(DiffState.Equal)} iguales.");
        }

        if (context.Data is { } data)
        {
            log.AppendLine();
            log.AppendLine("Datos: " + data.Summary);
        }

        if (warnings.Count > 0)
        {
            log.AppendLine();
            log.AppendLine("Avisos:");
            foreach (var warning in warnings)
            {
                log.AppendLine("  " + warning);
            }
        }

        if (files.Count > 0)
        {
            log.AppendLine();
            log.AppendLine("Archivos generados:");
            foreach (var file in files)
            {
                log.AppendLine("  " + file);
            }
        }

        if (deployError.Length > 0)
        {
            log.AppendLine();
            log.AppendLine("Error al aplicar el script: " + deployError);
        }

        log.AppendLine();
        // The duration is printed with one decimal place. For example, 2.345 seconds becomes 2.3
        // s.
        log.AppendLine($"Duración: {elapsed.TotalSeconds:F1} s");

        return log.ToString();
    }

    /// <summary>
    /// Handlers run on the calling thread. Progress&lt;T&gt; instances created in this class
    /// deliver through the context captured at construction, or the thread pool when there is none.
    /// </summary>
    private void Report(string message) => Progress?.Invoke(this, message);

    /// <summary>
    /// Mensaje del error; en una <see cref="AggregateException"/> se usa el de la excepción interna.
    /// </summary>
    private static string Describe(Exception error)
    {
        // Nested aggregates are unwrapped recursively through InnerException. For example, an
        // aggregate wrapping another aggregate that wraps an IOException yields the IOException's
        // message.
        if (error is AggregateException { InnerException: { } inner })
        {
            return Describe(inner);
        }

        return error.Message;
    }

    // ------------------------------------------------------------------------
    // Lado ya leído
    // ------------------------------------------------------------------------

    /// <summary>
    /// Lado ya leído de la base viva o del snapshot. Al liberarlo se cierra la sesión y se retira la contraseña
    /// temporal.
    /// </summary>
    private sealed class ResolvedSide(SchemaModel schema, ServerInfo server, DatabaseSession? session, bool isProduction, string temporarySecretKey, ISecretStore secrets) : IAsyncDisposable
    {
        /// <summary>
        /// The schema model read for this side. For a snapshot it comes from the file, not from a
        /// server.
        /// </summary>
        public SchemaModel Schema { get; } = schema;
        /// <summary>
        /// Server information comes from the session for a live side, and from the snapshot's
        /// schema otherwise.
        /// </summary>
        public ServerInfo Server { get; } = server;

        /// <summary>Sesión viva, o <c>null</c> cuando el lado es un snapshot.</summary>
        public DatabaseSession? Session { get; } = session;
        /// <summary>
        /// The value comes from the connection profile. Snapshot sides are always false, so
        /// production guards never apply to them.
        /// </summary>
        public bool IsProduction { get; } = isProduction;

        /// <summary>
        /// Clave del gestor seguro donde quedó la contraseña sustituida: se retira al liberar el lado. Vacía cuando no
        /// hubo sustitución.
        /// </summary>
        private readonly string _temporarySecretKey = temporarySecretKey;
        private readonly ISecretStore _secrets = secrets;

        /// <summary>
        /// The session is closed first, then the temporary secret is removed. A snapshot side has
        /// neither, so disposing it does nothing.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Session is not null)
            {
                await Session.DisposeAsync().ConfigureAwait(false);
            }

            if (_temporarySecretKey.Length > 0)
            {
                _secrets.Delete(_temporarySecretKey);
            }
        }
    }

    /// <summary>
    /// Everything the events and the deploy need about the current run. In a schema view, Source
    /// and Target are the same side. Script is set only for schema compares, and DataScriptPath
    /// only for data compares.
    /// </summary>
    private sealed record ExecutionContext(
        OmsProject Project,
        string ProjectPath,
        ProjectRunOptions Options,
        int Depth,
        ResolvedSide Source,
        ResolvedSide Target,
        SchemaDiff? Diff,
        DataCompareResult? Data,
        SyncScript? Script,
        string? DataScriptPath = null)
    {
        /// <summary>
        /// True when either a schema diff or a data comparison found differences. It is false for
        /// schema views, where both are null.
        /// </summary>
        public bool HasDifferences => Diff?.HasDifferences == true || Data?.HasDifferences == true;
        /// <summary>
        /// Taken from the target's connection profile. It is always false when the target is a
        /// snapshot.
        /// </summary>
        public bool TargetIsProduction => Target.IsProduction;
    }
}
