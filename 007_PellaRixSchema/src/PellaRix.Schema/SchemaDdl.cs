/*
 * Looks up one schema object of the requested kind by name, using the model's own name comparer,
 * and returns whatever the dialect's matching Create method renders for it. A kind with no match,
 * or a kind the switch does not list, yields an empty string instead of throwing. Sequences also
 * yield an empty string when the dialect's server reports no sequence support.
 */
using PellaRix.Core.Catalog;
using PellaRix.Core.Schema;

namespace PellaRix.Schema;

public static class SchemaDdl
{
    public static string For(SchemaModel model, DatabaseObjectKind kind, string name, IScriptDialect dialect)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(dialect);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var names = model.NameComparer;
        return kind switch
        {
            DatabaseObjectKind.Table => model.SafeTables.FirstOrDefault(table => names.Equals(table.Name, name)) is { } table ? dialect.CreateTable(table) : string.Empty,
            DatabaseObjectKind.View => model.SafeViews.FirstOrDefault(view => names.Equals(view.Name, name)) is { } view ? dialect.CreateView(view) : string.Empty,
            DatabaseObjectKind.Procedure => Routine(model, name, RoutineKind.Procedure, dialect, names),
            DatabaseObjectKind.Function => Routine(model, name, RoutineKind.Function, dialect, names),
            DatabaseObjectKind.Trigger => model.SafeTriggers.FirstOrDefault(trigger => names.Equals(trigger.Name, name)) is { } trigger ? dialect.CreateTrigger(trigger) : string.Empty,
            DatabaseObjectKind.Event => model.SafeEvents.FirstOrDefault(scheduled => names.Equals(scheduled.Name, name)) is { } scheduled ? dialect.CreateEvent(scheduled) : string.Empty,
            DatabaseObjectKind.Sequence => model.SafeSequences.FirstOrDefault(sequence => names.Equals(sequence.Name, name)) is { } sequence && dialect.Server.SupportsSequences ? dialect.CreateSequence(sequence) : string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Procedures and functions share one routine list, so matching on kind as well as name keeps a
    /// procedure from being returned for a function of the same name.
    /// </summary>
    private static string Routine(SchemaModel model, string name, RoutineKind kind, IScriptDialect dialect, StringComparer names)
    {
        var routine = model.SafeRoutines.FirstOrDefault(routine => routine.Kind == kind && names.Equals(routine.Name, name));
        return routine is null ? string.Empty : dialect.CreateRoutine(routine);
    }
}
