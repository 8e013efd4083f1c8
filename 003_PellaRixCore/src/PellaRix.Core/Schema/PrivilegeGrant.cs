using System.Collections.Immutable;
using PellaRix.Core.Sql;

namespace PellaRix.Core.Schema;

/// <summary>Scope for one grant row.</summary>
public enum GrantScope { Global, Database, Table, Column, Routine, Proxy }

/// <summary>One account's privilege row. Proxy grants store the proxied account in Object.</summary>
public sealed record PrivilegeGrant(
    GrantScope Scope,
    ImmutableArray<string> Privileges,
    string Database = "",
    string Object = "",
    ImmutableArray<string> Columns = default,
    bool WithGrantOption = false)
{
    /// <summary>Privilege name keywords, including ALL PRIVILEGES for full-level rows.</summary>
    public ImmutableArray<string> SafePrivileges => Privileges.IsDefault ? [] : Privileges;

    /// <summary>Columns targeted by a column-scope row.</summary>
    public ImmutableArray<string> SafeColumns => Columns.IsDefault ? [] : Columns;

    /// <summary>Whether this grant applies to a database in a MySQL identifier comparer.</summary>
    public bool AppliesTo(string database, StringComparer comparer)
    {
        ArgumentNullException.ThrowIfNull(comparer);
        // Global grants apply to every database. Every other scope, including column and routine
        // rows, matches only when Database compares equal under the given comparer.
        return Scope == GrantScope.Global || comparer.Equals(Database, database);
    }

    /// <summary>The quoted ON target for database/table/column/routine scopes, or *.* for global.</summary>
    public string TargetSql => Scope switch
    {
        GrantScope.Global => "*.*",
        GrantScope.Database => SqlIdentifier.Quote(Database) + ".*",
        GrantScope.Routine => SqlIdentifier.QualifiedName(Database, Object),
        _ => SqlIdentifier.QualifiedName(Database, Object)
    };

    /// <summary>The quoted privilege list, including a column list for column-scope grants.</summary>
    public string PrivilegesSql
    {
        get
        {
            // Non-column scopes, and column rows with no columns, list the privileges plainly,
            // e.g. "SELECT, INSERT".
            if (Scope != GrantScope.Column || SafeColumns.IsEmpty)
                return string.Join(", ", SafePrivileges);
            var columns = string.Join(", ", SafeColumns.Select(SqlIdentifier.Quote));
            // The column list is repeated after each privilege. SELECT and UPDATE on columns a and
            // b give "SELECT (a, b), UPDATE (a, b)", with each column quoted.
            return string.Join(", ", SafePrivileges.Select(privilege => privilege + " (" + columns + ")"));
        }
    }

    /// <summary>Stable key for additive/existing row matching.</summary>
    public string MatchKey => $"{Scope}|{Database}|{Object}|{string.Join(",", SafeColumns)}";
}
