using PellaRix.Core.Connections;
using PellaRix.Core.Schema;

namespace PellaRix.Schema;

/// <summary>
/// Contrato de un "dialecto": la forma de un DDL concreto. Cada implementación genera las
/// sentencias de su motor para el servidor indicado en <see cref="Server"/>.
/// </summary>
public interface IScriptDialect
{
    ServerInfo Server { get; }

    // ----------------------------------------------------------- columnas y tablas

    string ColumnDefinition(ColumnDef column);
    string CreateTable(TableDef table);

    string AddColumn(string table, ColumnDef column, string afterColumn);
    string ModifyColumn(string table, ColumnDef column);
    string DropColumn(string table, string column);

    string AddIndex(string table, IndexDef index);
    string DropIndex(string table, string index);

    string AddForeignKey(string table, ForeignKeyDef key);
    string DropForeignKey(string table, string name);

    string DropTable(string table);
    string RenameTable(string from, string to);
    /// <summary>Intercambio de tablas: la actual pasa a retirada y el reemplazo ocupa su nombre.</summary>
    string SwapTables(string current, string replacement, string retired);
    string CopyRows(string fromTable, string toTable, IEnumerable<string> columns);

    // ----------------------------------------------------------- vistas y rutinas

    string CreateView(ViewDef view);
    string DropView(string view);

    string CreateRoutine(RoutineDef routine);
    string DropRoutine(RoutineDef routine);

    // ----------------------------------------------------------- triggers y eventos

    string CreateTrigger(TriggerDef trigger);
    string DropTrigger(string trigger);

    string CreateEvent(EventDef scheduledEvent);
    string DropEvent(string scheduledEvent);

    // ----------------------------------------------------------- cuentas y permisos

    string CreateUser(UserDef user);
    string Grant(UserDef user, PrivilegeGrant grant);
    string Revoke(UserDef user, PrivilegeGrant grant);
    string GrantRole(UserDef user, AccountName role);
    string RevokeRole(UserDef user, AccountName role);
    string SetDefaultRoles(UserDef user);
    string DropUser(UserDef user);

    // ------------------------------------------------------------ secuencias

    string CreateSequence(SequenceDef sequence);
    string DropSequence(string sequence);

    string OnlineAlterSuffix { get; }
}
