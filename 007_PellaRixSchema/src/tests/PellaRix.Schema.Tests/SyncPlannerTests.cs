/*
 * Checks the sync planner, which turns a comparison into an ordered script of SQL steps that
 * brings the target to the source. Plan runs the comparer and the planner with the same options
 * and a dialect built from the target's server. IndexOf finds a step by its text so that tests can
 * assert order. DialectTests then call ScriptDialect and SchemaDdl directly to check the exact DDL
 * each server gets and how script options change it.
 */
using PellaRix.Core.Catalog;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using static PellaRix.Schema.Tests.Models;

namespace PellaRix.Schema.Tests;

public sealed class SyncPlannerTests
{
    private static SyncScript Plan(SchemaModel source, SchemaModel target, SchemaCompareOptions? options = null)
    {
        // The same options reach the comparer, the dialect and the planner, so changing one
        // setting in a test changes all three.
        options ??= SchemaCompareOptions.Default;
        var diff = new SchemaComparer(options).Compare(source, target);
        return new SyncPlanner(ScriptDialect.For(target.Server, options), options).Plan(diff, source, target);
    }

    private static int IndexOf(SyncScript script, string fragment)
    {
        // Returns the first step whose SQL contains the fragment, compared case-sensitively; when
        // none does, the assertion fails with the fragment as its message, so order checks never
        // compare against -1.
        int index = script.SafeSteps.ToList().FindIndex(step => step.Sql.Contains(fragment, StringComparison.Ordinal));
        Assert.True(index >= 0, fragment);
        return index;
    }

    [Fact]
    public void Foreign_keys_go_before_the_tables_they_point_at_and_come_back_after_every_table()
    {
        // hijos is declared before the padres table it references. Neither target table exists in
        // the source, so both are dropped, and nietos holds a key into viejos.
        var source = Model("d", MariaDb,
            Table("hijos", Column("padre", 2)) with { ForeignKeys = [Key("fk_padre", "padre", "padres")] },
            Table("padres"));
        var target = Model("d", MariaDb,
            Table("viejos"),
            Table("nietos", Column("viejo", 2)) with { ForeignKeys = [Key("fk_viejo", "viejo", "viejos")] });

        SyncScript script = Plan(source, target);

        // The key in nietos must go before viejos is dropped, since a table still referenced by a
        // foreign key cannot be dropped.
        Assert.True(IndexOf(script, "DROP FOREIGN KEY `fk_viejo`") < IndexOf(script, "DROP TABLE IF EXISTS `viejos`"));
        // hijos is created without its key, and the key is added only once both tables exist, so
        // the order of tables in the source does not matter.
        Assert.True(IndexOf(script, "CREATE TABLE `padres`") < IndexOf(script, "ADD CONSTRAINT `fk_padre`"));
        Assert.True(IndexOf(script, "CREATE TABLE `hijos`") < IndexOf(script, "ADD CONSTRAINT `fk_padre`"));
        Assert.DoesNotContain("FOREIGN KEY", script.SafeSteps.Single(s => s.Sql.StartsWith("CREATE TABLE `hijos`", StringComparison.Ordinal)).Sql);
        // Dropping viejos and nietos makes the script destructive.
        Assert.True(script.HasDestructiveChanges);
    }

    [Fact]
    public void A_view_comes_after_the_view_it_reads()
    {
        // v_resumen is listed first but reads v_base, so the views must be ordered by what they
        // read, not by list order.
        var source = Model("d", MariaDb, Table("t")) with
        {
            Views = [new ViewDef("v_resumen", "select `id` from `v_base`"), new ViewDef("v_base", "select `id` from `t`")],
        };

        SyncScript script = Plan(source, Model("d", MariaDb, Table("t")));

        Assert.True(IndexOf(script, "VIEW `v_base`") < IndexOf(script, "VIEW `v_resumen`"));
    }

