/*
 * Drives the console end to end as separate processes, each test in its own CliHome against real
 * databases on the test server. The tests check exit codes (0 equal, 1 differences, 2 wrong call
 * or failed run, 3 failed apply). They also check what goes to standard output versus standard
 * error, and the scripts, reports, snapshots, logs and secrets that runs leave in the data folder.
 */
using MySqlConnector;
using PellaRix.Platform;
using static PellaRix.Cli.Tests.CliHome;

namespace PellaRix.Cli.Tests;

/// <summary>Cada trabajo de la consola, ejecutada como la ejecutaría un usuario.</summary>
public sealed class CliTests
{
    /// <summary>
    /// Shared starting schema, a two-row clientes table; tests add to it to create the differences
    /// they expect.
    /// </summary>
    private static readonly string[] Shop = ["CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(20))", "INSERT INTO clientes VALUES (1, 'Ana'), (2, 'Luis')"];

    [Fact]
    public async Task Run_a_schema_compare_with_and_without_differences()
    {
        await using var home = new CliHome();
        var source = await home.Server.CreateDatabaseAsync("origen", [.. Shop, "CREATE TABLE pedidos (id INT PRIMARY KEY)"]);
        var target = await home.Server.CreateDatabaseAsync("destino", Shop);
        home.Register("distintos", "SchemaCompare", Live(source), Live(target));
        home.Register("iguales", "SchemaCompare", Live(target), Live(target));

        var different = await home.RunAsync("run distintos");
        var equal = await home.RunAsync("run iguales --quiet");

        // The extra pedidos table is the single object that differs, so the run exits 1. Progress
        // goes to standard error, and --quiet leaves that stream empty.
        Assert.Equal((1, "1 objeto(s) con diferencias."), (different.Code, different.Out.Trim()));
        Assert.Contains("Comparando", different.Error);
        Assert.Equal((0, "Sin diferencias."), (equal.Code, equal.Out.Trim()));
        Assert.Equal(string.Empty, equal.Error);
    }

    [Fact]
    public async Task Run_a_data_compare_writes_the_data_script()
    {
        await using var home = new CliHome();
        // Source rows are 1, 2 and 3, and target rows are 1 renamed, 2 and 9. That gives one
        // INSERT (3), one UPDATE (1 back to 'Ana') and one DELETE (9).
        var source = await home.Server.CreateDatabaseAsync("origen", [.. Shop, "INSERT INTO clientes VALUES (3, 'Eva')"]);
        var target = await home.Server.CreateDatabaseAsync("destino", [.. Shop, "UPDATE clientes SET nombre = 'Ana María' WHERE id = 1", "INSERT INTO clientes VALUES (9, 'Sobra')"]);
        home.Register("datos", "DataCompare", Live(source), Live(target));

        var run = await home.RunAsync("run datos");

        Assert.Equal(1, run.Code);
        Assert.StartsWith("1 INSERT · 1 UPDATE · 1 DELETE", run.Out);
        // The data script lands in the proyectos folder, next to the project file.
        var script = File.ReadAllText(Path.Combine(home.DataFolder, "proyectos", "datos-datos.sql"));
        Assert.Contains("INSERT INTO", script);
        Assert.Contains("'Ana'", script);
        Assert.Contains("DELETE FROM", script);
    }

    [Fact]
    public async Task Run_a_schema_view_with_its_report()
    {
        await using var home = new CliHome();
        var source = await home.Server.CreateDatabaseAsync("vista", Shop);
        // A schema view has no target, hence the empty object, and the report's relative path
        // resolves into the proyectos folder.
        home.Register("vista", "SchemaView", Live(source), "{}", """, "Events": { "Events": [ { "Kind": "GenerateReport", "Path": "vista.html" } ] }""");

        var run = await home.RunAsync("run vista");

        Assert.Equal(0, run.Code);
        Assert.Contains("[OK]       Generar reporte de comparación.", run.Error);
        Assert.Contains("clientes", File.ReadAllText(Path.Combine(home.DataFolder, "proyectos", "vista.html")));
    }

