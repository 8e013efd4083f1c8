/*
 * Holds an immutable snapshot of one database's catalog objects, grouped by kind, plus the
 * sequence definition type. Array members left at default are read through the Safe properties,
 * which return an empty array instead, so callers can enumerate and take lengths without checking
 * IsDefault. Name lookups use the server's identifier comparer, and per-kind names and counts both
 * go through NamesOf.
 */
using System.Collections.Immutable;
using PellaRix.Core.Catalog;
using PellaRix.Core.Connections;

namespace PellaRix.Core.Schema;

public sealed record SequenceDef(
    string Name,
    long StartValue = 1,
    long Increment = 1,
    long? MinValue = null,
    long? MaxValue = null,
    long CacheSize = 1000,
    bool Cycles = false);

/// <summary>
/// One active database (schema): every object, grouped by kind.
/// </summary>
public sealed record SchemaModel(
    string Name,
    ServerInfo Server,
    string CharacterSet = "",
    string Collation = "",
    ImmutableArray<TableDef> Tables = default,
    ImmutableArray<ViewDef> Views = default,
    ImmutableArray<RoutineDef> Routines = default,
    ImmutableArray<TriggerDef> Triggers = default,
    ImmutableArray<EventDef> Events = default,
    ImmutableArray<SequenceDef> Sequences = default,
    ImmutableArray<UserDef> Users = default,
    string GrantsUnavailable = "")
{
    /// <summary>
    /// Every array is default here, so each Safe property yields an empty array and ObjectCount is
    /// 0.
    /// </summary>
    public static SchemaModel Empty { get; } = new(string.Empty, ServerInfo.Unknown);

    /// <summary>
    /// A default ImmutableArray has no backing array and cannot be enumerated or measured, so each
    /// Safe property swaps it for an empty one.
    /// </summary>
    public ImmutableArray<TableDef> SafeTables => Tables.IsDefault ? [] : Tables;
    public ImmutableArray<ViewDef> SafeViews => Views.IsDefault ? [] : Views;
    public ImmutableArray<RoutineDef> SafeRoutines => Routines.IsDefault ? [] : Routines;
    public ImmutableArray<TriggerDef> SafeTriggers => Triggers.IsDefault ? [] : Triggers;
    public ImmutableArray<EventDef> SafeEvents => Events.IsDefault ? [] : Events;
    public ImmutableArray<SequenceDef> SafeSequences => Sequences.IsDefault ? [] : Sequences;
    /// <summary>
    /// Users is normalized once in the property initializer, which is why SafeUsers returns it
    /// without its own IsDefault check.
    /// </summary>
    public ImmutableArray<UserDef> Users { get; init; } = Users.IsDefault ? [] : Users;
    public ImmutableArray<UserDef> SafeUsers => Users;
    /// <summary>
    /// Accounts and Roles split users on IsRole, so each user appears in exactly one of them.
    /// </summary>
    public IEnumerable<UserDef> Accounts => SafeUsers.Where(user => !user.IsRole);
    public IEnumerable<UserDef> Roles => SafeUsers.Where(user => user.IsRole);
    /// <summary>
    /// Matches with AccountName equality and returns the first hit, or null when none matches.
    /// </summary>
    public UserDef? User(AccountName account) => SafeUsers.FirstOrDefault(user => user.Account == account);
    public IEnumerable<RoutineDef> Procedures => SafeRoutines.Where(routine => routine.Kind == RoutineKind.Procedure);
    public IEnumerable<RoutineDef> Functions => SafeRoutines.Where(routine => routine.Kind == RoutineKind.Function);

    /// <summary>How many objects the explorer tree would show for this database.</summary>
    public int ObjectCount =>
        SafeTables.Length + SafeViews.Length + SafeRoutines.Length + SafeTriggers.Length + SafeEvents.Length + SafeSequences.Length;

    /// <summary>Name comparer matching how the server compares identifiers.</summary>
    public StringComparer NameComparer => Server.NameComparer;

    /// <summary>
    /// Case sensitivity follows the server, for example "Orders" finds "orders" only where the
    /// comparer ignores case; the first match wins.
    /// </summary>
    public TableDef? Table(string name) => SafeTables.FirstOrDefault(table => NameComparer.Equals(table.Name, name));
    public ViewDef? View(string name) => SafeViews.FirstOrDefault(view => NameComparer.Equals(view.Name, name));

    /// <summary>Names of a kind, in catalog order.</summary>
    public IEnumerable<string> NamesOf(DatabaseObjectKind kind) => kind switch
    {
        DatabaseObjectKind.Table => SafeTables.Select(table => table.Name),
        DatabaseObjectKind.View => SafeViews.Select(view => view.Name),
        DatabaseObjectKind.Procedure => Procedures.Select(routine => routine.Name),
        DatabaseObjectKind.Function => Functions.Select(routine => routine.Name),
        DatabaseObjectKind.Trigger => SafeTriggers.Select(trigger => trigger.Name),
        DatabaseObjectKind.Event => SafeEvents.Select(ev => ev.Name),
        DatabaseObjectKind.Sequence => SafeSequences.Select(sequence => sequence.Name),
        _ => [],
    };

    /// <summary>
    /// Enumerates NamesOf each call, so unlisted kinds count 0 and Procedure rescans every routine.
    /// </summary>
    public int CountOf(DatabaseObjectKind kind) => NamesOf(kind).Count();
}