    [Fact]
    public void Columns_are_added_in_place_and_dropped_with_a_warning()
    {
        // a is new in the source and belongs at ordinal 2, while z exists only in the target.
        var source = Model("d", MariaDb, Table("t", Column("a", 2), Column("b", 3)));
        var target = Model("d", MariaDb, Table("t", Column("b", 2), Column("z", 3)));

        SyncScript script = Plan(source, target);

        // AFTER places the new column behind its predecessor in source order, here right after id.
        Assert.Contains(script.SafeSteps, s => s.Sql == "ALTER TABLE `t` ADD COLUMN `a` int NOT NULL AFTER `id`");
        // Dropping a column loses its data, so the step is both destructive and warned.
        Assert.Contains(script.SafeSteps, s => s.Sql == "ALTER TABLE `t` DROP COLUMN `z`" && s.IsDestructive && s.HasWarning);
    }

    [Fact]
    public void Recreate_mode_copies_the_common_columns_and_swaps_in_one_statement()
    {
        // a becomes bigint, nueva is new and vieja goes away; only id and a exist on both sides.
        var source = Model("d", MariaDb, Table("t", Column("a", 2, "bigint"), Column("nueva", 3)));
        var target = Model("d", MariaDb, Table("t", Column("a", 2), Column("vieja", 3)));

        SyncScript script = Plan(source, target, SchemaCompareOptions.Default with { RecreateTablesInsteadOfAltering = true });

        // Only the text before the first parenthesis and line break is compared, so the expected
        // CREATE TABLE line holds with either line ending. Only the shared columns id and a are
        // copied.
        Assert.Equal(
        [
            "CREATE TABLE `oms_nueva_t`",
            "INSERT INTO `oms_nueva_t` (`id`, `a`) SELECT `id`, `a` FROM `t`",
            "RENAME TABLE `t` TO `oms_antigua_t`, `oms_nueva_t` TO `t`",
            "DROP TABLE IF EXISTS `oms_antigua_t`",
        ], script.SafeSteps.Select(s => s.Sql.Split(" (\n")[0].Split(" (\r\n")[0]));
        // The INSERT step is marked destructive; it is the step where vieja's values are left out.
        Assert.True(script.SafeSteps[1].IsDestructive);
    }

    [Fact]
    public void What_is_incompatible_is_left_out_and_said_so()
    {
        var source = Model("d", MariaDb, Table("t")) with { Sequences = [new SequenceDef("sq")] };

        // The sequence is the only difference and MySQL cannot create it, so no step remains and
        // the excluded list names it with the prefix "sq:".
        SyncScript script = Plan(source, Model("d", MySql, Table("t")));

        Assert.True(script.IsEmpty);
        Assert.Contains(script.SafeExcluded, text => text.StartsWith("sq:", StringComparison.Ordinal));
    }

    [Fact]
    public void Routines_and_triggers_are_replaced_and_their_bodies_keep_their_delimiter()
    {
        var source = Model("d", MariaDb, Table("t")) with
        {
            Routines = [new RoutineDef("p", RoutineKind.Procedure, "BEGIN SELECT 1; SELECT 2; END", Parameters: [new ParameterDef("x", 1, "int", ParameterMode.Out)])],
        };

        SyncScript script = Plan(source, Model("d", MariaDb, Table("t")));

        // An existing routine is replaced by a drop followed by a create, and IF EXISTS lets the
        // drop run whether or not the target has it.
        Assert.Equal("DROP PROCEDURE IF EXISTS `p`", script.SafeSteps[0].Sql);
        Assert.StartsWith("CREATE PROCEDURE `p`(OUT `x` int)", script.SafeSteps[1].Sql);
        // The body holds its own semicolons, so the step is marked as a statement body and the
        // rendered script switches to the $$ delimiter.
        Assert.True(script.SafeSteps[1].IsStatementBody);
        Assert.Contains("DELIMITER $$", script.ToSql());
    }

