/*
 * Checks the schema comparer against two fixed models that differ on purpose in nearly every
 * object kind. The tests cover that each kind of difference is found, that both sides' DDL is
 * carried, which type changes count as destructive, that objects the target server cannot hold are
 * flagged, and that ignore options and the object filter hide what they should. Most tests compare
 * Source with Target through Compare and pick one result with Find.
 */
using PellaRix.Core.Catalog;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using static PellaRix.Schema.Tests.Models;

namespace PellaRix.Schema.Tests;

public sealed class SchemaComparerTests
{
    /// <summary>
    /// Source is the desired side. It alone has table solo_origen, column alta, index ix_nombre,
    /// the foreign key on pedidos, the trigger and the sequence, and its user holds SELECT and
    /// INSERT.
    /// </summary>
    private static readonly SchemaModel Source = Model("ventas", MariaDb,
        Table("clientes", Column("nombre", 2, "varchar(50)"), Column("alta", 3, "date")) with
        {
            Indexes = [Primary("id"), Index("ix_nombre", "nombre"), new IndexDef("ix_mayus", Columns: [new IndexColumn(null, 1, Expression: "upper(`nombre`)")])],
            Checks = [new CheckDef("ck_nombre", "`nombre` <> ''")],
        },
        Table("pedidos", Column("cliente", 2)) with { ForeignKeys = [Key("fk_cliente", "cliente", "clientes")] },
        Table("solo_origen")) with
    {
        Views = [new ViewDef("v_clientes", "select `id` from `clientes`")],
        Routines = [new RoutineDef("total", RoutineKind.Function, "RETURN 1", "int")],
        Triggers = [new TriggerDef("tr_alta", "clientes", TriggerTiming.Before, TriggerEvent.Insert, "SET NEW.alta = CURDATE()")],
        Events = [new EventDef("ev_limpia", "DELETE FROM pedidos", "1", "DAY")],
        Sequences = [new SequenceDef("sq_pedido")],
        Users = [new UserDef(new AccountName("app", "%"), Grants: [new PrivilegeGrant(GrantScope.Database, ["SELECT", "INSERT"], "ventas")])],
    };

    /// <summary>
    /// Target alone has table solo_destino and the nullable column baja. It holds nombre as the
    /// wider varchar(100), and differs from Source in the expression index, check text, view,
    /// function body, event interval and grants.
    /// </summary>
    private static readonly SchemaModel Target = Model("ventas", MariaDb,
        Table("clientes", Column("nombre", 2, "varchar(100)"), Column("baja", 3, "date", nullable: true)) with
        {
            Indexes = [Primary("id"), new IndexDef("ix_mayus", Columns: [new IndexColumn(null, 1, Expression: "lower(`nombre`)")])],
            Checks = [new CheckDef("ck_nombre", "`nombre` <> 'x'")],
        },
        Table("pedidos", Column("cliente", 2)),
        Table("solo_destino")) with
    {
        Views = [new ViewDef("v_clientes", "select `id`, `nombre` from `clientes`")],
        Routines = [new RoutineDef("total", RoutineKind.Function, "RETURN 2", "int")],
        Events = [new EventDef("ev_limpia", "DELETE FROM pedidos", "1", "HOUR")],
        Users = [new UserDef(new AccountName("app", "%"), Grants: [new PrivilegeGrant(GrantScope.Database, ["SELECT"], "ventas")])],
    };

    /// <summary>
    /// Source is always the left side; passing target replaces only the right one.
    /// </summary>
    private static SchemaDiff Compare(SchemaCompareOptions options, SchemaModel? target = null) =>
        new SchemaComparer(options).Compare(Source, target ?? Target);

    /// <summary>
    /// Single throws when no object or more than one matches kind and name, so each lookup also
    /// asserts that the match is unique.
    /// </summary>
    private static ObjectDiff Find(SchemaDiff diff, DatabaseObjectKind kind, string name) =>
        diff.SafeObjects.Single(item => item.Kind == kind && item.Name == name);

