/*
 * Builds the MySQL statement text for every schema object, account and grant, one method per
 * statement kind, each returning a single string with no trailing semicolon. Two values fixed at
 * construction drive every call: the server, whose engine decides whether a generated column may
 * say NOT NULL, and the SchemaCompareOptions, which decide ENGINE, DEFINER, lowercase table names
 * and MODIFY versus DROP plus ADD. The public builders share private helpers for quoting, table
 * names, index and foreign-key clauses, defaults and column extras. The virtual members are where
 * a derived dialect changes behaviour; here sequences always throw and system versioning writes
 * nothing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PellaRix.Core.Connections;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Core.Sql;

namespace PellaRix.Schema;

/// <summary>
/// El generador de MySQL, base de <see cref="MariaDbDialect"/>: escribe el DDL de cada objeto tal como lo
/// acepta el servidor, con las opciones de script de <see cref="SchemaCompareOptions"/> (sin ENGINE, sin
/// DEFINER, nombres en minúsculas, MODIFY COLUMN o DROP + ADD).
/// </summary>
public class MySqlDialect : IScriptDialect
{
    /// <summary>
    /// Read on every call and never replaced after construction, so one instance always produces
    /// scripts with the same settings.
    /// </summary>
    private readonly SchemaCompareOptions _options;

    /// <summary>Un generador para <paramref name="server"/> con las opciones por omisión.</summary>
    public MySqlDialect(ServerInfo server) : this(server, SchemaCompareOptions.Default)
    {
    }

    /// <summary>Un generador para <paramref name="server"/> con <paramref name="options"/>.</summary>
    public MySqlDialect(ServerInfo server, SchemaCompareOptions options)
    {
        // Both arguments are required; the one-argument constructor supplies
        // SchemaCompareOptions.Default.
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(options);
        Server = server;
        _options = options;
    }

    /// <inheritdoc />
    public ServerInfo Server { get; }

    /// <inheritdoc />
    public string OnlineAlterSuffix => ", ALGORITHM=INPLACE, LOCK=NONE";

    // ----------------------------------------------------------- columnas y tablas

    /// <inheritdoc />
    public string ColumnDefinition(ColumnDef column)
    {
        ArgumentNullException.ThrowIfNull(column);
        // Clauses follow a fixed order: name, type, character set, collation, then either the
        // generated clause or NULL with DEFAULT, then extras, INVISIBLE and COMMENT. For example a
        // non-null int column "id" with no other settings gives `id` int NOT NULL.
        var sql = new StringBuilder(Quote(column.Name)).Append(' ').Append(column.ColumnType);
        if (!string.IsNullOrEmpty(column.CharacterSet))
        {
            sql.Append(" CHARACTER SET ").Append(column.CharacterSet);
        }

        if (!string.IsNullOrEmpty(column.Collation))
        {
            sql.Append(" COLLATE ").Append(column.Collation);
        }

        if (column.IsGenerated)
        {
            // A generated column never gets DEFAULT or an explicit NULL; its nullability is
            // written only as NOT NULL, and only off MariaDB.
            sql.Append(" GENERATED ALWAYS AS (").Append(column.GenerationExpression).Append(") ").Append(GeneratedKeyword(column.Generated));
            // MariaDB no admite NOT NULL en una columna generada, y la lee siempre como nullable.
            if (!column.IsNullable && Server.Engine != EngineKind.MariaDb)
            {
                sql.Append(" NOT NULL");
            }
        }
        else
        {
            sql.Append(column.IsNullable ? " NULL" : " NOT NULL");
            // A null Default writes no DEFAULT clause; DefaultExpression decides whether the
            // stored text is quoted, wrapped or left as is.
            if (column.Default is { } value)
            {
                sql.Append(" DEFAULT ").Append(DefaultExpression(value, column.Extra, column.DataType));
            }
        }

        // Markers already written elsewhere are stripped first, so an Extra of "DEFAULT_GENERATED
        // on update CURRENT_TIMESTAMP" leaves " ON UPDATE CURRENT_TIMESTAMP" here.
        var extra = ExtraClause(column.Extra);
        if (extra.Length > 0)
        {
            sql.Append(' ').Append(extra);
        }

        if (column.IsInvisible)
        {
            sql.Append(" INVISIBLE");
        }

        if (!string.IsNullOrEmpty(column.Comment))
        {
            sql.Append(" COMMENT ").Append(SqlLiteral.Quote(column.Comment));
        }

        return sql.ToString();
    }

    /// <inheritdoc />
    public string CreateTable(TableDef table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var parts = new List<string>();
        // Columns go first in ordinal order, then indexes, foreign keys and checks in model order;
        // a check with no name gets no CONSTRAINT prefix.
        parts.AddRange(table.SafeColumns.OrderBy(column => column.Ordinal).Select(ColumnDefinition));
        parts.AddRange(table.SafeIndexes.Select(IndexClause));
        parts.AddRange(table.SafeForeignKeys.Select(ForeignKeyClause));
        parts.AddRange(table.SafeChecks.Select(check => Constraint(check.Name) + "CHECK (" + check.Clause + ")"));

        var sql = new StringBuilder("CREATE TABLE ").Append(TableName(table.Name)).AppendLine(" (");
        // Each part sits on its own line indented by two spaces and the closing parenthesis on its
        // own line; the table options that follow stay on that last line. Environment.NewLine
        // makes the line breaks depend on the platform.
        sql.Append("  ").AppendJoin("," + Environment.NewLine + "  ", parts).AppendLine().Append(')');
        // ENGINE is left out either when the options ask for it or when the model has no engine.
        if (!_options.OmitEngineClause && !string.IsNullOrEmpty(table.Engine))
        {
            sql.Append(" ENGINE=").Append(table.Engine);
        }

        if (!string.IsNullOrEmpty(table.CharacterSet))
        {
            sql.Append(" DEFAULT CHARSET=").Append(table.CharacterSet);
        }

        if (!string.IsNullOrEmpty(table.Collation))
        {
            sql.Append(" COLLATE=").Append(table.Collation);
        }

        if (!string.IsNullOrEmpty(table.RowFormat))
        {
            sql.Append(" ROW_FORMAT=").Append(table.RowFormat);
        }

        if (!string.IsNullOrEmpty(table.Comment))
        {
            sql.Append(" COMMENT=").Append(SqlLiteral.Quote(table.Comment));
        }

        // Versioning and then partitions are appended last, after every table option; versioning
        // writes nothing in this class.
        AppendSystemVersioning(sql, table);
        AppendPartitions(sql, table);
        return sql.ToString();
    }

    /// <inheritdoc />
    public string AddColumn(string table, ColumnDef column, string afterColumn)
    {
        var sql = AlterTable(table) + "ADD COLUMN " + ColumnDefinition(column);
        // An empty string means the first position, a null adds no position clause so the server
        // puts the column last, and any other name places it after that column.
        return afterColumn switch
        {
            null => sql,
            "" => sql + " FIRST",
            _ => sql + " AFTER " + Quote(afterColumn),
        };
    }

    /// <inheritdoc />
    public string ModifyColumn(string table, ColumnDef column)
    {
        ArgumentNullException.ThrowIfNull(column);
        // With PreferModifyColumn off, the column is dropped and added again in one ALTER, so its
        // stored values are lost rather than converted.
        return _options.PreferModifyColumn
            ? AlterTable(table) + "MODIFY COLUMN " + ColumnDefinition(column)
            : AlterTable(table) + "DROP COLUMN " + Quote(column.Name) + ", ADD COLUMN " + ColumnDefinition(column);
    }

    /// <inheritdoc />
    public string DropColumn(string table, string column) => AlterTable(table) + "DROP COLUMN " + Quote(column);

    /// <inheritdoc />
    public string AddIndex(string table, IndexDef index) => AlterTable(table) + "ADD " + IndexClause(index);

    /// <inheritdoc />
    public string DropIndex(string table, string index) =>
        AlterTable(table) + (string.Equals(index, "PRIMARY", StringComparison.OrdinalIgnoreCase) ? "DROP PRIMARY KEY" : "DROP INDEX " + Quote(index));

    /// <inheritdoc />
    public string AddForeignKey(string table, ForeignKeyDef key) => AlterTable(table) + "ADD " + ForeignKeyClause(key);

    /// <inheritdoc />
    public string DropForeignKey(string table, string name) => AlterTable(table) + "DROP FOREIGN KEY " + Quote(name);

    /// <inheritdoc />
    public string DropTable(string table) => "DROP TABLE IF EXISTS " + TableName(table);

    /// <inheritdoc />
    public string RenameTable(string from, string to) => "RENAME TABLE " + TableName(from) + " TO " + TableName(to);

    /// <inheritdoc />
    public string SwapTables(string current, string replacement, string retired) =>
        $"RENAME TABLE {TableName(current)} TO {TableName(retired)}, {TableName(replacement)} TO {TableName(current)}";

    /// <inheritdoc />
    public string CopyRows(string fromTable, string toTable, IEnumerable<string> columns)
    {
        // The same quoted list serves both the insert target and the select, so values move by
        // column name, not by position in the tables. For ["id", "nombre"] this gives INSERT INTO
        // `to` (`id`, `nombre`) SELECT `id`, `nombre` FROM `from`.
        var list = string.Join(", ", columns.Select(Quote));
        return $"INSERT INTO {TableName(toTable)} ({list}) SELECT {list} FROM {TableName(fromTable)}";
    }

    // ----------------------------------------------------------- vistas y rutinas

    /// <inheritdoc />
    public string CreateView(ViewDef view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // OR REPLACE lets the statement run when the view already exists. Definer returns either
        // nothing or a clause that starts with its own space.
        var sql = new StringBuilder("CREATE OR REPLACE").Append(Definer(view.Definer));
        if (!string.IsNullOrEmpty(view.SecurityType))
        {
            sql.Append(" SQL SECURITY ").Append(view.SecurityType);
        }

        sql.Append(" VIEW ").Append(TableName(view.Name)).Append(" AS ").Append(view.Definition.Trim());
        // CHECK OPTION is written only for a non-empty value other than NONE; "CASCADED" gives
        // WITH CASCADED CHECK OPTION.
        if (view.CheckOption is { Length: > 0 } option && !string.Equals(option, "NONE", StringComparison.OrdinalIgnoreCase))
        {
            sql.Append(" WITH ").Append(option).Append(" CHECK OPTION");
        }

        return sql.ToString();
    }

    /// <inheritdoc />
    public string DropView(string view) => "DROP VIEW IF EXISTS " + TableName(view);

    /// <inheritdoc />
    public string CreateRoutine(RoutineDef routine)
    {
        ArgumentNullException.ThrowIfNull(routine);
        var isFunction = routine.Kind == RoutineKind.Function;
        // The Return entry describes the function result and is written through RETURNS, so it is
        // left out of the list. Procedure parameters get a mode word, function parameters none: an
        // Out parameter "p" of int gives OUT `p` int.
        var parameters = routine.SafeParameters
            .Where(parameter => parameter.Mode != ParameterMode.Return)
            .OrderBy(parameter => parameter.Ordinal)
            .Select(parameter => (isFunction ? string.Empty : ModeKeyword(parameter.Mode) + " ") + Quote(parameter.Name) + " " + parameter.DataType);

        // Routine names go through Quote, not TableName, so the lowercase option never applies to
        // them.
        var sql = new StringBuilder("CREATE").Append(Definer(routine.Definer))
            .Append(isFunction ? " FUNCTION " : " PROCEDURE ").Append(Quote(routine.Name))
            .Append('(').AppendJoin(", ", parameters).Append(')');
        if (isFunction)
        {
            sql.Append(" RETURNS ").Append(routine.ReturnType);
        }

        if (!string.IsNullOrEmpty(routine.Comment))
        {
            sql.Append(Environment.NewLine).Append("COMMENT ").Append(SqlLiteral.Quote(routine.Comment));
        }

        // DETERMINISTIC or NOT DETERMINISTIC is always written explicitly, on its own line after
        // the optional comment.
        sql.Append(Environment.NewLine).Append(routine.IsDeterministic ? "DETERMINISTIC" : "NOT DETERMINISTIC");
        if (!string.IsNullOrEmpty(routine.DataAccess))
        {
            sql.Append(' ').Append(routine.DataAccess);
        }

        if (!string.IsNullOrEmpty(routine.SecurityType))
        {
            sql.Append(" SQL SECURITY ").Append(routine.SecurityType);
        }

        return sql.Append(Environment.NewLine).Append(routine.Body.Trim()).ToString();
    }

    /// <inheritdoc />
    public string DropRoutine(RoutineDef routine)
    {
        ArgumentNullException.ThrowIfNull(routine);
        return (routine.Kind == RoutineKind.Function ? "DROP FUNCTION IF EXISTS " : "DROP PROCEDURE IF EXISTS ") + Quote(routine.Name);
    }

    // ----------------------------------------------------------- triggers y eventos

    /// <inheritdoc />
    public string CreateTrigger(TriggerDef trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        // Timing and event are the enum member names upper-cased, so they must match the SQL
        // keywords.
        var sql = new StringBuilder("CREATE").Append(Definer(trigger.Definer)).Append(" TRIGGER ").Append(Quote(trigger.Name))
            .Append(' ').Append(trigger.Timing.ToString().ToUpperInvariant()).Append(' ').Append(trigger.Event.ToString().ToUpperInvariant())
            .Append(" ON ").Append(TableName(trigger.Table)).Append(" FOR EACH ROW");
        // FOLLOWS or PRECEDES needs both the action and the other trigger's name; with either one
        // missing, no ordering clause is written.
        if (!string.IsNullOrEmpty(trigger.OrderAction) && !string.IsNullOrEmpty(trigger.OrderName))
        {
            sql.Append(' ').Append(trigger.OrderAction.ToUpperInvariant()).Append(' ').Append(Quote(trigger.OrderName));
        }

        return sql.Append(Environment.NewLine).Append(trigger.Statement.Trim()).ToString();
    }

    /// <inheritdoc />
    public string DropTrigger(string trigger) => "DROP TRIGGER IF EXISTS " + Quote(trigger);

    /// <inheritdoc />
    public string CreateEvent(EventDef scheduledEvent)
    {
        ArgumentNullException.ThrowIfNull(scheduledEvent);
        var sql = new StringBuilder("CREATE").Append(Definer(scheduledEvent.Definer)).Append(" EVENT ").Append(Quote(scheduledEvent.Name))
            .Append(" ON SCHEDULE ");
        if (scheduledEvent.IsRecurring)
        {
            var value = scheduledEvent.IntervalValue.Trim();
            // A digits-only interval is written bare; anything else has its surrounding single
            // quotes removed and is quoted again, so "'1:30'" and "1:30" both become one quoted
            // literal.
            sql.Append("EVERY ").Append(value.All(char.IsAsciiDigit) ? value : SqlLiteral.Quote(value.Trim('\''))).Append(' ').Append(scheduledEvent.IntervalField);
            if (scheduledEvent.StartsAt is { } starts)
            {
                sql.Append(" STARTS ").Append(Timestamp(starts));
            }

            if (scheduledEvent.EndsAt is { } ends)
            {
                sql.Append(" ENDS ").Append(Timestamp(ends));
            }
        }
        else
        {
            // A one-time event with no ExecuteAt is scheduled at the local time when the script is
            // generated.
            sql.Append("AT ").Append(Timestamp(scheduledEvent.ExecuteAt ?? DateTime.Now));
        }

        sql.Append(" ON COMPLETION ").Append(string.IsNullOrEmpty(scheduledEvent.OnCompletion) ? "NOT PRESERVE" : scheduledEvent.OnCompletion);
        // Only DISABLED and SLAVESIDE_DISABLED switch the event off; every other status, including
        // an unknown one, gives ENABLE.
        sql.Append(scheduledEvent.Status.ToUpperInvariant() switch
        {
            "DISABLED" => " DISABLE",
            "SLAVESIDE_DISABLED" => " DISABLE ON SLAVE",
            _ => " ENABLE",
        });
        if (!string.IsNullOrEmpty(scheduledEvent.Comment))
        {
            sql.Append(" COMMENT ").Append(SqlLiteral.Quote(scheduledEvent.Comment));
        }

        return sql.Append(" DO ").Append(scheduledEvent.Body.Trim()).ToString();
    }

    /// <inheritdoc />
    public string DropEvent(string scheduledEvent) => "DROP EVENT IF EXISTS " + Quote(scheduledEvent);

    // ----------------------------------------------------------- cuentas y permisos

    /// <inheritdoc />
    public string CreateUser(UserDef user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (user.IsRole)
        {
            // A role gets no password or lock clause.
            return "CREATE ROLE " + user.Account.Sql;
        }

        // La contraseña no viaja: se pone una al azar que el administrador cambiará.
        var placeholder = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        // Twelve random bytes give a 24-character hex password, different on every call, so two
        // scripts for the same user never match. Locked accounts also get ACCOUNT LOCK.
        return "CREATE USER " + user.Account.Sql + " IDENTIFIED BY " + SqlLiteral.Quote(placeholder) + (user.Locked ? " ACCOUNT LOCK" : string.Empty);
    }

    /// <inheritdoc />
    public string Grant(UserDef user, PrivilegeGrant grant)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(grant);
        // WITH GRANT OPTION is added only when the grant carries it.
        return "GRANT " + grant.PrivilegesSql + " ON " + GrantTarget(grant) + " TO " + user.Account.Sql
            + (grant.WithGrantOption ? " WITH GRANT OPTION" : string.Empty);
    }

    /// <inheritdoc />
    public string Revoke(UserDef user, PrivilegeGrant grant)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(grant);
        return "REVOKE " + grant.PrivilegesSql + " ON " + GrantTarget(grant) + " FROM " + user.Account.Sql;
    }

    /// <inheritdoc />
    public string GrantRole(UserDef user, AccountName role) => "GRANT " + role.Sql + " TO " + user.Account.Sql;

    /// <inheritdoc />
    public string RevokeRole(UserDef user, AccountName role) => "REVOKE " + role.Sql + " FROM " + user.Account.Sql;

    /// <inheritdoc />
    public virtual string SetDefaultRoles(UserDef user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // An empty default-role list writes NONE, which clears the user's defaults instead of
        // leaving them unchanged.
        var roles = user.SafeDefaultRoles.IsEmpty ? "NONE" : string.Join(", ", user.SafeDefaultRoles.Select(role => role.Sql));
        return "SET DEFAULT ROLE " + roles + " TO " + user.Account.Sql;
    }

    /// <inheritdoc />
    public string DropUser(UserDef user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // IF EXISTS lets the drop run when the account is already gone.
        return (user.IsRole ? "DROP ROLE IF EXISTS " : "DROP USER IF EXISTS ") + user.Account.Sql;
    }

    // ------------------------------------------------------------ secuencias

    /// <inheritdoc />
    public virtual string CreateSequence(SequenceDef sequence) =>
        throw new NotSupportedException("MySQL no tiene secuencias: solo existen en MariaDB 10.3 y posteriores.");

    /// <inheritdoc />
    public virtual string DropSequence(string sequence) =>
        throw new NotSupportedException("MySQL no tiene secuencias: solo existen en MariaDB 10.3 y posteriores.");

    // ------------------------------------------------------------ piezas

    /// <summary>Un identificador entre backticks.</summary>
    protected static string Quote(string name) => SqlIdentifier.Quote(name);

    /// <summary>La palabra de una columna generada almacenada o virtual.</summary>
    protected virtual string GeneratedKeyword(GeneratedKind kind) => kind == GeneratedKind.Stored ? "STORED" : "VIRTUAL";

    /// <summary>El versionado de sistema de la tabla; MySQL no lo tiene.</summary>
    protected virtual void AppendSystemVersioning(StringBuilder sql, TableDef table)
    {
    }

    /// <summary>
    /// Only tables, views and referenced tables go through here, so the lowercase option leaves
    /// columns, indexes, routines, triggers and events as named.
    /// </summary>
    private string TableName(string name) => Quote(_options.ForceLowercaseNames ? name.ToLowerInvariant() : name);

    private string AlterTable(string table) => "ALTER TABLE " + TableName(table) + " ";

    /// <summary>
    /// The definer text is parsed and written again as an account name; a blank definer is left
    /// out, the same as when the options omit it.
    /// </summary>
    private string Definer(string definer) =>
        _options.OmitDefinerInScript || string.IsNullOrWhiteSpace(definer) ? string.Empty : " DEFINER=" + AccountName.Parse(definer).Sql;

    /// <summary>
    /// The trailing space lets callers put the constraint body right after it.
    /// </summary>
    private static string Constraint(string name) => string.IsNullOrEmpty(name) ? string.Empty : "CONSTRAINT " + Quote(name) + " ";

    private static string IndexClause(IndexDef index)
    {
        // An expression part is wrapped in parentheses, otherwise the name is quoted; a prefix
        // length and DESC follow. Column "nombre" with prefix 10 gives `nombre`(10).
        var columns = string.Join(", ", index.SafeColumns.OrderBy(column => column.Ordinal).Select(column =>
            (string.IsNullOrEmpty(column.Expression) ? Quote(column.Name ?? string.Empty) : "(" + column.Expression + ")")
            + (column.PrefixLength is { } prefix ? $"({prefix})" : string.Empty)
            + (column.Descending ? " DESC" : string.Empty)));
        var name = string.IsNullOrEmpty(index.Name) ? string.Empty : Quote(index.Name) + " ";
        // A primary key drops both its name and its index type; otherwise FULLTEXT and SPATIAL
        // come from IndexType and the rest become UNIQUE KEY or KEY. A unique index "ux" on a and
        // b gives UNIQUE KEY `ux` (`a`, `b`).
        var head = index.IsPrimary ? "PRIMARY KEY "
            : index.IndexType.ToUpperInvariant() switch
            {
                "FULLTEXT" => "FULLTEXT KEY " + name,
                "SPATIAL" => "SPATIAL KEY " + name,
                _ => (index.IsUnique ? "UNIQUE KEY " : "KEY ") + name,
            };
        var sql = head + "(" + columns + ")";
        if (index.IndexType.Equals("HASH", StringComparison.OrdinalIgnoreCase))
        {
            sql += " USING HASH";
        }

        if (!string.IsNullOrEmpty(index.Comment))
        {
            sql += " COMMENT " + SqlLiteral.Quote(index.Comment);
        }

        return index.IsVisible ? sql : sql + " INVISIBLE";
    }

    /// <summary>
    /// The referenced schema is quoted as given while the referenced table follows the lowercase
    /// option. Both ON DELETE and ON UPDATE are always written, and any action not listed becomes
    /// NO ACTION.
    /// </summary>
    private string ForeignKeyClause(ForeignKeyDef key) =>
        Constraint(key.Name) + "FOREIGN KEY (" + string.Join(", ", key.Columns.Select(Quote)) + ") REFERENCES "
        + (string.IsNullOrEmpty(key.ReferencedSchema) ? TableName(key.ReferencedTable) : Quote(key.ReferencedSchema) + "." + TableName(key.ReferencedTable))
        + " (" + string.Join(", ", key.ReferencedColumns.Select(Quote)) + ")"
        + " ON DELETE " + ActionKeyword(key.OnDelete) + " ON UPDATE " + ActionKeyword(key.OnUpdate);

    private static void AppendPartitions(StringBuilder sql, TableDef table)
    {
        if (!table.IsPartitioned)
        {
            return;
        }

        var partitions = table.SafePartitions.OrderBy(partition => partition.Ordinal).ToArray();
        // The method and expression are taken from the first partition by ordinal and apply to the
        // whole table.
        var method = partitions[0].Method.ToUpperInvariant();
        sql.Append(Environment.NewLine).Append("PARTITION BY ").Append(method).Append('(').Append(partitions[0].Expression).Append(") (");
        // The prefix tests also match RANGE COLUMNS and LIST COLUMNS; HASH and KEY partitions get
        // only their names. RANGE on year(d) with partition p0 bounded by 2000 gives PARTITION BY
        // RANGE(year(d)) (PARTITION `p0` VALUES LESS THAN (2000)).
        sql.AppendJoin(", ", partitions.Select(partition => "PARTITION " + Quote(partition.Name) + (method switch
        {
            _ when method.StartsWith("RANGE", StringComparison.Ordinal) => " VALUES LESS THAN (" + partition.Description + ")",
            _ when method.StartsWith("LIST", StringComparison.Ordinal) => " VALUES IN (" + partition.Description + ")",
            _ => string.Empty,
        })));
        sql.Append(')');
    }

    private static string DefaultExpression(string value, string extra, string dataType)
    {
        var text = value.Trim();
        // The value counts as ready SQL when it is quoted, contains a parenthesis, is NULL or
        // CURRENT_TIMESTAMP, is a bit or hex literal, or is a number in a non-text column. So 0 in
        // an int column stays 0, while 007 in a varchar column is quoted as text.
        var isExpression = text.Length == 0 ? false
            : text.StartsWith('\'') || text.StartsWith('(') || text.Contains('(')
              || string.Equals(text, "NULL", StringComparison.OrdinalIgnoreCase)
              || text.StartsWith("CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase)
              // Un número en una columna de texto es el texto mismo: MySQL da '007' sin comillas.
              || SqlValueKinds.FromDataType(dataType) != SqlValueKind.Text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
              || text.StartsWith("b'", StringComparison.OrdinalIgnoreCase) || text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (!isExpression)
        {
            // MySQL da el valor sin comillas; una expresión suya viene marcada DEFAULT_GENERATED.
            return extra.Contains("DEFAULT_GENERATED", StringComparison.OrdinalIgnoreCase) ? "(" + text + ")" : SqlLiteral.Quote(value);
        }

        // Function-like text is wrapped so the server reads it as an expression: "uuid()" becomes
        // (uuid()), while "CURRENT_TIMESTAMP(3)", quoted text and already wrapped text stay as
        // they are.
        return text.Contains('(') && !text.StartsWith('\'') && !text.StartsWith('(') && !text.StartsWith("CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase)
            ? "(" + text + ")"
            : text;
    }

    private static string ExtraClause(string extra)
    {
        if (string.IsNullOrWhiteSpace(extra))
        {
            return string.Empty;
        }

        var kept = extra;
        foreach (var marker in new[] { "DEFAULT_GENERATED", "VIRTUAL GENERATED", "STORED GENERATED", "PERSISTENT GENERATED", "INVISIBLE" })
        {
            kept = kept.Replace(marker, string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        // Splitting on spaces and joining again drops the gaps left by the removed markers, and
        // the result is upper-cased: "auto_increment" becomes AUTO_INCREMENT.
        return string.Join(' ', kept.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    }

    /// <summary>
    /// Routine grants are always written as PROCEDURE; a proxy grant names the proxied account
    /// instead of an object.
    /// </summary>
    private static string GrantTarget(PrivilegeGrant grant) => grant.Scope switch
    {
        GrantScope.Routine => "PROCEDURE " + grant.TargetSql,
        GrantScope.Proxy => AccountName.Parse(grant.Object).Sql,
        _ => grant.TargetSql,
    };

    /// <summary>
    /// Return never gets here because CreateRoutine filters it out; any other mode not listed falls
    /// back to IN.
    /// </summary>
    private static string ModeKeyword(ParameterMode mode) => mode switch
    {
        ParameterMode.Out => "OUT",
        ParameterMode.InOut => "INOUT",
        _ => "IN",
    };

    private static string ActionKeyword(ForeignKeyAction action) => action switch
    {
        ForeignKeyAction.Restrict => "RESTRICT",
        ForeignKeyAction.Cascade => "CASCADE",
        ForeignKeyAction.SetNull => "SET NULL",
        ForeignKeyAction.SetDefault => "SET DEFAULT",
        _ => "NO ACTION",
    };

    /// <summary>
    /// The value is formatted with the invariant culture on a 24-hour clock and quoted; its
    /// DateTimeKind is ignored and no time zone is added.
    /// </summary>
    private static string Timestamp(DateTime value) => SqlLiteral.Quote(value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
}
