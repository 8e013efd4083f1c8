/*
 * Builds an ordered synchronisation script from a schema comparison. Plan filters the diff down to
 * selected items that need syncing, records incompatible ones as exclusions, and hands the rest to
 * one planner per object kind. Each planner appends ScriptSteps to one shared list, and each step
 * is tagged with a ScriptPhase. The dialect writes all SQL text, while the planners choose the
 * statements, their flags and their notes. Plan then sorts the steps by phase with a stable sort,
 * so steps in the same phase keep the order the planners were called in, and drops repeated
 * statements.
 */
using System.Collections.Immutable;
using PellaRix.Core.Catalog;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Core.Sql;

namespace PellaRix.Schema;

/// <summary>
/// Turns a comparison into an ordered, reviewable synchronisation script.
///
/// <para>New tables are created without their foreign keys, which are added
/// afterwards, once everything they point at already exists. New views are created in
/// dependency order, so a view comes after any view it reads.</para>
///
/// <para>A table already in the target is altered column by column, index by index and
/// key by key, or, when the options ask for it, recreated with its rows copied
/// across.</para>
/// </summary>
public sealed class SyncPlanner
{
    /// <summary>
    /// Produces the text of every statement, and through Server tells whether sequences are
    /// supported.
    /// </summary>
    private readonly IScriptDialect _dialect;
    /// <summary>
    /// Only RecreateTablesInsteadOfAltering is read from these options, in PlanAlterTable.
    /// </summary>
    private readonly SchemaCompareOptions _options;

    /// <summary>
    /// Prefix of the work tables used while a table is recreated.
    /// </summary>
    public const string WorkTablePrefix = "oms_";

    /// <summary>
    /// A null dialect throws at once; null options fall back to SchemaCompareOptions.Default.
    /// </summary>
    public SyncPlanner(IScriptDialect dialect, SchemaCompareOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(dialect);
        _dialect = dialect;
        _options = options ?? SchemaCompareOptions.Default;
    }

    /// <summary>
    /// A null selected means every item that needs syncing is planned; null scripts means no custom
    /// before or after step. Only diff, source and target are checked for null.
    /// </summary>
    public SyncScript Plan(
        SchemaDiff diff,
        SchemaModel source,
        SchemaModel target,
        IReadOnlySet<string>? selected = null,
        CustomScripts? scripts = null,
        DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(diff);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Every later lookup in the source uses the model returned here, not the one passed in;
        // the target model is used as given.
        source = QualifiedReferences.MakePortable(source, mappings);

        var steps = new List<ScriptStep>();
        var excluded = new List<string>();
        var custom = scripts ?? CustomScripts.None;

        // Whitespace-only or null text adds no step. Trailing whitespace is trimmed first, then
        // trailing semicolons, so "SET x=1;;  " becomes "SET x=1".
        if (!string.IsNullOrWhiteSpace(custom.Before))
            steps.Add(new ScriptStep(ScriptPhase.BeforeScript, "(script previo)",
                custom.Before.TrimEnd().TrimEnd(';'), IsDestructive: false,
                InvolvesLargeTable: false, Note: "Script personalizado previo del proyecto."));

        // Selected.Contains uses the set's own comparer, so whether name matching ignores case
        // depends on how the caller built the set.
        var items = diff.SafeObjects.Where(item => item.NeedsSync && (selected is null || selected.Contains(item.Name))).ToImmutableArray();

        // An incompatible item is reported as "name: reason" and gets no steps at all.
        foreach (var item in items.Where(item => item.IsIncompatible))
            excluded.Add(item.Name + ": " + item.Incompatibility);
        // Only compatible items reach the planners, so every planner below sees the same filtered
        // list.
        var usable = items.Where(item => !item.IsIncompatible).ToImmutableArray();

        // The call order matters only inside a phase, because the later stable sort keeps
        // insertion order there. For example, table steps in the Constraints phase come before any
        // Constraints steps from later planners.
        PlanTables(steps, usable, source, target);
        PlanViews(steps, usable, source, target);
        PlanRoutines(steps, usable, source, target);
        PlanTriggers(steps, usable, source, target);
        PlanEvents(steps, usable, source, target);
        PlanSequences(steps, usable, source, target, excluded);
        PlanUsers(steps, usable, source, target);

        // Treated like the before script: blank text is skipped and trailing semicolons are
        // removed.
        if (!string.IsNullOrWhiteSpace(custom.After))
            steps.Add(new ScriptStep(ScriptPhase.AfterScript, "(script posterior)",
                custom.After.TrimEnd().TrimEnd(';'), IsDestructive: false,
                InvolvesLargeTable: false, Note: "Script personalizado posterior del proyecto."));

        // The same statement can be produced from two different spots and it must not
        // run twice.
        var unique = new List<ScriptStep>();
        // The key is the phase plus the exact SQL text, compared case-sensitively. When two steps
        // match, the first one added is kept, together with its note and flags.
        var seen = new HashSet<(ScriptPhase, string)>();
        // Enumerable.OrderBy is stable, so the ScriptPhase enum order decides the run order and
        // insertion order breaks ties.
        foreach (var step in steps.OrderBy(step => step.Phase))
            if (seen.Add((step.Phase, step.Sql)))
                unique.Add(step);

        // The exclusion list is copied into the result, so later changes to the local list do not
        // affect it.
        return new SyncScript(unique.ToImmutableArray(), diff.SourceDatabase, diff.TargetDatabase,
            [.. excluded]);
    }

