/*
 * Hand-built fixtures for the schema tests. They provide two shared server descriptions and
 * helpers that build columns, indexes, foreign keys, tables and models with fixed defaults, so
 * each test spells out only what differs.
 */
using PellaRix.Core.Connections;
using PellaRix.Core.Schema;

namespace PellaRix.Schema.Tests;

/// <summary>Modelos pequeños escritos a mano para las pruebas.</summary>
internal static class Models
{
    public static readonly ServerInfo MariaDb = new(EngineKind.MariaDb, "10.11.6-MariaDB");
    public static readonly ServerInfo MySql = new(EngineKind.MySql, "8.0.36");

    /// <summary>
    /// The base type is the text before the first parenthesis: "varchar(50)" gives "varchar", and
    /// "int" stays "int".
    /// </summary>
    public static ColumnDef Column(string name, int ordinal, string type = "int", bool nullable = false) =>
        new(name, ordinal, type, type.Split('(')[0], nullable);

    public static IndexDef Primary(string column) =>
        new("PRIMARY", IsUnique: true, IsPrimary: true, Columns: [new IndexColumn(column, 1)]);

    public static IndexDef Index(string name, string column, bool unique = false) =>
        new(name, unique, Columns: [new IndexColumn(column, 1)]);

    /// <summary>
    /// The key always points at column id of the named table and cascades on delete.
    /// </summary>
    public static ForeignKeyDef Key(string name, string column, string table) =>
        new(name, [column], "", table, ["id"], OnDelete: ForeignKeyAction.Cascade);

    /// <summary>
    /// Every table starts with an int column id at ordinal 1 with a PRIMARY index on it, so extra
    /// columns take ordinals from 2.
    /// </summary>
    public static TableDef Table(string name, params ColumnDef[] extra) =>
        new(name, Columns: [Column("id", 1), .. extra], Indexes: [Primary("id")]);

    public static SchemaModel Model(string name, ServerInfo server, params TableDef[] tables) =>
        new(name, server, Tables: [.. tables]);
}
