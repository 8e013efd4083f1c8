/*
 * Integration tests against the MariaDB of TestServer that check the schema pipeline end to end.
 * SchemaReader turns a live database into a SchemaModel, SchemaComparer diffs two models,
 * SyncPlanner turns the diff into a SyncScript and ScriptExecutor runs it on the target. Each test
 * creates its own databases from the DDL arrays below. The round-trip test closes the loop by
 * reading the target again and expecting no differences.
 */
using System.Collections.Immutable;
using PellaRix.Core.Catalog;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Schema;

namespace PellaRix.Data.Tests;

public sealed class SchemaRoundTripTests
{
    /// <summary>
    /// Covers every object kind the reader is checked for: tables with auto-increment, a default, a
    /// comment, an index, a cascading foreign key, a stored generated column and a check; a view
    /// built on another view; a function; a procedure with IN and OUT parameters; a trigger; an
    /// event; and a sequence.
    /// </summary>
    private static readonly string[] Source =
    [
        "CREATE TABLE clientes (id INT AUTO_INCREMENT PRIMARY KEY, nombre VARCHAR(50) NOT NULL DEFAULT 'x' COMMENT 'nombre', alta DATE, KEY ix_nombre (nombre))",
        "CREATE TABLE pedidos (id INT PRIMARY KEY, cliente INT, total DECIMAL(10,2), KEY fk_cliente (cliente), CONSTRAINT fk_cliente FOREIGN KEY (cliente) REFERENCES clientes (id) ON DELETE CASCADE)",
        "CREATE TABLE nueva (id INT PRIMARY KEY, dato INT, doble INT AS (dato * 2) PERSISTENT, CONSTRAINT ck_dato CHECK (dato > 0))",
        "CREATE VIEW v_clientes AS SELECT id, nombre FROM clientes",
        "CREATE VIEW v_resumen AS SELECT COUNT(*) AS n FROM v_clientes",
        "CREATE FUNCTION f(a INT) RETURNS INT DETERMINISTIC RETURN a + 1",
        "CREATE PROCEDURE p(IN a INT, OUT b INT) BEGIN SET b = a; SET b = b + 1; END",
        "CREATE TRIGGER tr BEFORE INSERT ON pedidos FOR EACH ROW SET NEW.total = IFNULL(NEW.total, 0)",
        "CREATE EVENT ev ON SCHEDULE EVERY 1 DAY DO DELETE FROM pedidos WHERE total = 0",
        "CREATE SEQUENCE sq START WITH 5",
    ];

    /// <summary>
    /// Differs from Source in every kind. It has changed columns in clientes and pedidos, and
    /// tables, a view, a procedure, a trigger and a sequence that exist only here. It also has a
    /// changed function body and event schedule. vieja_hija references vieja, so the plan must drop
    /// them in an order the server accepts. The row in clientes means the table changes run on a
    /// non-empty table.
    /// </summary>
    private static readonly string[] Target =
    [
        "CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(20), baja DATE)",
        "CREATE TABLE pedidos (id INT PRIMARY KEY, cliente INT)",
        "CREATE TABLE vieja (id INT PRIMARY KEY)",
        "CREATE TABLE vieja_hija (id INT PRIMARY KEY, v INT, CONSTRAINT fk_vieja FOREIGN KEY (v) REFERENCES vieja (id))",
        "INSERT INTO clientes VALUES (1, 'Ana', NULL)",
        "CREATE VIEW v_clientes AS SELECT id FROM clientes",
        "CREATE VIEW v_vieja AS SELECT id FROM vieja",
        "CREATE FUNCTION f(a INT) RETURNS INT DETERMINISTIC RETURN a + 2",
        "CREATE PROCEDURE p_vieja() SELECT 1",
        "CREATE TRIGGER tr_vieja BEFORE INSERT ON vieja FOR EACH ROW SET NEW.id = NEW.id",
        "CREATE EVENT ev ON SCHEDULE EVERY 1 HOUR DO DELETE FROM pedidos",
        "CREATE SEQUENCE sq_vieja",
    ];

