using System.Collections.Immutable;
using PellaRix.Core.Data;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Core.Sql;
using PellaRix.Data;
using PellaRix.Data.Tests;

namespace PellaRix.DataCompare.Tests;

public sealed class DataComparerTests
{
    /// <summary>
    /// medidas has a FLOAT key holding 1e30, which is beyond decimal range.
    /// </summary>
    private static readonly string[] Tables =
    [
        "CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(20), saldo DECIMAL(10,2), actualizado DATETIME)",
        "CREATE TABLE clientes_texto (id VARCHAR(10) PRIMARY KEY, nombre VARCHAR(20), saldo DECIMAL(10,2), actualizado DATETIME)",
        "CREATE TABLE sin_llave (a INT, b INT)",
        "CREATE TABLE medidas (valor FLOAT PRIMARY KEY)",
        "INSERT INTO medidas VALUES (5), (1e30)",
    ];

    private static string[] Rows(string table, IEnumerable<int> ids, Func<int, string> name) =>
        [.. ids.Select(id => $"INSERT INTO {table} VALUES ('{id}', '{name(id)}', {id}.50, '2024-01-{1 + id % 28:00} 10:00:00')")];

    private static async Task<(string Source, string Target)> CreateAsync(TestServer server)
    {
        // Four rows renamed in the target, so Different is 4 on both tables.
        static string Changed(int id) => id is 4 or 11 or 17 or 28 ? "cambiado" : "nombre " + id;
        var source = await server.CreateDatabaseAsync("datos_origen",
            [.. Tables, .. Rows("clientes", Enumerable.Range(1, 30), id => "nombre " + id), .. Rows("clientes_texto", Enumerable.Range(1, 30), id => "nombre " + id),
             "INSERT INTO sin_llave VALUES (1, 1), (2, 2)"]);
        // Target keeps 1–32 without 3, 12 and 13: three rows only in source, 31 and 32 only in
        // target. Equal is 30 − 3 − 4 = 23.
        var kept = Enumerable.Range(1, 32).Where(id => id is not (3 or 12 or 13));
        var target = await server.CreateDatabaseAsync("datos_destino",
            [.. Tables, .. Rows("clientes", kept, Changed), .. Rows("clientes_texto", kept, Changed), "INSERT INTO sin_llave VALUES (1, 5)"]);
        return (source, target);
    }

    private static async Task<DataCompareResult> CompareAsync(TestServer server, string source, string target, DataCompareOptions options, DataScriptWriter? writer = null)
    {
        await using var sourceSession = await server.Factory.OpenAsync(server.Profile, source);
        await using var targetSession = await server.Factory.OpenAsync(server.Profile, target);
        var reader = new SchemaReader();
        return await new DataComparer(options).CompareAsync(sourceSession.Connection, targetSession.Connection, source, target,
            await reader.ReadAsync(sourceSession, source), await reader.ReadAsync(targetSession, target), writer);
    }

    [Fact]
    public async Task Inserted_updated_and_deleted_rows_are_counted_and_the_data_script_evens_them_out()
    {
        await using var server = new TestServer();
        var (source, target) = await CreateAsync(server);
        // Blocks of 5 on the INT key. Keys 6–10 and 21–25 are identical on both sides, so their
        // blocks match and those rows are not read. clientes_texto has a text key and is read row
        // by row.
        var options = DataCompareOptions.Default with { HashBlockSize = 5 };

        var script = new StringWriter();
        DataCompareResult result;
        await using (var writer = new DataScriptWriter(script, target, options))
        {
            await writer.WriteHeaderAsync(source);
            result = await CompareAsync(server, source, target, options, writer);
            await writer.WriteFooterAsync();
        }

        // The block and row paths must reach the same difference counts; they differ only in how
        // many equal rows get read.
        var byBlocks = result.SafeTables.Single(t => t.SourceTable == "clientes");
        var byRows = result.SafeTables.Single(t => t.SourceTable == "clientes_texto");
        Assert.Equal((4L, 3L, 2L), (byBlocks.Different, byBlocks.OnlyInSource, byBlocks.OnlyInTarget));
        Assert.Equal((byRows.Different, byRows.OnlyInSource, byRows.OnlyInTarget), (byBlocks.Different, byBlocks.OnlyInSource, byBlocks.OnlyInTarget));
        Assert.Equal(23, byRows.Equal);
        Assert.True(byBlocks.Equal < byRows.Equal, "los bloques iguales no se leen fila a fila");
        var update = byBlocks.SafeSamples.First(sample => sample.State == RowState.Different);
        Assert.Equal("nombre", update.SafeCells.Single().Column);
        Assert.Contains(byBlocks.SafeSamples, sample => sample.State == RowState.OnlyInSource && sample.KeyDisplay == "3");
        // sin_llave has no key, so it is skipped and nothing in it is compared.
        Assert.Contains("sin_llave", result.Skipped.Single().SourceTable);
        Assert.NotEmpty(result.Skipped.Single().Skipped);
        Assert.Equal(1, result.ExitCode);

        await using (var session = await server.Factory.OpenAsync(server.Profile, target))
        {
            // Applying the script to the target and comparing again must find nothing left.
            var steps = SqlStatementSplitter.Split(script.ToString()).Where(s => !s.IsEmpty)
                .Select(s => new ScriptStep(ScriptPhase.Data, "datos", s.Text)).ToImmutableArray();
            var applied = await new ScriptExecutor().ExecuteAsync(session, target, new SyncScript(steps), false, 0, null);
            Assert.True(applied.Succeeded, string.Join("\n", applied.Failures.Select(f => f.Error)));
        }

        var after = await CompareAsync(server, source, target, options);
        Assert.False(after.HasDifferences);
    }