    [Fact]
    public void Every_kind_of_difference_is_found()
    {
        // Default leaves grants ignored, as the ignore-options test shows, so they are turned on
        // here to get the delta on the app account.
        SchemaDiff diff = Compare(SchemaCompareOptions.Default with { IgnoreGrants = false });

        Assert.Equal(DiffState.OnlyInSource, Find(diff, DatabaseObjectKind.Table, "solo_origen").State);
        Assert.Equal(DiffState.OnlyInTarget, Find(diff, DatabaseObjectKind.Table, "solo_destino").State);
        var clientes = Find(diff, DatabaseObjectKind.Table, "clientes").SafeDeltas;
        Assert.Contains(clientes, d => d is { Category: "Columna", Name: "alta", Kind: DeltaKind.Added });
        // baja exists only in the target, so bringing the target to the source drops it, which is
        // why the removal is destructive.
        Assert.Contains(clientes, d => d is { Category: "Columna", Name: "baja", Kind: DeltaKind.Removed, IsDestructive: true });
        // varchar(100) in the target becomes varchar(50) from the source, a shrink, hence
        // destructive.
        Assert.Contains(clientes, d => d is { Category: "Columna", Name: "nombre", Property: "tipo", IsDestructive: true });
        Assert.Contains(clientes, d => d is { Category: "Índice", Name: "ix_nombre", Kind: DeltaKind.Added });
        // Both ix_mayus indexes have a null column name and differ only in their expression, upper
        // against lower.
        Assert.Contains(clientes, d => d is { Category: "Índice", Name: "ix_mayus", Kind: DeltaKind.Changed });
        Assert.Contains(clientes, d => d is { Category: "Restricción CHECK", Kind: DeltaKind.Changed });
        Assert.Contains(Find(diff, DatabaseObjectKind.Table, "pedidos").SafeDeltas, d => d is { Category: "Clave ajena", Kind: DeltaKind.Added });
        Assert.Equal(DiffState.Different, Find(diff, DatabaseObjectKind.View, "v_clientes").State);
        Assert.Equal(DiffState.Different, Find(diff, DatabaseObjectKind.Function, "total").State);
        Assert.Equal(DiffState.OnlyInSource, Find(diff, DatabaseObjectKind.Trigger, "tr_alta").State);
        Assert.Equal(DiffState.Different, Find(diff, DatabaseObjectKind.Event, "ev_limpia").State);
        Assert.Equal(DiffState.OnlyInSource, Find(diff, DatabaseObjectKind.Sequence, "sq_pedido").State);
        // Accounts are named as user@host, so the app account on host % is found as app@%.
        Assert.Contains(Find(diff, DatabaseObjectKind.User, "app@%").SafeDeltas, d => d is { Category: "Permiso", Property: "privilegios" });
        Assert.Equal(1, diff.ExitCode);
    }

    [Fact]
    public void Each_object_carries_its_definition_from_each_side()
    {
        SchemaDiff diff = Compare(SchemaCompareOptions.Default);

        var clientes = Find(diff, DatabaseObjectKind.Table, "clientes");
        Assert.Contains("`alta` date", clientes.SourceDdl);
        Assert.Contains("`baja` date", clientes.TargetDdl);
        var soloOrigen = Find(diff, DatabaseObjectKind.Table, "solo_origen");
        Assert.StartsWith("CREATE TABLE `solo_origen`", soloOrigen.SourceDdl);
        // An object missing on one side gets an empty string as its DDL there.
        Assert.Equal(string.Empty, soloOrigen.TargetDdl);
    }

