/*
 * Runs each report writer and ReportFile on small fixed inputs and checks substrings of the HTML
 * they produce. The Write helper captures each report in a StringWriter, so no file is involved
 * except in the last test. The shared Schema fixture holds markup characters in a table name, a
 * comment, a default and a view definition, which lets the tests check the escaping done through
 * HtmlReport.Escape. The comparison tests render one input at the Summary, List and Full detail
 * levels and check which sections each level adds or leaves out.
 */
using PellaRix.Core.Catalog;
using PellaRix.Core.Connections;
using PellaRix.Core.Data;
using PellaRix.Core.Schema;
using PellaRix.Core.Skins;

namespace PellaRix.Reports.Tests;

public sealed class ReportTests
{
    /// <summary>
    /// Used for both sides of the schema diff. The comparison test derives the target server from
    /// it with a with-expression that changes only the engine and version text, so the two engines
    /// differ.
    /// </summary>
    private static readonly ServerInfo Server = new(EngineKind.MariaDb, "10.11.6-MariaDB", "utf8mb4_general_ci");

    /// <summary>
    /// Each risky value has a known escaped form the tests look for: "clientes&lt;b&gt;" becomes
    /// clientes&amp;lt;b&amp;gt;, "&amp;" becomes &amp;amp;, the default '&lt;x&gt;' becomes
    /// &amp;#39;&amp;lt;x&amp;gt;&amp;#39;, and "1 &lt; 2" becomes 1 &amp;lt; 2. The single
    /// sequence is what the view test counts.
    /// </summary>
    private static readonly SchemaModel Schema = new("ventas", Server, "utf8mb4", "utf8mb4_general_ci",
        Tables: [new TableDef("clientes<b>", Comment: "Clientes & proveedores", Columns: [new ColumnDef("id", 1, "int", "int", false), new ColumnDef("nombre", 2, "varchar(20)", "varchar", Default: "'<x>'")])],
        Views: [new ViewDef("v_activos", "select `id` from `clientes` where 1 < 2")],
        Sequences: [new SequenceDef("sq")]);

    /// <summary>
    /// The writer is awaited to completion before ToString, so the returned text holds the whole
    /// report, foot included.
    /// </summary>
    private static async Task<string> Write(Func<StringWriter, Task> write)
    {
        var writer = new StringWriter();
        await write(writer);
        return writer.ToString();
    }