    [Fact]
    public async Task A_chosen_key_and_an_excluded_column_class_are_honoured()
    {
        await using var server = new TestServer();
        var (source, target) = await CreateAsync(server);
        // Only a timestamp changes, and Timestamps are excluded, so clientes still shows exactly 4
        // differences.
        await server.ExecuteAsync(target, "UPDATE clientes SET actualizado = '2030-01-01' WHERE id = 1");
        // With a = 1 as the key: b is 1 against 5, so one row differs; a = 2 is only in source;
        // nothing is equal.
        var options = DataCompareOptions.Default with
        {
            ExcludedColumnClasses = ColumnClasses.Timestamps,
            Tables = [new TableCompareSettings("sin_llave", KeyColumns: ["a"])],
        };

        var result = await CompareAsync(server, source, target, options);

        var keyed = result.SafeTables.Single(t => t.SourceTable == "sin_llave");
        Assert.False(keyed.WasSkipped);
        Assert.Equal((0L, 1L, 1L), (keyed.Equal, keyed.Different, keyed.OnlyInSource));
        Assert.Equal(4, result.SafeTables.Single(t => t.SourceTable == "clientes").Different);
    }

    [Fact]
    public async Task A_column_and_the_key_renamed_in_the_target_are_read_under_each_side_s_name()
    {
        await using var server = new TestServer();
        var (source, target) = await CreateAsync(server);
        // Both the key and a column are renamed; the mappings below pair them by name.
        await server.ExecuteAsync(target, "ALTER TABLE clientes CHANGE id codigo INT, CHANGE nombre nombre_cliente VARCHAR(20)");
        var options = DataCompareOptions.Default with
        {
            HashBlockSize = 5,
            Tables = [new TableCompareSettings("clientes", ColumnMappings: [new ColumnMapping("id", "codigo"), new ColumnMapping("nombre", "nombre_cliente")])],
        };

        var script = new StringWriter();
        DataCompareResult result;
        await using (var writer = new DataScriptWriter(script, target, options))
        {
            result = await CompareAsync(server, source, target, options, writer);
        }

        var clientes = result.SafeTables.Single(t => t.SourceTable == "clientes");
        Assert.Equal((4L, 3L, 2L), (clientes.Different, clientes.OnlyInSource, clientes.OnlyInTarget));
        // The update is written with target names for both the SET column and the key.
        Assert.Contains("SET `nombre_cliente` = 'nombre 4' WHERE `codigo` = 4;", script.ToString());
    }

    [Fact]
    public async Task The_data_script_writes_a_time_in_hours_and_promises_no_rollback_that_disable_keys_breaks()
    {
        var script = new StringWriter();
        await using (var writer = new DataScriptWriter(script, "d", DataCompareOptions.Default with { DisableKeys = true }))
        {
            await writer.WriteHeaderAsync("o");
        }

        // With DisableKeys, the header must leave out the line saying nothing gets applied.
        Assert.DoesNotContain("no se aplica nada", script.ToString());
        // 1 day 1 hour 500 ms is written as 25 hours, since the day goes into the hours; −90
        // minutes becomes '-1:30:00.000000'.
        Assert.Equal("'25:00:00.500000'", SqlLiteral.For(new TimeSpan(1, 1, 0, 0, 500)));
        Assert.Equal("'-1:30:00.000000'", SqlLiteral.For(TimeSpan.FromMinutes(-90)));
    }
}