    [Fact]
    public async Task Reading_gives_back_every_kind_of_object()
    {
        await using var server = new TestServer();
        var database = await server.CreateDatabaseAsync("lectura", Source);
        await using var session = await server.Factory.OpenAsync(server.Profile, database);

        var progress = new List<string>();
        // The grant scope is passed here so Accounts can be checked at the end. Progress reports
        // are collected only to check that at least one arrived.
        SchemaModel model = await new SchemaReader().ReadAsync(session, database, progress: new Progress<string>(progress.Add), grants: new GrantReadScope(true));

        // Tables are expected sorted by name rather than in creation order, since pedidos was
        // created before nueva. Columns keep their declared order.
        Assert.Equal(["clientes", "nueva", "pedidos"], model.SafeTables.Select(t => t.Name));
        var clientes = model.Table("clientes")!;
        Assert.Equal(["id", "nombre", "alta"], clientes.SafeColumns.Select(c => c.Name));
        Assert.True(clientes.SafeColumns[0].IsAutoIncrement);
        Assert.Equal(("varchar(50)", false, "'x'", "nombre"), (clientes.SafeColumns[1].ColumnType, clientes.SafeColumns[1].IsNullable, clientes.SafeColumns[1].Default, clientes.SafeColumns[1].Comment));
        Assert.Equal(["PRIMARY", "ix_nombre"], clientes.SafeIndexes.Select(i => i.Name).Order(StringComparer.Ordinal));
        var key = model.Table("pedidos")!.SafeForeignKeys.Single();
        // ReferencedSchema is expected to be empty when the referenced table is in the same
        // database.
        Assert.Equal(("fk_cliente", "", "clientes", ForeignKeyAction.Cascade), (key.Name, key.ReferencedSchema, key.ReferencedTable, key.OnDelete));
        var nueva = model.Table("nueva")!;
        Assert.Equal(GeneratedKind.Stored, nueva.SafeColumns[2].Generated);
        Assert.Equal("ck_dato", nueva.SafeChecks.Single().Name);
        Assert.Equal(["v_clientes", "v_resumen"], model.SafeViews.Select(v => v.Name));
        // Only the text before '(' is compared, so the type matches whether or not it is reported
        // with a width.
        Assert.Equal(["int"], model.Functions.Single().SafeParameters.Where(x => x.Mode == ParameterMode.In).Select(x => x.DataType.Split('(')[0]));
        Assert.Equal([ParameterMode.In, ParameterMode.Out], model.Procedures.Single().SafeParameters.Select(x => x.Mode));
        Assert.Equal((TriggerTiming.Before, TriggerEvent.Insert, "pedidos"), (model.SafeTriggers.Single().Timing, model.SafeTriggers.Single().Event, model.SafeTriggers.Single().Table));
        Assert.Equal(("1", "DAY"), (model.SafeEvents.Single().IntervalValue, model.SafeEvents.Single().IntervalField));
        Assert.Equal(5, model.SafeSequences.Single().StartValue);
        Assert.Contains(model.Accounts, user => user.Account.User == TestServer.Setting("USER"));
        Assert.NotEmpty(progress);

        // Excluding v_* removes both views. With no grant scope passed, the read is expected to
        // return no users.
        SchemaModel filtered = await new SchemaReader().ReadAsync(session, database, ObjectFilterSet.Excluding("v_*"));
        Assert.Empty(filtered.SafeViews);
        Assert.Empty(filtered.SafeUsers);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_planned_script_applied_to_the_target_leaves_no_difference(bool recreate)
    {
        await using var server = new TestServer();
        // Identical on both sides, so the comparison sees an object that needs no sync and must
        // still be equal after the script runs.
        const string unchangedTrigger = "CREATE TRIGGER tr_clientes BEFORE UPDATE ON clientes FOR EACH ROW SET NEW.id = NEW.id";
        var source = await server.CreateDatabaseAsync("origen", [.. Source, unchangedTrigger]);
        var target = await server.CreateDatabaseAsync("destino", [.. Target, unchangedTrigger]);
        // The theory runs the same check once with ALTER-based table changes and once with tables
        // recreated.
        var options = SchemaCompareOptions.Default with { RecreateTablesInsteadOfAltering = recreate };
        var reader = new SchemaReader();
        await using var sourceSession = await server.Factory.OpenAsync(server.Profile, source);
        await using var targetSession = await server.Factory.OpenAsync(server.Profile, target);
        var sourceModel = await reader.ReadAsync(sourceSession, source);
        var targetModel = await reader.ReadAsync(targetSession, target);

        // Names are matched with the target server's comparer, and the same comparer is reused for
        // the check after applying.
        var comparer = new SchemaComparer(options, nameComparer: targetSession.Server.NameComparer);
        var diff = comparer.Compare(sourceModel, targetModel);
        var script = new SyncPlanner(ScriptDialect.For(targetSession.Server, options), options).Plan(diff, sourceModel, targetModel);
        // Stops at the first failing step, so a failure shows up in the assertion message below
        // along with its SQL.
        var applied = await new ScriptExecutor().ExecuteAsync(targetSession, target, script, continueOnError: false, threshold: 0, progress: null);

        Assert.True(applied.Succeeded, string.Join("\n", applied.Failures.Select(f => f.Step.Sql + " → " + f.Error)));
        // Every kind listed must appear among the objects needing sync. Order() sorts by the
        // enum's values, so this list must follow that order.
        Assert.Equal(
            [DatabaseObjectKind.Table, DatabaseObjectKind.View, DatabaseObjectKind.Procedure, DatabaseObjectKind.Function, DatabaseObjectKind.Trigger, DatabaseObjectKind.Event, DatabaseObjectKind.Sequence],
            diff.SafeObjects.Where(o => o.NeedsSync).Select(o => o.Kind).Distinct().Order());
        // The target is read again after the script runs and is compared with the unchanged source
        // model.
        var after = comparer.Compare(sourceModel, await reader.ReadAsync(targetSession, target));
        Assert.False(after.HasDifferences, string.Join("\n", after.SafeObjects.Where(o => o.NeedsSync).Select(o => o.Name + ": " + o.Summary)));
    }

    [Fact]
    public async Task A_failing_step_stops_the_script_unless_asked_to_go_on_up_to_the_threshold()
    {
        await using var server = new TestServer();
        var database = await server.CreateDatabaseAsync("fallos");
        await using var session = await server.Factory.OpenAsync(server.Profile, database);
        ScriptStep Step(string sql) => new(ScriptPhase.Table, sql, sql);
        // Steps 1, 3 and 5 succeed, with the comment-only step counting as a success; steps 2 and
        // 4 fail. IF NOT EXISTS lets the same script run three times on one database.
        var script = new SyncScript(
        [
            Step("CREATE TABLE IF NOT EXISTS a (id INT)"), Step("SELECT * FROM no_existe"), Step("-- solo un comentario"),
            Step("SELECT * FROM tampoco"), Step("CREATE TABLE IF NOT EXISTS b (id INT)"),
        ]);
        var executor = new ScriptExecutor();

        // With continueOnError false the run stops at the first failure. With continueOnError
        // true, threshold 2 stops once the second failure is reached, and threshold 0 runs to the
        // end.
        var stopped = await executor.ExecuteAsync(session, database, script, continueOnError: false, threshold: 0, progress: null);
        var limited = await executor.ExecuteAsync(session, database, script, continueOnError: true, threshold: 2, progress: null);
        var all = await executor.ExecuteAsync(session, database, script, continueOnError: true, threshold: 0, progress: null);

        // Trace: stopped runs step 1 and fails at 2, giving (1, 1, step 2). limited runs 1, fails
        // 2, runs 3, fails 4 and stops before 5, giving (2, 2, step 4). all also runs 5, giving
        // (3, 2, no stop).
        Assert.Equal((1, 1, "SELECT * FROM no_existe"), (stopped.SucceededCount, stopped.Failures.Length, stopped.StoppedAt?.Sql));
        Assert.Equal((2, 2, "SELECT * FROM tampoco"), (limited.SucceededCount, limited.Failures.Length, limited.StoppedAt?.Sql));
        Assert.Equal((3, 2, null), (all.SucceededCount, all.Failures.Length, all.StoppedAt?.Sql));
        Assert.Contains("no_existe", all.Failures[0].Error);
        Assert.False(all.Succeeded);
    }
}
