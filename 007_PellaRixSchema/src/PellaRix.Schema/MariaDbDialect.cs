using System.Text;
using PellaRix.Core.Connections;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;

namespace PellaRix.Schema;

/// <summary>
/// The MariaDB generator: only the corrections real MariaDB servers make are needed —
/// <c>PERSISTENT</c> rather than <c>STORED</c>, the <c>SEQUENCE</c> object, system versioning
/// and MariaDB's single-role defaults.
/// </summary>
public sealed class MariaDbDialect : MySqlDialect
{
    /// <summary>A generator for <paramref name="server"/> under the default comparison rules.</summary>
    public MariaDbDialect(ServerInfo server) : base(server)
    {
    }

    /// <summary>A generator for <paramref name="server"/> under <paramref name="options"/>.</summary>
    public MariaDbDialect(ServerInfo server, SchemaCompareOptions options) : base(server, options)
    {
    }

    /// <inheritdoc />
    public override string SetDefaultRoles(UserDef user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // No default roles is stated explicitly as NONE.
        if (user.SafeDefaultRoles.IsEmpty)
        {
            return "SET DEFAULT ROLE NONE FOR " + user.Account.Sql;
        }

        // MariaDB takes one default role per statement — a roster printed here would be a script
        // the server rejects — so only the first, in a deterministic order, is stated and the rest
        // are named in a comment.
        var roles = user.SafeDefaultRoles.OrderBy(role => role.Display, StringComparer.Ordinal).ToArray();
        // Example: roles c, a, b give "SET DEFAULT ROLE a FOR …", followed by a comment that names
        // b and c as omitted.
        var trailing = roles.Length > 1
            ? " -- MariaDB admite un solo rol por omisión; se omiten: " + string.Join(", ", roles.Skip(1).Select(role => role.Display))
            : string.Empty;
        // MariaDB's form uses FOR where the MySQL base writes TO.
        return "SET DEFAULT ROLE " + roles[0].Sql + " FOR " + user.Account.Sql + trailing;
    }

    /// <inheritdoc />
    protected override string GeneratedKeyword(GeneratedKind kind) => kind == GeneratedKind.Stored ? "PERSISTENT" : "VIRTUAL";

    /// <inheritdoc />
    protected override void AppendSystemVersioning(StringBuilder sql, TableDef table)
    {
        // The clause needs both the table flag and server support. Otherwise versioning is dropped
        // from the script without notice.
        if (table.IsSystemVersioned && Server.SupportsSystemVersioning)
        {
            sql.Append(" WITH SYSTEM VERSIONING");
        }
    }

    /// <inheritdoc />
    public override string CreateSequence(SequenceDef sequence)
    {
        ArgumentNullException.ThrowIfNull(sequence);
        var sql = new StringBuilder();
        // MINVALUE and MAXVALUE are written only when set. Otherwise the server's own bounds
        // apply.
        sql.Append("CREATE SEQUENCE ").Append(Quote(sequence.Name)).Append(" START WITH ").Append(sequence.StartValue)
           .Append(" INCREMENT BY ").Append(sequence.Increment);
        if (sequence.MinValue is { } min)
        {
            sql.Append(" MINVALUE ").Append(min);
        }

        if (sequence.MaxValue is { } max)
        {
            sql.Append(" MAXVALUE ").Append(max);
        }

        // MariaDB spells the cache as CACHE n and cycling as CYCLE / NOCYCLE.
        sql.Append(" CACHE ").Append(sequence.CacheSize).Append(sequence.Cycles ? " CYCLE" : " NOCYCLE");
        return sql.ToString();
    }

    /// <inheritdoc />
    public override string DropSequence(string sequence) => "DROP SEQUENCE IF EXISTS " + Quote(sequence);
}