    // ------------------------------------------------------------------
    // tables
    // ------------------------------------------------------------------

    private void PlanTables(List<ScriptStep> steps, ImmutableArray<ObjectDiff> items, SchemaModel source, SchemaModel target)
    {
        // Only the three states below produce steps; any other state is skipped. An item whose
        // table cannot be found in the model it needs is also skipped without a message.
        foreach (var item in items.Where(i => i.Kind == DatabaseObjectKind.Table))
        {
            switch (item.State)
            {
                case DiffState.OnlyInSource:
                    var missing = source.Table(item.Name);
                    if (missing is not null)
                        PlanCreateTable(steps, missing);
                    break;

                case DiffState.OnlyInTarget:
                    // Passes the target model so that the tables still pointing at the dropped one
                    // can be found there.
                    PlanDropTable(steps, item.Name, target);
                    break;

                case DiffState.Different:
                    var sourceTable = source.Table(item.Name);
                    var targetTable = target.Table(item.Name);
                    if (sourceTable is not null && targetTable is not null)
                        PlanAlterTable(steps, item, sourceTable, targetTable, target, items);
                    break;
            }
        }
    }

    /// <summary>
    /// Splits table creation into a Table-phase statement without foreign keys and one
    /// Constraints-phase statement per key.
    /// </summary>
    private void PlanCreateTable(List<ScriptStep> steps, TableDef table)
    {
        // The fragment carries no constraints; the foreign keys come afterwards, once
        // everything they point at already exists.
        var fragment = table with { ForeignKeys = [] };
        // The with-expression makes a modified copy, so table still holds its keys for the loop
        // that follows.
        steps.Add(new ScriptStep(ScriptPhase.Table, table.Name, _dialect.CreateTable(fragment)));

        foreach (var key in table.SafeForeignKeys)
            steps.Add(new ScriptStep(ScriptPhase.Constraints, table.Name, _dialect.AddForeignKey(table.Name, NamedKey(key, table.Name))));
    }

    /// <summary>
    /// The scan covers every target table, including the one being dropped, so a key that points
    /// from the table to itself also gets its own drop step.
    /// </summary>
    private void PlanDropTable(List<ScriptStep> steps, string name, SchemaModel target)
    {
        // MySQL refuses to drop a table that other tables still point at, even when
        // those tables are about to be dropped as well, so their constraints go first.
        foreach (var other in target.SafeTables)
            foreach (var key in other.SafeForeignKeys.Where(key => string.Equals(key.ReferencedTable, name, StringComparison.OrdinalIgnoreCase)))
                steps.Add(new ScriptStep(ScriptPhase.DropDependents, other.Name, _dialect.DropForeignKey(other.Name, key.Name),
                    Note: $"«{other.Name}» apunta a «{name}»: hay que quitar la clave ajena " +
                          "antes de borrar la tabla."));

        // Marked destructive so that reviewers see the data loss; the note names the table.
        steps.Add(new ScriptStep(ScriptPhase.Table, name, _dialect.DropTable(name),
            IsDestructive: true, Note: "Se borra la tabla «" + name + "» y todos sus datos."));
    }

    /// <summary>
    /// Either hands off the whole table to PlanRecreateTable, or plans each delta separately.
    /// Columns are handled in the Table phase, and keys are split across DropDependents and
    /// Constraints.
    /// </summary>
    private void PlanAlterTable(List<ScriptStep> steps, ObjectDiff item, TableDef source, TableDef target, SchemaModel targetModel, ImmutableArray<ObjectDiff> items)
    {
        if (_options.RecreateTablesInsteadOfAltering)
        {
            PlanRecreateTable(steps, source, target, targetModel, items);
            return;
        }

        // The size guess is taken from the target table's current shape and passed to every column
        // step.
        var large = IsLikelyLarge(target);

        // Columns that are dropped take their indexes with them.
        var droppedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A separate pass runs first so that an index removal is judged against every dropped
        // column, even one whose delta comes later in the list.
        foreach (var delta in item.SafeDeltas)
            if (delta is { Category: "Columna", Kind: DeltaKind.Removed })
                droppedColumns.Add(delta.Name);

        foreach (var delta in item.SafeDeltas)
        {
            // Categories are matched by their exact text; a delta in any other category produces
            // no step.
            switch (delta.Category)
            {
                case "Columna":
                    PlanColumn(steps, delta, source, target, large);
                    break;

                case "Índice":
                    PlanIndex(steps, delta, source, target, droppedColumns);
                    break;

                case "Clave ajena":
                    PlanForeignKey(steps, delta, source, target);
                    break;
            }
        }
    }

