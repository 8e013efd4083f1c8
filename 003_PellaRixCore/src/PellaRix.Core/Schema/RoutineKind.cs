namespace PellaRix.Core.Schema;

/// <summary>The two flavors of server-side code objects studio supports.</summary>
public enum RoutineKind
{
    /// <summary>
    /// Values follow declaration order (Procedure = 0, Function = 1), so reordering changes them.
    /// </summary>
    Procedure,
    Function,
}