    [Fact]
    public async Task The_documentation_lists_every_object_and_escapes_what_it_prints()
    {
        // Renders with the "claro" skin so that one of that skin's colours can be found in the
        // generated stylesheet.
        string html = await Write(w => SchemaDocumentationReport.WriteAsync(Schema, w, new ReportOptions(SkinCatalog.ById("claro"))));

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("clientes&lt;b&gt;", html);
        Assert.DoesNotContain("clientes<b>", html);
        Assert.Contains("Clientes &amp; proveedores", html);
        Assert.Contains("v_activos", html);
        Assert.Contains("MariaDB 10.11.6", html);
        // WriteHeadAsync writes each skin colour with ToString into the CSS, so the Background
        // token's text must appear verbatim.
        Assert.Contains(SkinCatalog.ById("claro")[SkinToken.Background].ToString(), html);
        // Line endings are normalised because WriteLineAsync ends "</html>" with the writer's own
        // newline, which is "\r\n" on Windows.
        Assert.EndsWith("</html>\n", html.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task The_schema_view_shows_the_selected_object_columns_or_definition()
    {
        // The same schema is rendered three ways: with a table selected, with a view selected, and
        // with a name that is not in the schema.
        string table = await Write(w => SchemaViewReport.WriteAsync(Schema, w, "clientes<b>"));
        string view = await Write(w => SchemaViewReport.WriteAsync(Schema, w, "v_activos"));
        string missing = await Write(w => SchemaViewReport.WriteAsync(Schema, w, "no_existe"));

        Assert.Contains("<td class=\"mono\">nombre</td>", table);
        Assert.Contains("&#39;&lt;x&gt;&#39;", table);
        Assert.Contains("where 1 &lt; 2", view);
        Assert.Contains("Secuencias (1)", view);
        // An unknown name is expected to produce a message in the page rather than an exception.
        Assert.Contains("El objeto no está en este esquema.", missing);
    }

    [Fact]
    public async Task The_schema_comparison_counts_states_and_warns_at_its_detail_level()
    {
        // Three objects cover the states: a changed table with one destructive removed column and
        // two definitions, a sequence only in the source with an incompatibility note, and an
        // unchanged view.
        var diff = new SchemaDiff("origen", "destino", Server, Server with { Engine = EngineKind.MySql, VersionText = "8.0.36" },
        [
            new ObjectDiff(DatabaseObjectKind.Table, "clientes", DiffState.Different, [new PropertyDelta(DeltaKind.Removed, "Columna", "baja", IsDestructive: true)], "CREATE TABLE a", "CREATE TABLE b"),
            new ObjectDiff(DatabaseObjectKind.Sequence, "sq", DiffState.OnlyInSource, Incompatibility: "Las secuencias solo existen en MariaDB."),
            new ObjectDiff(DatabaseObjectKind.View, "v", DiffState.Equal),
        ]);

        // One diff at three detail levels, so the assertions below can tell what each level adds.
        string summary = await Write(w => SchemaCompareReport.WriteAsync(diff, w, new ReportOptions(Detail: ReportDetail.Summary)));
        string list = await Write(w => SchemaCompareReport.WriteAsync(diff, w, new ReportOptions(Detail: ReportDetail.List)));
        string full = await Write(w => SchemaCompareReport.WriteAsync(diff, w, new ReportOptions(Detail: ReportDetail.Full)));

        Assert.Contains("Motores distintos", summary);
        // Only "clientes" carries a destructive delta and only "sq" carries an incompatibility
        // note, so both counts are 1.
        Assert.Contains("1 objeto(s) con cambios que pueden perder datos", summary);
        Assert.Contains("1 objeto(s) no compatibles", summary);
        Assert.DoesNotContain("<h2>Objetos</h2>", summary);
        Assert.Contains("<td class=\"mono\">clientes</td>", list);
        // List shows one row per object but not the property deltas; those appear only in Full.
        Assert.DoesNotContain("Columna «baja» solo está en el destino", list);
        Assert.Contains("<h2>Objetos</h2>", full);
        // The test expects a Removed delta to be worded as present only in the target, followed by
        // the destructive mark.
        Assert.Contains("Columna «baja» solo está en el destino <strong>(puede perder datos)</strong>", full);
        Assert.Contains("Definiciones de clientes", full);
        Assert.Contains("class=\"estado-origen\"", full);
    }

    [Fact]
    public async Task The_data_comparison_gives_each_table_its_counts_and_samples_by_level()
    {
        // The first table has key column "id", four counts and one differing row with an
        // angle-bracketed new value; the second has no key columns and a Skipped reason instead of
        // counts.
        var data = new DataCompareResult(
        [
            new TableCompareResult("clientes", "clientes", ["id"], 10, 2, 1, 0,
                [new RowDifference(RowState.Different, [7], [new CellDifference("nombre", "Ana", "Ana <María>")])]),
            new TableCompareResult("sin_llave", "sin_llave", [], Skipped: "La tabla no tiene llave."),
        ], TimeSpan.FromSeconds(1));

        string list = await Write(w => DataCompareReport.WriteAsync(data, w, "origen", "destino", new ReportOptions(Detail: ReportDetail.List)));
        string full = await Write(w => DataCompareReport.WriteAsync(data, w, "origen", "destino", new ReportOptions(Detail: ReportDetail.Full)));

        // The value 2 is expected in a numeric cell carrying the different-state class.
        Assert.Contains("<td class=\"num estado-diferente\">2</td>", list);
        Assert.Contains("Omitida: La tabla no tiene llave.", list);
        // Sample rows are left out at List level, so the name "Ana" must not appear anywhere in
        // that output.
        Assert.DoesNotContain("Ana", list);
        // At Full level a changed cell is shown as old value, arrow, new value, with the new value
        // escaped.
        Assert.Contains("Ana → Ana &lt;María&gt;", full);
    }

    [Fact]
    public async Task A_report_file_is_written_in_its_folder_and_its_full_path_returned()
    {
        // A Guid in "n" format (32 hex digits, no hyphens) gives each run its own folder under the
        // temp path.
        string folder = Path.Combine(Path.GetTempPath(), "pellarix-" + Guid.NewGuid().ToString("n"));
        try
        {
            // The "sub" folder does not exist yet, so this also checks that ReportFile creates
            // missing folders; the report uses its default options.
            string saved = await ReportFile.WriteAsync(Path.Combine(folder, "sub", "r.html"), w => SchemaDocumentationReport.WriteAsync(Schema, w));

            // GetTempPath is already absolute, so GetFullPath leaves the combined path unchanged
            // and the two strings compare equal.
            Assert.Equal(Path.Combine(folder, "sub", "r.html"), saved);
            Assert.Contains("clientes&lt;b&gt;", await File.ReadAllTextAsync(saved));
        }
        finally
        {
            // Runs even when an assertion fails, removing the folder together with the subfolder
            // and report.
            Directory.Delete(folder, recursive: true);
        }
    }
}