    /// <summary>
    /// Rebuilds the table as a work table, copies the shared columns, swaps the tables with one
    /// rename, and only then drops the old data. For a table named pedidos, the work tables are
    /// oms_nueva_pedidos and oms_antigua_pedidos.
    /// </summary>
    private void PlanRecreateTable(List<ScriptStep> steps, TableDef source, TableDef target, SchemaModel targetModel, ImmutableArray<ObjectDiff> items)
    {
        var name = target.Name;
        var work = WorkTablePrefix + "nueva_" + name;
        var old = WorkTablePrefix + "antigua_" + name;

        // Outside references to a table that is being replaced are set aside first;
        // otherwise neither the copy nor the swap could go through.
        var setAside = new List<(string Table, ForeignKeyDef Key)>();
        // The table itself is skipped here; its own keys, including any that point back at it,
        // come back from the source definition further down.
        foreach (var other in targetModel.SafeTables)
            if (!string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase))
                foreach (var key in other.SafeForeignKeys.Where(key => string.Equals(key.ReferencedTable, name, StringComparison.OrdinalIgnoreCase)))
                {
                    setAside.Add((other.Name, key));
                    // Each key set aside is kept in setAside, so the same key can be added again
                    // once the swap is done.
                    steps.Add(new ScriptStep(ScriptPhase.DropDependents, other.Name, _dialect.DropForeignKey(other.Name, key.Name),
                        Note: $"«{other.Name}» apunta a «{name}», que se va a recrear: la clave " +
                            "ajena se quita ahora y se vuelve a crear al final."));
                }

        // The replacement is built next to the original, filled, and only then put in
        // its place (see below).
        steps.Add(new ScriptStep(ScriptPhase.Table, name, _dialect.CreateTable(source with { Name = work, ForeignKeys = [] }),
            Note: "Se recrea «" + name + "» en lugar de alterarla."));

        // Columns that exist on both sides.
        var columns = source.SafeColumns.Select(column => column.Name).Where(column => target.Column(column) is not null).ToImmutableArray();
        // Columns the source no longer has; their data is lost.
        var lost = target.SafeColumns.Select(column => column.Name).Where(column => source.Column(column) is null).ToImmutableArray();

        // With no shared columns, the step is only an SQL comment. It is still flagged
        // destructive, because the new table starts empty.
        if (columns.IsEmpty)
            steps.Add(new ScriptStep(ScriptPhase.Table, name,
                "-- No hay columnas en común entre el origen y el destino de «" + name + "»: las filas no se pueden copiar.",
                IsDestructive: true, Note: "«" + name + "» se recrea sin copiar filas: no hay ninguna columna en común."));
        else
            steps.Add(new ScriptStep(ScriptPhase.Table, name, _dialect.CopyRows(name, work, columns),
                IsDestructive: !lost.IsEmpty, InvolvesLargeTable: IsLikelyLarge(target),
                Note: lost.IsEmpty
                    ? $"Se copian las {columns.Length} columnas de «{name}»."
                    : $"«{name}»: no se copian las columnas que no existen en el origen " +
                        $"({string.Join(", ", lost)}). Sus datos se pierden."));

        // The table is put in place with one rename
        steps.Add(new ScriptStep(ScriptPhase.Table, name, _dialect.SwapTables(name, work, old),
            Note: "Se pone la tabla nueva en el lugar de «" + name + "» en una sola sentencia."));
        // The old copy is dropped last, so until this statement the earlier data still sits under
        // the old work-table name.
        steps.Add(new ScriptStep(ScriptPhase.Table, name, _dialect.DropTable(old),
            IsDestructive: true,
            Note: $"Se borra «{old}», que contiene los datos anteriores de «{name}». " +
                  "Hasta este paso, los datos antiguos todavía estaban ahí."));

        // The triggers went with the old table; the ones the script does not replace are created again.
        foreach (var trigger in targetModel.SafeTriggers.Where(trigger => string.Equals(trigger.Table, name, StringComparison.OrdinalIgnoreCase)
                     && !items.Any(item => item.Kind == DatabaseObjectKind.Trigger && string.Equals(item.Name, trigger.Name, StringComparison.OrdinalIgnoreCase))))
            steps.Add(new ScriptStep(ScriptPhase.Triggers, trigger.Name, _dialect.CreateTrigger(trigger), IsStatementBody: true));

