using PellaRix.Core.Connections;
using PellaRix.Core.Projects;

namespace PellaRix.Core.Tests;

public sealed class ProjectEventRunnerTests
{
    private static readonly ProjectEvent Save = new(ProjectEventKind.SaveScript, Path: "s.sql");
    private static readonly ProjectEvent Run = new(ProjectEventKind.RunScript);
    private static readonly ProjectEvent Mail = new(ProjectEventKind.SendEmail, OnlyIfDifferences: true);
    /// <summary>
    /// Disabled, so every plan holds three entries: Save, Run and Mail, in that order.
    /// </summary>
    private static readonly ProjectEvent Off = new(ProjectEventKind.CloseTab, Enabled: false);

    /// <summary>
    /// Every test builds the same four events and varies only the unattended permission.
    /// </summary>
    private static OmsProject Project(UnattendedPermission permission) =>
        OmsProject.Create("ventas", ProjectKind.SchemaCompare) with
        {
            Events = new([Save, Run, Mail, Off]),
            Unattended = permission,
        };

    private static EventOutcome[] Outcomes(OmsProject project, bool differences, bool production = false,
        RuntimePlatform platform = RuntimePlatform.Desktop) =>
        [.. ProjectEventRunner.Plan(new EventContext(project, differences, production, platform)).Select(r => r.Outcome)];

    [Fact]
    public void Allowed_events_run_in_order_and_disabled_ones_are_left_out()
    {
        Assert.Equal([EventOutcome.Done, EventOutcome.Done, EventOutcome.Done],
            Outcomes(Project(new UnattendedPermission(Allowed: true)), differences: true));
    }

    [Fact]
    public void An_event_only_for_differences_is_skipped_without_them()
    {
        // Index 2 is Mail, which is marked OnlyIfDifferences.
        Assert.Equal(EventOutcome.Skipped, Outcomes(Project(new UnattendedPermission(Allowed: true)), differences: false)[2]);
    }

    [Fact]
    public void Running_sql_needs_the_unattended_permission_and_on_production_its_own()
    {
        // Without the unattended permission only RunScript is refused; saving the script and
        // sending mail still run.
        Assert.Equal([EventOutcome.Done, EventOutcome.Refused, EventOutcome.Done],
            Outcomes(Project(UnattendedPermission.None), differences: true));
        // Allowed alone is not enough on production; AllowedOnProduction is a separate flag.
        Assert.Equal(EventOutcome.Refused,
            Outcomes(Project(new UnattendedPermission(Allowed: true)), differences: true, production: true)[1]);
        Assert.Equal(EventOutcome.Done,
            Outcomes(Project(new UnattendedPermission(true, AllowedOnProduction: true)), differences: true, production: true)[1]);
    }

    [Fact]
    public void Android_runs_only_what_reads_or_saves()
    {
        // On Android only saving runs; running SQL and sending mail both report NotAllowedHere.
        Assert.Equal([EventOutcome.Done, EventOutcome.NotAllowedHere, EventOutcome.NotAllowedHere],
            Outcomes(Project(new UnattendedPermission(Allowed: true)), differences: true, platform: RuntimePlatform.Android));
    }

    [Fact]
    public void The_log_has_a_line_for_every_event_with_its_reason()
    {
        OmsProject project = Project(UnattendedPermission.None);
        // The platform is left to its default here.
        var context = new EventContext(project, true, false);

        string log = ProjectEventRunner.BuildLog(project, context, ProjectEventRunner.Plan(context), DateTime.UtcNow);

        Assert.Contains("[NEGADO]", log);
        Assert.Contains("Permitir ejecución desatendida", log);
        // One bracketed line per planned event, so three; the disabled event writes no line.
        Assert.Equal(3, log.Split('\n').Count(line => line.StartsWith('[')));
    }
}

public sealed class ServerInfoTests
{
    private static readonly ServerInfo MariaDb = new(EngineKind.MariaDb, "10.11.6-MariaDB-0+deb12u1", "utf8mb4_general_ci");
    private static readonly ServerInfo MySql = new(EngineKind.MySql, "8.0.36", "utf8mb4_0900_ai_ci", LowerCaseTableNames: 1);

    [Fact]
    public void Names_compare_as_lower_case_table_names_says()
    {
        // MariaDb is built without LowerCaseTableNames, so its names compare case-sensitively;
        // MySql sets it to 1 and ignores case.
        Assert.False(MariaDb.NameComparer.Equals("Ventas", "ventas"));
        Assert.True(MySql.NameComparer.Equals("Ventas", "ventas"));
    }

    [Fact]
    public void Features_follow_engine_and_version()
    {
        Assert.True(MariaDb.SupportsSequences);
        Assert.True(MariaDb.SupportsSystemVersioning);
        Assert.True(MariaDb.SupportsInvisibleColumns);
        Assert.False(MySql.SupportsSequences);
        Assert.False(MySql.SupportsSystemVersioning);
        Assert.True(MySql.SupportsInvisibleColumns);
        // Only the version differs from MySql, so support for invisible columns depends on the
        // version and not just the engine.
        Assert.False((MySql with { VersionText = "8.0.22" }).SupportsInvisibleColumns);
        // Display keeps the engine name and the numeric version, without the distribution suffix.
        Assert.Equal("MariaDB 10.11.6", MariaDb.Display);
    }
}