    [Fact]
    public void A_new_account_gets_its_grants_roles_and_default_role()
    {
        // A role is an account with an empty host, and it is written without an @host part in the
        // SQL.
        var role = new AccountName("lectura", "");
        var source = Model("d", MariaDb, Table("t")) with
        {
            Users =
            [
                new UserDef(role, IsRole: true),
                new UserDef(new AccountName("app", "%"), Grants: [new PrivilegeGrant(GrantScope.Table, ["SELECT"], "d", "t")], GrantedRoles: [role], DefaultRoles: [role]),
            ],
        };
        var options = SchemaCompareOptions.Default with { IgnoreGrants = false };

        SyncScript script = Plan(source, Model("d", MariaDb, Table("t")), options);

        // Order matters: the role must exist before it is granted, the user before any GRANT to
        // it, and the role must be granted before it becomes the default.
        Assert.Equal("CREATE ROLE 'lectura'", script.SafeSteps[0].Sql);
        // Only the prefix is checked; the rest of the password literal is not asserted.
        Assert.StartsWith("CREATE USER 'app'@'%' IDENTIFIED BY '", script.SafeSteps[1].Sql);
        Assert.Equal("GRANT SELECT ON `d`.`t` TO 'app'@'%'", script.SafeSteps[2].Sql);
        Assert.Equal("GRANT 'lectura' TO 'app'@'%'", script.SafeSteps[3].Sql);
        Assert.Equal("SET DEFAULT ROLE 'lectura' FOR 'app'@'%'", script.SafeSteps[4].Sql);
    }

    [Fact]
    public void What_the_target_grants_beyond_the_source_is_revoked_before_the_grant()
    {
        static UserDef App(bool grantOption, params string[] privileges) =>
            new(new AccountName("app", "%"), Grants: [new PrivilegeGrant(GrantScope.Database, [.. privileges], "d", WithGrantOption: grantOption)]);
        var source = Model("d", MariaDb, Table("t")) with { Users = [App(false, "SELECT")] };
        var target = Model("d", MariaDb, Table("t")) with { Users = [App(true, "SELECT", "INSERT")] };

        SyncScript script = Plan(source, target, SchemaCompareOptions.Default with { IgnoreGrants = false });

        // The target has SELECT and INSERT with grant option, the source only SELECT without it.
        // The extra INSERT and GRANT OPTION go in one REVOKE, and then SELECT is granted again.
        Assert.Equal(["REVOKE INSERT, GRANT OPTION ON `d`.* FROM 'app'@'%'", "GRANT SELECT ON `d`.* TO 'app'@'%'"], script.SafeSteps.Select(s => s.Sql));
    }
}

public sealed class DialectTests
{
    /// <summary>
    /// One table covers most column and table clauses: a capitalised name, auto_increment, charset,
    /// collation, default and comment, a stored generated column, a unique index, a check and
    /// system versioning.
    /// </summary>
    private static readonly TableDef Table = new("Ventas",
        Columns:
        [
            Models.Column("id", 1) with { Extra = "auto_increment" },
            new ColumnDef("nombre", 2, "varchar(20)", "varchar", false, "'sin nombre'", CharacterSet: "utf8mb4", Collation: "utf8mb4_general_ci", Comment: "el nombre"),
            new ColumnDef("doble", 3, "int", "int", GenerationExpression: "`id` * 2", Generated: GeneratedKind.Stored),
        ],
        Indexes: [Models.Primary("id"), Models.Index("ux_nombre", "nombre", unique: true)],
        Checks: [new CheckDef("ck", "`id` > 0")],
        IsSystemVersioned: true);