        // Keys and the references that were set aside earlier.
        foreach (var key in source.SafeForeignKeys)
            steps.Add(new ScriptStep(ScriptPhase.Constraints, name, _dialect.AddForeignKey(name, NamedKey(key, name))));
        // Each set-aside key is added back on the table that owns it, not on the recreated one.
        foreach (var (table, key) in setAside)
            steps.Add(new ScriptStep(ScriptPhase.Constraints, table, _dialect.AddForeignKey(table, NamedKey(key, table)),
                Note: $"Se recupera la clave ajena de «{table}» hacia «{name}»."));
    }

    /// <summary>
    /// Emits add, drop or modify statements for one column delta; the large flag only adds a
    /// warning note and marks the step.
    /// </summary>
    private void PlanColumn(List<ScriptStep> steps, PropertyDelta delta, TableDef source, TableDef target, bool large)
    {
        // When the table is not large, the note stays empty.
        var warn = large ? $"«{target.Name}» puede ser grande: este cambio puede bloquearla un rato." : string.Empty;

        switch (delta.Kind)
        {
            case DeltaKind.Added:
                // The column is placed after its neighbour in the source; see PrecedingColumn for
                // the null and empty cases.
                var created = source.Column(delta.Name);
                if (created is not null)
                    steps.Add(new ScriptStep(ScriptPhase.Table, target.Name,
                        _dialect.AddColumn(target.Name, created, PrecedingColumn(source, created)),
                        InvolvesLargeTable: large, Note: warn));
                break;

            case DeltaKind.Removed:
                // The target name is used as is. Indexes whose every column is dropped are left
                // out in PlanIndex.
                steps.Add(new ScriptStep(ScriptPhase.Table, target.Name,
                    _dialect.DropColumn(target.Name, delta.Name),
                    IsDestructive: true, InvolvesLargeTable: large,
                    Note: $"Se borra la columna «{delta.Name}» de «{target.Name}» y sus datos."));
                break;

            case DeltaKind.Changed:
                // The check searches earlier Table-phase steps of this table for the text "MODIFY
                // COLUMN " plus the quoted name, using an exact, case-sensitive match. It
                // therefore works only while the dialect's output contains that exact text.
                var changed = source.Column(delta.Name);
                // A column already being modified in this table is not modified twice.
                if (changed is not null &&
                    !steps.Any(step => step.Phase == ScriptPhase.Table &&
                                       step.ObjectName == target.Name &&
                                       step.Sql.Contains("MODIFY COLUMN " + SqlIdentifier.Quote(delta.Name), StringComparison.Ordinal)))
                    steps.Add(new ScriptStep(ScriptPhase.Table, target.Name,
                        _dialect.ModifyColumn(target.Name, changed),
                        IsDestructive: delta.IsDestructive, InvolvesLargeTable: large,
                        Note: delta.IsDestructive
                            ? $"«{target.Name}.{delta.Name}» puede perder datos: {delta.Display}"
                            : warn));
                break;
        }
    }

    /// <summary>
    /// Index deltas name their index by the display text from IndexDisplay, and that text is how
    /// both sides are looked up.
    /// </summary>
    private void PlanIndex(List<ScriptStep> steps, PropertyDelta delta, TableDef source, TableDef target, HashSet<string> droppedColumns)
    {
        switch (delta.Kind)
        {
            case DeltaKind.Added:
                var created = FindIndexByDisplay(source, delta.Name);
                if (created is not null)
                    steps.Add(new ScriptStep(ScriptPhase.Table, target.Name, _dialect.AddIndex(target.Name, created)));
                break;

            case DeltaKind.Removed:
                // Dropping a column drops its indexes along with it
                var extra = FindIndexByDisplay(target, delta.Name);
                // A removed index whose columns are all dropped in this same table is left to
                // disappear with them, so no separate DROP INDEX is written for it.
                if (extra is not null && !GoesAwayWithItsColumns(extra, droppedColumns))
                    steps.Add(new ScriptStep(ScriptPhase.Table, target.Name, _dialect.DropIndex(target.Name, IndexNameOf(extra))));
                break;

            case DeltaKind.Changed:
                // A changed index becomes a drop of the target index followed by an add of the
                // source index, both in the Table phase. If either side is missing, nothing is
                // written.
                var sourceIndex = FindIndexByDisplay(source, delta.Name);
                if (sourceIndex is not null)
                {
                    var targetIndex = FindIndexByDisplay(target, delta.Name);
                    if (targetIndex is not null)
                    {
                        steps.Add(new ScriptStep(ScriptPhase.Table, target.Name, _dialect.DropIndex(target.Name, IndexNameOf(targetIndex))));
                        steps.Add(new ScriptStep(ScriptPhase.Table, target.Name, _dialect.AddIndex(target.Name, sourceIndex)));
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Key removals go into DropDependents and additions into Constraints, so a changed key is
    /// dropped in the earlier phase and added again in the later one.
    /// </summary>
    private void PlanForeignKey(List<ScriptStep> steps, PropertyDelta delta, TableDef source, TableDef target)
    {
        switch (delta.Kind)
        {
            case DeltaKind.Added:
                var created = FindForeignKeyByDisplay(source, delta.Name);
                if (created is not null)
                    steps.Add(new ScriptStep(ScriptPhase.Constraints, target.Name,
                        _dialect.AddForeignKey(target.Name, NamedKey(created, target.Name))));
                break;

            case DeltaKind.Removed:
                var extra = FindForeignKeyByDisplay(target, delta.Name);
                if (extra is not null)
                    steps.Add(new ScriptStep(ScriptPhase.DropDependents, target.Name,
                        _dialect.DropForeignKey(target.Name, extra.Name)));
                break;

            case DeltaKind.Changed:
                var sourceKey = FindForeignKeyByDisplay(source, delta.Name);
                if (sourceKey is not null)
                {
                    var targetKey = FindForeignKeyByDisplay(target, delta.Name);
                    if (targetKey is not null)
                    {
                        steps.Add(new ScriptStep(ScriptPhase.DropDependents, target.Name,
                            _dialect.DropForeignKey(target.Name, targetKey.Name)));
                        steps.Add(new ScriptStep(ScriptPhase.Constraints, target.Name,
                            _dialect.AddForeignKey(target.Name, NamedKey(sourceKey, target.Name))));
                    }
                }
                break;
        }
    }

    // ------------------------------------------------------------------
    // users and roles
    // ------------------------------------------------------------------

    private void PlanUsers(List<ScriptStep> steps, ImmutableArray<ObjectDiff> usable, SchemaModel source, SchemaModel target)
    {
        // Users and roles share one pass; nothing is planned when neither appears in the diff.
        var users = usable.Where(i => i.Kind is DatabaseObjectKind.User or DatabaseObjectKind.Role).ToImmutableArray();
        if (users.IsEmpty)
            return;

        // Roles are granted to accounts, so they are handled first.
        foreach (var item in users.OrderByDescending(item => item.Kind == DatabaseObjectKind.Role))
        {
            // Both lookups match the account's display text exactly and case-sensitively; see
            // Find.
            var inSource = Find(source, item.Name);
            var inTarget = Find(target, item.Name);

            switch (item.State)
            {
                case DiffState.OnlyInSource:
                    if (inSource is not null)
                        PlanCreateUser(steps, inSource);
                    break;

                case DiffState.OnlyInTarget:
                    if (inTarget is not null)
                        steps.Add(new ScriptStep(ScriptPhase.Users, item.Name, _dialect.DropUser(inTarget),
                            IsDestructive: true, Note: "Borra la cuenta " + item.Name + " del destino. " +
                                                       "Quien la use dejará de poder conectarse."));
                    break;

                case DiffState.Different:
                    if (inSource is not null && inTarget is not null)
                        PlanAlterUser(steps, inSource, inTarget);
                    break;
            }
        }
    }

    /// <summary>
    /// Creates the account, then its grants, then the roles granted to it, then its default roles.
    /// All of these are Users-phase steps keyed by the account display.
    /// </summary>
    private void PlanCreateUser(List<ScriptStep> steps, UserDef user)
    {
        steps.Add(new ScriptStep(ScriptPhase.Users, user.Account.Display, _dialect.CreateUser(user),
            Note: user.IsRole
                ? string.Empty
                : "La contraseña NO se copia del origen: la cuenta se crea con una contraseña " +
                  "marcador que hay que cambiar a mano."));

        foreach (var grant in user.SafeGrants)
            steps.Add(new ScriptStep(ScriptPhase.Users, user.Account.Display, _dialect.Grant(user, grant)));
        foreach (var role in user.SafeGrantedRoles)
            steps.Add(new ScriptStep(ScriptPhase.Users, user.Account.Display, _dialect.GrantRole(user, role)));

        // Passing no target makes PlanDefaultRoles treat the account as new.
        PlanDefaultRoles(steps, user, target: null);
    }

    /// <summary>
    /// Brings a target account's grants, granted roles and default roles in line with the source,
    /// revoking what is extra and granting what is missing.
    /// </summary>
    private void PlanAlterUser(List<ScriptStep> steps, UserDef source, UserDef target)
    {
        // Permissions the source has that the target does not
        foreach (var grant in source.SafeGrants)
        {
            // Grants are paired by MatchKey. A pair is skipped only when the privilege lists are
            // equal in the same order, ignoring case, and the grant option matches. So [SELECT,
            // INSERT] against [INSERT, SELECT] is still planned; nothing is surplus, and GRANT is
            // written again.
            var existing = target.SafeGrants.FirstOrDefault(other => other.MatchKey == grant.MatchKey);
            if (existing is not null && existing.SafePrivileges.SequenceEqual(grant.SafePrivileges, StringComparer.OrdinalIgnoreCase)
                && existing.WithGrantOption == grant.WithGrantOption)
                continue;

            // GRANT merges with what is already there, so what the target has beyond the source
            // (privileges or the grant option) is revoked first; then adding the new ones is enough.
            var surplus = existing?.SafePrivileges.Except(grant.SafePrivileges, StringComparer.OrdinalIgnoreCase).ToList() ?? [];
            // Example: the target has SELECT and INSERT with the grant option, and the source has
            // only SELECT without it. Surplus becomes [INSERT, GRANT OPTION], which is revoked
            // before SELECT is granted.
            if (existing is { WithGrantOption: true } && !grant.WithGrantOption)
                surplus.Add("GRANT OPTION");
            // The revoke is built from the target's grant with only its surplus privileges, and is
            // aimed at the target account.
            if (existing is not null && surplus.Count > 0)
                steps.Add(new ScriptStep(ScriptPhase.Users, source.Account.Display, _dialect.Revoke(target, existing with { Privileges = [.. surplus] }),
                    IsDestructive: true, Note: "Revoca permisos de " + source.Account.Display + "."));
            // GRANT is written even when only a revoke was needed, since the source grant is
            // re-applied in full.
            steps.Add(new ScriptStep(ScriptPhase.Users, source.Account.Display, _dialect.Grant(source, grant)));
        }

        // Permissions the target has that the source does not.
        foreach (var grant in target.SafeGrants)
        {
            // A target grant with no matching MatchKey in the source is revoked whole, with every
            // privilege it lists.
            if (!source.SafeGrants.Any(other => other.MatchKey == grant.MatchKey))
                steps.Add(new ScriptStep(ScriptPhase.Users, source.Account.Display, _dialect.Revoke(target, grant),
                    IsDestructive: true, Note: "Revoca permisos de " + source.Account.Display + "."));
        }

        // Roles, in the same way.
        foreach (var role in source.SafeGrantedRoles.Where(role => !target.SafeGrantedRoles.Contains(role)))
            steps.Add(new ScriptStep(ScriptPhase.Users, source.Account.Display, _dialect.GrantRole(source, role)));
        // Role presence is checked with the role type's default equality.
        foreach (var role in target.SafeGrantedRoles.Where(role => !source.SafeGrantedRoles.Contains(role)))
            steps.Add(new ScriptStep(ScriptPhase.Users, source.Account.Display, _dialect.RevokeRole(target, role),
                IsDestructive: true, Note: $"Quita el rol {role.Display} a {source.Account.Display}."));

        // Default roles are compared last, after grants and roles have been settled.
        PlanDefaultRoles(steps, source, target);
    }

    /// <summary>
    /// Writes a SET DEFAULT ROLE step only when the described defaults differ, or when a new
    /// account has some defaults to set.
    /// </summary>
    private void PlanDefaultRoles(List<ScriptStep> steps, UserDef source, UserDef? target)
    {
        // A role has no settings of its own worth carrying over.
        if (source.IsRole)
            return;

        // The two sides are compared as description strings, exactly and case-sensitively; the
        // same string is reused in the note.
        var wanted = UserComparer.DescribeDefaults(source);
        if (target is not null && string.Equals(wanted, UserComparer.DescribeDefaults(target), StringComparison.Ordinal))
            return;

        // Setting them to NONE when the target had none is harmless, but pointless.
        if (target is null && source.SafeDefaultRoles.IsEmpty)
            return;

        // An empty default-role list is flagged destructive, because the account then connects
        // with no role active.
        steps.Add(new ScriptStep(ScriptPhase.Users, source.Account.Display, _dialect.SetDefaultRoles(source),
            IsDestructive: source.SafeDefaultRoles.IsEmpty,
            Note: source.SafeDefaultRoles.IsEmpty
                ? source.Account.Display + " se queda sin roles al conectar: entrará sin los permisos que le daban."
                : source.Account.Display + " activará al conectar: " + wanted + "."));
    }

    /// <summary>
    /// Returns the first account whose display matches exactly and case-sensitively, or null when
    /// there is none.
    /// </summary>
    private static UserDef? Find(SchemaModel model, string display)
        => model.SafeUsers.FirstOrDefault(user => string.Equals(user.Account.Display, display, StringComparison.Ordinal));

    // ------------------------------------------------------------------
    // views, routines, triggers, events, sequences
    // ------------------------------------------------------------------

    private void PlanViews(List<ScriptStep> steps, ImmutableArray<ObjectDiff> items, SchemaModel source, SchemaModel target)
    {
        // A view may read another view, so the ones to create are ordered by dependency.
        var created = new List<ViewDef>();

        // A view that exists only in the target is dropped in DropViews. In every other state, the
        // source definition is collected to be created.
        foreach (var item in items.Where(i => i.Kind == DatabaseObjectKind.View))
        {
            if (item.State == DiffState.OnlyInTarget)
            {
                steps.Add(new ScriptStep(ScriptPhase.DropViews, item.Name, _dialect.DropView(item.Name),
                    IsDestructive: true, Note: "Se borra la vista «" + item.Name + "»."));
                continue;
            }

            var view = source.View(item.Name);
            if (view is not null)
                created.Add(view);
        }

        // Only creation is ordered. Drops were added above in diff order.
        foreach (var view in SortViewsByDependency(created))
            steps.Add(new ScriptStep(ScriptPhase.Views, view.Name, _dialect.CreateView(view)));
    }

    /// <summary>
    /// Orders views so that a view comes after any view it reads. A cycle between views
    /// cannot be ordered; the visit simply stops where the cycle closes.
    /// </summary>
    private static IEnumerable<ViewDef> SortViewsByDependency(List<ViewDef> views)
    {
        var byName = new Dictionary<string, ViewDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in views)
            byName[view.Name] = view;

        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<ViewDef>();

        // A depth-first visit that emits a view only after every other view its definition
        // mentions. Any case-insensitive occurrence of another view's name counts, even inside a
        // longer word.
        void Visit(ViewDef view)
        {
            // Visiting holds the views on the current path. Example cycle: a reads b and b reads
            // a. Visiting a leads to b, then b's visit to a returns at once, so b is emitted first
            // and then a.
            if (emitted.Contains(view.Name) || !visiting.Add(view.Name))
                return;

            foreach (var other in views)
                if (!string.Equals(other.Name, view.Name, StringComparison.OrdinalIgnoreCase)
                    && view.Definition.Contains(other.Name, StringComparison.OrdinalIgnoreCase))
                    Visit(other);

            // The view leaves the path before it is emitted, so another branch can still reach it
            // and simply find it already emitted.
            visiting.Remove(view.Name);
            if (emitted.Add(view.Name))
                ordered.Add(view);
        }

        // The outer loop follows input order, so views with no dependency between them keep their
        // diff order.
        foreach (var view in views)
            Visit(view);

        return ordered;
    }

    /// <summary>
    /// Any state other than OnlyInTarget becomes a drop followed by a create from the source. That
    /// drop is not flagged destructive, because the routine is written back at once.
    /// </summary>
    private void PlanRoutines(List<ScriptStep> steps, ImmutableArray<ObjectDiff> items, SchemaModel source, SchemaModel target)
    {
        foreach (var item in items.Where(i => i.Kind is DatabaseObjectKind.Procedure or DatabaseObjectKind.Function))
        {
            // Diff items carry an object kind, but routines are looked up by RoutineKind, so the
            // two must be converted.
            var kind = RoutineKindOf(item);

            if (item.State == DiffState.OnlyInTarget)
            {
                var routine = target.SafeRoutines.FirstOrDefault(routine => routine.Kind == kind && string.Equals(routine.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                if (routine is not null)
                    steps.Add(new ScriptStep(ScriptPhase.Routines, item.Name, _dialect.DropRoutine(routine),
                        IsDestructive: true, Note: "Se borra «" + item.Name + "»."));
            }
            else
            {
                var routine = source.SafeRoutines.FirstOrDefault(routine => routine.Kind == kind && string.Equals(routine.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                if (routine is not null)
                {
                    steps.Add(new ScriptStep(ScriptPhase.Routines, item.Name, _dialect.DropRoutine(routine)));
                    steps.Add(new ScriptStep(ScriptPhase.Routines, item.Name, _dialect.CreateRoutine(routine),
                        IsStatementBody: true));
                }
            }
        }
    }

    /// <summary>
    /// Drops go into DropTriggers and creations into Triggers, so a replaced trigger is removed in
    /// one phase and written in another.
    /// </summary>
    private void PlanTriggers(List<ScriptStep> steps, ImmutableArray<ObjectDiff> items, SchemaModel source, SchemaModel target)
    {
        foreach (var item in items.Where(i => i.Kind == DatabaseObjectKind.Trigger))
        {
            if (item.State == DiffState.OnlyInTarget)
            {
                steps.Add(new ScriptStep(ScriptPhase.DropTriggers, item.Name, _dialect.DropTrigger(item.Name),
                    IsDestructive: true, Note: "Se borra el trigger «" + item.Name + "»."));
                continue;
            }

            // Triggers are looked up by name alone, ignoring case.
            var trigger = source.SafeTriggers.FirstOrDefault(t => string.Equals(t.Name, item.Name, StringComparison.OrdinalIgnoreCase));
            if (trigger is not null)
            {
                steps.Add(new ScriptStep(ScriptPhase.DropTriggers, item.Name, _dialect.DropTrigger(item.Name)));
                steps.Add(new ScriptStep(ScriptPhase.Triggers, item.Name, _dialect.CreateTrigger(trigger),
                    IsStatementBody: true));
            }
        }
    }

    /// <summary>
    /// Events put both the drop and the create in the one Events phase, so the drop must stay ahead
    /// of the create in insertion order.
    /// </summary>
    private void PlanEvents(List<ScriptStep> steps, ImmutableArray<ObjectDiff> items, SchemaModel source, SchemaModel target)
    {
        foreach (var item in items.Where(i => i.Kind == DatabaseObjectKind.Event))
        {
            if (item.State == DiffState.OnlyInTarget)
            {
                steps.Add(new ScriptStep(ScriptPhase.Events, item.Name, _dialect.DropEvent(item.Name),
                    IsDestructive: true, Note: "Se borra el evento «" + item.Name + "»."));
                continue;
            }

            var evt = source.SafeEvents.FirstOrDefault(e => string.Equals(e.Name, item.Name, StringComparison.OrdinalIgnoreCase));
            if (evt is not null)
            {
                steps.Add(new ScriptStep(ScriptPhase.Events, item.Name, _dialect.DropEvent(item.Name)));
                // The body is treated as a multi-statement body only when it contains a semicolon.
                steps.Add(new ScriptStep(ScriptPhase.Events, item.Name, _dialect.CreateEvent(evt),
                    IsStatementBody: evt.Body.Contains(';')));
            }
        }
    }

    /// <summary>
    /// On a server without sequences, every sequence item, drops included, is listed as excluded
    /// instead of planned.
    /// </summary>
    private void PlanSequences(List<ScriptStep> steps, ImmutableArray<ObjectDiff> items, SchemaModel source, SchemaModel target, List<string> excluded)
    {
        foreach (var item in items.Where(i => i.Kind == DatabaseObjectKind.Sequence))
        {
            if (!_dialect.Server.SupportsSequences)
            {
                excluded.Add(item.Name + ": el destino no admite secuencias.");
                continue;
            }

            if (item.State == DiffState.OnlyInTarget)
            {
                steps.Add(new ScriptStep(ScriptPhase.Sequences, item.Name, _dialect.DropSequence(item.Name),
                    IsDestructive: true, Note: "Se borra la secuencia «" + item.Name + "»."));
                continue;
            }

            var sequence = source.SafeSequences.FirstOrDefault(s => string.Equals(s.Name, item.Name, StringComparison.OrdinalIgnoreCase));
            if (sequence is not null)
            {
                // An existing sequence is dropped and created again only when it differs; one that
                // exists only in the source is just created.
                if (item.State == DiffState.Different)
                    steps.Add(new ScriptStep(ScriptPhase.Sequences, item.Name, _dialect.DropSequence(item.Name)));
                steps.Add(new ScriptStep(ScriptPhase.Sequences, item.Name, _dialect.CreateSequence(sequence)));
            }
        }
    }

    // ------------------------------------------------------------------
    // shared helpers
    // ------------------------------------------------------------------

    private static ForeignKeyDef NamedKey(ForeignKeyDef key, string table)
    {
        // The key keeps the source name, so the target stays recognisable when it is
        // compared again afterwards.
        return key;
    }

    /// <summary>
    /// Returns null when the column is not in the ordered list, an empty string when it comes
    /// first, and otherwise the name of the column before it. With ordinals id 1, name 2 and email
    /// 3, adding email gives "name".
    /// </summary>
    private static string? PrecedingColumn(TableDef source, ColumnDef column)
    {
        var ordered = source.SafeColumns.OrderBy(c => c.Ordinal).ToImmutableArray();
        var index = ordered.IndexOf(column);

        return index switch
        {
            -1 => null,
            0 => string.Empty,
            _ => ordered[index - 1].Name
        };
    }

    /// <summary>
    /// Guesses size from schema shape rather than row count. For example, 21 columns or 6 indexes
    /// is enough to return true.
    /// </summary>
    private static bool IsLikelyLarge(TableDef table)
        => table.SafeColumns.Length > 20 || table.SafeIndexes.Length > 5;

    /// <summary>
    /// True only when some columns are dropped and every column of the index is among them. For an
    /// index on (a, b), dropping {a} gives false, while dropping {a, b} gives true.
    /// </summary>
    private static bool GoesAwayWithItsColumns(IndexDef index, HashSet<string> droppedColumns)
        => droppedColumns.Count > 0 && !index.SafeColumns.IsEmpty && index.SafeColumns.All(column => droppedColumns.Contains(column.Name));

    /// <summary>
    /// Matches the display text ignoring case, and returns the first matching index.
    /// </summary>
    private static IndexDef? FindIndexByDisplay(TableDef table, string display)
        => table.SafeIndexes.FirstOrDefault(index => string.Equals(IndexDisplay(index), display, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The display text is PRIMARY for the primary key, the index name when there is one, and
    /// otherwise the column list, such as "(a, b)".
    /// </summary>
    private static string IndexDisplay(IndexDef index)
        => index.IsPrimary ? "PRIMARY" : string.IsNullOrEmpty(index.Name)
            ? "(" + string.Join(", ", index.SafeColumns.Select(column => column.Name)) + ")"
            : index.Name;

    /// <summary>
    /// This name is what the drop statement uses, so the primary key is addressed as PRIMARY.
    /// </summary>
    private static string IndexNameOf(IndexDef index)
        => index.IsPrimary ? "PRIMARY" : index.Name;

    private static ForeignKeyDef? FindForeignKeyByDisplay(TableDef table, string display)
        => table.SafeForeignKeys.FirstOrDefault(key => string.Equals(ForeignKeyDisplay(key), display, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An unnamed key is shown by its columns and target, such as "(cliente_id) → clientes".
    /// </summary>
    private static string ForeignKeyDisplay(ForeignKeyDef key)
        => string.IsNullOrEmpty(key.Name) ? "(" + string.Join(", ", key.Columns) + ") → " + key.ReferencedTable : key.Name;

    /// <summary>
    /// Any kind other than Function maps to Procedure.
    /// </summary>
    internal static RoutineKind RoutineKindOf(ObjectDiff item)
        => item.Kind == DatabaseObjectKind.Function ? RoutineKind.Function : RoutineKind.Procedure;
}