    [Fact]
    public async Task The_events_run_in_order_under_the_unattended_permission()
    {
        await using var home = new CliHome();
        using var smtp = new SmtpListener();
        // The SMTP settings are a JSON string stored as one preference value. They point at the
        // local listener with no encryption and no user, so no login is attempted.
        home.Write("preferencias.json", $$"""{ "correo.smtp": "{\"Host\":\"127.0.0.1\",\"Port\":{{smtp.Port}},\"Security\":\"None\",\"From\":\"studio@ejemplo.test\",\"To\":\"dba@ejemplo.test\"}" }""");
        var source = await home.Server.CreateDatabaseAsync("origen", [.. Shop, "CREATE TABLE pedidos (id INT PRIMARY KEY)"]);
        var target = await home.Server.CreateDatabaseAsync("destino", Shop);
        // Relative event paths resolve against the proyectos folder, so RunSqlFile with extra.sql
        // reads this file.
        home.Write("proyectos/extra.sql", "CREATE TABLE desde_fichero (id INT);\nINSERT INTO desde_fichero VALUES (1);\n");
        home.Register("encadenado", "SchemaView", Live(source), "{}", """, "Events": { "Events": [ { "Kind": "SaveSnapshot", "Path": "encadenado.snapshot.json", "Side": "Source" } ] }""");
        home.Register("eventos", "SchemaCompare", Live(source), Live(target), """
            , "Unattended": { "Allowed": true },
              "Events": { "Events": [
                { "Kind": "SaveScript", "Path": "eventos.sql" }, { "Kind": "GenerateReport", "Path": "eventos.html", "ReportDetail": 4 },
                { "Kind": "SaveSnapshot", "Path": "destino.snapshot.json" }, { "Kind": "RunScript" }, { "Kind": "RunSqlFile", "Path": "extra.sql" },
                { "Kind": "SendEmail" }, { "Kind": "RunProjectAfterScript", "TargetProjectId": "encadenado" },
                { "Kind": "ShowScript" }, { "Kind": "CloseTab" }, { "Kind": "CloseApplication" } ] }
            """);
        // Without Unattended.Allowed the RunScript event is refused and reported as denied on
        // standard error.
        home.Register("sin_permiso", "SchemaCompare", Live(source), Live(target), """, "Events": { "Events": [ { "Kind": "RunScript" } ] }""");

        var refused = await home.RunAsync("run sin_permiso");
        var run = await home.RunAsync("run eventos");

        Assert.Contains("[NEGADO]   Ejecutar el script de sincronización.", refused.Error);
        // Exit code 1 reflects the differences found before any event applied the script.
        Assert.Equal(1, run.Code);
        var lines = run.Error.Split('\n').Where(line => line.StartsWith("[OK]", StringComparison.Ordinal)).ToArray();
        // All ten events succeed in order, so each index maps to one event: 3 is RunScript, 4 is
        // RunSqlFile with its two statements, 5 is SendEmail and 9 is CloseApplication.
        Assert.Equal(10, lines.Length);
        Assert.Contains("1 paso(s) aplicados", lines[3]);
        Assert.Contains("2 sentencia(s) ejecutadas", lines[4]);
        // The mail carries the three files written by the earlier events, in the order they were
        // produced.
        Assert.Contains("Correo enviado con 3 adjunto(s)", lines[5]);
        Assert.Contains("La aplicación se cerrará al terminar.", lines[9]);
        string folder = Path.Combine(home.DataFolder, "proyectos");
        Assert.Contains("CREATE TABLE `pedidos`", File.ReadAllText(Path.Combine(folder, "eventos.sql")));
        Assert.Contains("Definiciones de pedidos", File.ReadAllText(Path.Combine(folder, "eventos.html")));
        // The target snapshot is taken before RunScript, so it has no pedidos yet, while the
        // chained project runs after it and sees pedidos on its source.
        Assert.DoesNotContain("pedidos", File.ReadAllText(Path.Combine(folder, "destino.snapshot.json")));
        Assert.Contains("pedidos", File.ReadAllText(Path.Combine(folder, "encadenado.snapshot.json")));
        var mail = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(await smtp.Received.WaitAsync(TimeSpan.FromSeconds(10)))));
        Assert.Equal("Dravonix MySQL Studio · eventos · hay diferencias", mail.Subject);
        Assert.Equal(["eventos.sql", "eventos.html", "destino.snapshot.json"], mail.Attachments.Select(a => a.ContentDisposition.FileName));
        await using var session = await home.Server.Factory.OpenAsync(home.Server.Profile, target);
        // Both scripts hit the target: desde_fichero has one row and the new pedidos none, so the
        // sum is 1.
        await using var applied = new MySqlCommand("SELECT (SELECT COUNT(*) FROM desde_fichero) + (SELECT COUNT(*) FROM pedidos)", session.Connection);
        Assert.Equal(1L, Convert.ToInt64(await applied.ExecuteScalarAsync()));
    }

    [Fact]
    public async Task Deploy_applies_only_when_confirmed_and_allowed_and_says_when_applying_fails()
    {
        await using var home = new CliHome();
        // Deploying adds a NOT NULL column n. On roto the column exists as nullable with a NULL
        // row, so making it NOT NULL fails and the run ends with exit code 3.
        var source = await home.Server.CreateDatabaseAsync("origen", "CREATE TABLE t (id INT PRIMARY KEY, n INT NOT NULL)");
        var target = await home.Server.CreateDatabaseAsync("destino", "CREATE TABLE t (id INT PRIMARY KEY)");
        var broken = await home.Server.CreateDatabaseAsync("roto", "CREATE TABLE t (id INT PRIMARY KEY, n INT NULL)", "INSERT INTO t VALUES (1, NULL)");
        home.Register("normal", "SchemaCompare", Live(source), Live(target));
        home.Register("produccion", "SchemaCompare", Live(source), Live(target, "prod"));
        home.Register("falla", "SchemaCompare", Live(source), Live(broken));

        Assert.Equal(2, (await home.RunAsync("run normal --deploy")).Code);
        // produccion reaches the same database as normal through the production connection.
        // Without --allow-production nothing is applied, which the next quiet run of normal
        // confirms by still finding differences.
        var refused = await home.RunAsync("run produccion --deploy --yes");
        Assert.Contains("PRODUCCIÓN", refused.Error);
        Assert.Equal(1, (await home.RunAsync("run normal --quiet")).Code);
        Assert.Equal(1, (await home.RunAsync("run produccion --deploy --yes --allow-production")).Code);
        Assert.Equal(0, (await home.RunAsync("run normal --quiet")).Code);
        var failed = await home.RunAsync("run falla --deploy --yes");
        Assert.Equal(3, failed.Code);
        Assert.StartsWith("Error al aplicar el script:", failed.Out);
    }

    [Fact]
    public async Task A_template_file_takes_the_connection_overrides()
    {
        await using var home = new CliHome();
        var source = await home.Server.CreateDatabaseAsync("origen", [.. Shop, "CREATE TABLE pedidos (id INT PRIMARY KEY)"]);
        var target = await home.Server.CreateDatabaseAsync("destino", Shop);
        var template = Path.Combine(home.Home, "plantilla.omsproj");
        // The template is an unregistered .omsproj whose sides both use the unreachable
        // connection, so the run only works if the command-line overrides replace them.
        File.WriteAllText(template, Project("plantilla", "SchemaCompare", Live("cualquiera", "lejana"), Live("cualquiera", "lejana")));
        // encrypt-password reads the password from standard input and prints a value starting with
        // "!", which is accepted in place of a plain password.
        var encrypted = (await home.RunAsync("encrypt-password", TestServerSetting("PASSWORD") + "\n")).Out.Trim();
        string Side(string side, string database, string password) =>
            $"--{side}-server {TestServerSetting("HOST")} --{side}-port {TestServerSetting("PORT")} --{side}-user {TestServerSetting("USER")} --{side}-password {password} --{side}-database {database}";

        var run = await home.RunAsync($"run {template} {Side("source", source, TestServerSetting("PASSWORD"))} {Side("target", target, encrypted)}");
        // "!AAAA" looks encrypted but does not decrypt, which is a wrong call (2) whose message
        // points to encrypt-password. A wrong plain password only fails at login.
        var wrongKey = await home.RunAsync($"run {template} {Side("source", source, "!AAAA")} {Side("target", target, "x")}");
        var wrongLogin = await home.RunAsync($"run {template} {Side("source", source, "no-es-esta")} {Side("target", target, "x")}");

        Assert.StartsWith("!", encrypted);
        Assert.Equal((1, "1 objeto(s) con diferencias."), (run.Code, run.Out.Trim()));
        Assert.Equal(2, wrongKey.Code);
        Assert.Contains("encrypt-password", wrongKey.Out);
        Assert.NotEqual(0, wrongLogin.Code);
        Assert.DoesNotContain("plantilla-", File.ReadAllText(Path.Combine(home.DataFolder, "secretos.json")));
    }

    [Fact]
    public async Task Run_all_gives_the_worst_exit_code_and_writes_the_logs()
    {
        await using var home = new CliHome();
        var database = await home.Server.CreateDatabaseAsync("lote", Shop);
        var other = await home.Server.CreateDatabaseAsync("otra", "CREATE TABLE x (id INT PRIMARY KEY)");
        // Only projects marked IncludeInBatch run under --all, so c_fuera, which would fail, is
        // left out.
        home.Register("a_igual", "SchemaCompare", Live(database), Live(database), """, "IncludeInBatch": true""");
        home.Register("b_distinto", "SchemaCompare", Live(database), Live(other), """, "IncludeInBatch": true""");
        home.Register("c_fuera", "SchemaCompare", Live(database), Live("no_existe"));

        var all = await home.RunAsync("run --all --log --quiet");

        // The exit code is the worst among the projects. One project without differences (0) and
        // one with two (clientes and x, so 1) give 1. Adding d_roto, whose database does not
        // exist, raises it to 2.
        Assert.Equal(1, all.Code);
        Assert.Equal<string>(["a_igual: Sin diferencias.", "b_distinto: 2 objeto(s) con diferencias."], all.Out.Trim().Split('\n').Select(line => line.Trim()));
        Assert.Equal(string.Empty, all.Error);
        var logs = Directory.GetFiles(Path.Combine(home.DataFolder, "registros"), "*.log");
        Assert.Equal(2, logs.Length);
        Assert.Contains(logs, log => File.ReadAllText(log).Contains("Proyecto: b_distinto", StringComparison.Ordinal));

        home.Register("d_roto", "SchemaCompare", Live(database), Live("no_existe"), """, "IncludeInBatch": true""");
        Assert.Equal(2, (await home.RunAsync("run --all --quiet")).Code);
    }

    [Fact]
    public async Task Encrypt_password_prints_what_this_account_can_decrypt()
    {
        await using var home = new CliHome();

        var run = await home.RunAsync("encrypt-password", "s3cr3ta\n");

        Assert.Equal(0, run.Code);
        var value = run.Out.Trim();
        var protector = new AesSecretProtector(Path.Combine(home.DataFolder, "secretos.llave"));
        // The printed value is "!" plus Base64. Dropping the first character and decrypting with
        // the key file in the data folder gives back the password without its trailing newline.
        Assert.Equal("s3cr3ta"u8.ToArray(), protector.Unprotect(Convert.FromBase64String(value[1..])));
        Assert.Contains("AES-256", run.Error);
        Assert.Equal(2, (await home.RunAsync("encrypt-password", string.Empty)).Code);
    }

    [Fact]
    public async Task List_projects_and_connections()
    {
        await using var home = new CliHome();
        home.Register("ventas", "SchemaCompare", Live("v1"), """{ "SnapshotPath": "ventas.snapshot.json" }""", """, "IncludeInBatch": true""");

        var projects = await home.RunAsync("list projects");
        var connections = await home.RunAsync("list connections");

        // The row shows the name, the kind in Spanish, the batch flag, and both sides as their
        // display text.
        Assert.Matches(@"ventas\s+Comparar esquema\s+sí\s+local/v1 → snapshot ventas.snapshot.json", projects.Out);
        Assert.Matches(@"Producción\s+\S+@\S+:\d+\s+PRODUCCIÓN", connections.Out);
        Assert.Contains("Lejana", connections.Out);
    }

    [Theory]
    [InlineData("run x --deploy", "--deploy exige --yes")]
    [InlineData("run x --all", "no se puede combinar")]
    [InlineData("run", "Indique el nombre de un proyecto")]
    [InlineData("run no_existe", "No hay ningún proyecto llamado «no_existe»")]
    [InlineData("run roto.omsproj", "No se pudo leer el proyecto")]
    [InlineData("run falta.omsproj", "No existe el archivo")]
    public async Task A_wrong_call_is_told_so_with_exit_code_2(string arguments, string message)
    {
        await using var home = new CliHome();
        // Written in Home, the child's working directory, so the bare file name in the arguments
        // finds it.
        File.WriteAllText(Path.Combine(home.Home, "roto.omsproj"), "{ esto no es JSON");

        var run = await home.RunAsync(arguments);

        Assert.Equal(2, run.Code);
        Assert.Contains(message, run.Error);
    }

    /// <summary>
    /// The same test-server settings CliHome uses, read here to build command-line overrides.
    /// </summary>
    private static string TestServerSetting(string name) => PellaRix.Data.Tests.TestServer.Setting(name);
}