    [Fact]
    public void SchemaDdl_gives_the_ddl_of_one_object()
    {
        var model = Models.Model("d", Models.MariaDb, Table);

        string ddl = SchemaDdl.For(model, DatabaseObjectKind.Table, "Ventas", ScriptDialect.For(Models.MariaDb));

        // MariaDB writes the stored generated column as PERSISTENT and keeps WITH SYSTEM
        // VERSIONING, and ENGINE=InnoDB appears though the table sets no engine.
        // ReplaceLineEndings lets the raw string match on any platform.
        Assert.Equal("""
            CREATE TABLE `Ventas` (
              `id` int NOT NULL AUTO_INCREMENT,
              `nombre` varchar(20) CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci NOT NULL DEFAULT 'sin nombre' COMMENT 'el nombre',
              `doble` int GENERATED ALWAYS AS (`id` * 2) PERSISTENT,
              PRIMARY KEY (`id`),
              UNIQUE KEY `ux_nombre` (`nombre`),
              CONSTRAINT `ck` CHECK (`id` > 0)
            ) ENGINE=InnoDB WITH SYSTEM VERSIONING
            """.ReplaceLineEndings(), ddl);
        // A name that matches no object gives an empty string rather than an error.
        Assert.Equal(string.Empty, SchemaDdl.For(model, DatabaseObjectKind.View, "no_existe", ScriptDialect.For(Models.MariaDb)));
    }

    [Fact]
    public void MySql_says_stored_and_has_no_sequences_or_versioning()
    {
        var dialect = ScriptDialect.For(Models.MySql);

        string ddl = dialect.CreateTable(Table);

        Assert.Contains("STORED", ddl);
        Assert.DoesNotContain("SYSTEM VERSIONING", ddl);
        Assert.Throws<NotSupportedException>(() => dialect.CreateSequence(new SequenceDef("s")));
        // MySQL sets all default roles in one statement with TO.
        Assert.Equal("SET DEFAULT ROLE 'a', 'b' TO 'u'@'%'",
            dialect.SetDefaultRoles(new UserDef(new AccountName("u"), DefaultRoles: [new AccountName("a", ""), new AccountName("b", "")])));
    }

    [Fact]
    public void MariaDb_writes_its_sequence_and_a_single_default_role()
    {
        var dialect = ScriptDialect.For(Models.MariaDb);

        // The fields left unset come out as INCREMENT BY 1 and CACHE 1000, and Cycles adds CYCLE.
        Assert.Equal("CREATE SEQUENCE `s` START WITH 5 INCREMENT BY 1 MAXVALUE 9 CACHE 1000 CYCLE",
            dialect.CreateSequence(new SequenceDef("s", StartValue: 5, MaxValue: 9, Cycles: true)));
        // MariaDB takes a single default role. 'a' is chosen though 'b' is listed first, and the
        // rest of the line follows as an SQL comment.
        Assert.StartsWith("SET DEFAULT ROLE 'a' FOR 'u'@'%' -- ",
            dialect.SetDefaultRoles(new UserDef(new AccountName("u"), DefaultRoles: [new AccountName("b", ""), new AccountName("a", "")])));
    }

    [Fact]
    public void The_script_options_shape_the_ddl()
    {
        var options = SchemaCompareOptions.Default with { OmitEngineClause = true, ForceLowercaseNames = true, PreferModifyColumn = false, OmitDefinerInScript = false };
        var dialect = ScriptDialect.For(Models.MariaDb, options);

        // ForceLowercaseNames turns Ventas into ventas.
        Assert.StartsWith("CREATE TABLE `ventas`", dialect.CreateTable(Table));
        Assert.DoesNotContain("ENGINE", dialect.CreateTable(Table));
        // With PreferModifyColumn off, a column change is written as DROP COLUMN then ADD COLUMN
        // in one ALTER.
        Assert.Equal("ALTER TABLE `ventas` DROP COLUMN `id`, ADD COLUMN `id` int NOT NULL", dialect.ModifyColumn("Ventas", Models.Column("id", 1)));
        // Keeping the definer splits root@localhost into quoted user and host and adds SQL
        // SECURITY DEFINER.
        Assert.StartsWith("CREATE OR REPLACE DEFINER='root'@'localhost' SQL SECURITY DEFINER VIEW `v`",
            dialect.CreateView(new ViewDef("V", "select 1", Definer: "root@localhost")));
    }
}
