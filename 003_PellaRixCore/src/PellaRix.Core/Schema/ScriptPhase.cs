namespace PellaRix.Core.Schema;

/// <summary>
/// Phases a schema script is split into for the structural diff/sync feature.
/// Values are ordered by execution order.
/// </summary>
public enum ScriptPhase
{
    /// <summary>Leading <c>USE `db`;</c>-style comments/statements, kept verbatim.</summary>
    BeforeScript,

    /// <summary><c>ALTER TABLE ... DROP FOREIGN KEY ...</c> statements.</summary>
    DropDependents,

    /// <summary>Triggers being removed.</summary>
    DropTriggers,

    /// <summary>
    /// Views being removed. Dropped before tables so a dependent view never blocks a
    /// <c>DROP TABLE</c>/<c>ALTER TABLE</c>.
    /// </summary>
    DropViews,

    /// <summary>Table-like DDL: CREATE/ALTER TABLE, INDEX, SEQUENCE, TYPE, DOMAIN.</summary>
    Table,

    /// <summary>
    /// <c>ALTER TABLE ... ADD CONSTRAINT FOREIGN KEY ...</c>. Deferred until every table exists.
    /// </summary>
    Constraints,

    /// <summary>Views. May depend on tables.</summary>
    Views,

    /// <summary>Functions & procedures. May depend on tables.</summary>
    Routines,

    /// <summary>Triggers attach to a table and may execute a routine, so they come after both.</summary>
    Triggers,

    /// <summary>Scheduled-event objects.</summary>
    Events,

    /// <summary>Sequence entries from schema export (appended after table DDL).</summary>
    Sequences,

    /// <summary>GRANT statements from schema export.</summary>
    Users,

    /// <summary>Sentencias de un script de datos o de un fichero SQL.</summary>
    Data,

    /// <summary>Trailing statements after all known object definitions.</summary>
    AfterScript,
}
