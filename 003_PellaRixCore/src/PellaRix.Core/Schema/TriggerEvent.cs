namespace PellaRix.Core.Schema;

/// <summary>DML event a trigger fires on.</summary>
public enum TriggerEvent
{
    /// <summary>
    /// Values follow declaration order (Insert = 0, Update = 1, Delete = 2), so reordering
    /// renumbers them.
    /// </summary>
    Insert,
    Update,
    Delete,
}