    [Fact]
    public void Widening_a_column_is_not_destructive()
    {
        // Shrinking the target's nombre to varchar(20) turns the source's varchar(50) into a
        // widening; every other table of the target stays as it is.
        var wider = Target with { Tables = [.. Target.SafeTables.Select(t => t.Name == "clientes" ? t with { Columns = [Column("id", 1), Column("nombre", 2, "varchar(20)")] } : t)] };

        var delta = Find(Compare(SchemaCompareOptions.Default, wider), DatabaseObjectKind.Table, "clientes").SafeDeltas.Single(d => d.Property == "tipo");

        Assert.False(delta.IsDestructive);
    }

    /// <summary>
    /// Each row gives the target type first. decimal(10,2) to (10,4) keeps 10 digits but drops
    /// integer digits from 8 to 6; char(100) to varchar(10) shortens under another base type; int
    /// to int unsigned loses negatives.
    /// </summary>
    [Theory]
    [InlineData("decimal(10,2)", "decimal(10,4)")]
    [InlineData("char(100)", "varchar(10)")]
    [InlineData("int", "int unsigned")]
    public void Fewer_integer_digits_a_shorter_length_of_another_type_or_a_lost_sign_is_destructive(string targetType, string sourceType)
    {
        // Only column c differs, so exactly one object with exactly one delta is expected.
        var diff = new SchemaComparer().Compare(Model("a", MariaDb, Table("t", Column("c", 2, sourceType))), Model("a", MariaDb, Table("t", Column("c", 2, targetType))));

        Assert.True(diff.SafeObjects.Single().SafeDeltas.Single().IsDestructive);
    }

    [Fact]
    public void A_sequence_for_a_server_without_sequences_is_incompatible()
    {
        // Only the target's server changes, to MySQL, which the dialect tests show has no
        // sequences.
        SchemaDiff diff = Compare(SchemaCompareOptions.Default, Target with { Server = MySql });

        Assert.True(Find(diff, DatabaseObjectKind.Sequence, "sq_pedido").IsIncompatible);
    }

    [Fact]
    public void The_ignore_options_hide_what_they_promise()
    {
        // Left and right also differ in model name, server kind, int(11) against int and the
        // numbering of the generated foreign key names, and only left has a user.
        var left = Model("a", MariaDb, Table("t", Column("c", 2, "int(11)")) with
        {
            Comment = "uno", Collation = "utf8_general_ci", Engine = "InnoDB",
            ForeignKeys = [Key("t_ibfk_1", "c", "u")],
        }) with { Users = [new UserDef(new AccountName("x"))] };
        var right = Model("b", MySql, Table("t", Column("c", 2, "int")) with
        {
            Comment = "dos", Collation = "utf8mb3_general_ci", Engine = "Aria",
            ForeignKeys = [Key("t_ibfk_7", "c", "u")],
        });
        var options = SchemaCompareOptions.Default with { IgnoreComments = true, IgnoreTableEngine = true };

        // Everything must be hidden here. Comment and engine are hidden by the two options, the
        // user by the default grant setting and the collation pair by the default collation
        // mapping. int(11) against int and the key numbers 1 and 7 must also count as equal.
        Assert.False(new SchemaComparer(options).Compare(left, right).HasDifferences);
        // Turning each option back off on its own must bring a difference back, so each one is
        // shown to hide its own part.
        Assert.True(new SchemaComparer(options with { IgnoreComments = false }).Compare(left, right).HasDifferences);
        Assert.True(new SchemaComparer(options with { IgnoreGrants = false }).Compare(left, right).HasDifferences);
        Assert.True(new SchemaComparer(options with { MapEquivalentCollations = false }).Compare(left, right).HasDifferences);
    }

    [Fact]
    public void The_project_filter_leaves_objects_out()
    {
        // The wildcard excludes tables named solo_*, so both solo_origen and solo_destino leave
        // the result.
        var diff = new SchemaComparer(filter: ObjectFilterSet.Excluding("solo_*", DatabaseObjectKind.Table)).Compare(Source, Target);

        Assert.DoesNotContain(diff.SafeObjects, item => item.Name.StartsWith("solo_", StringComparison.Ordinal));
    }
}
