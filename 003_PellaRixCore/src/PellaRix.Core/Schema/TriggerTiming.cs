namespace PellaRix.Core.Schema;

/// <summary>When a trigger fires relative to the statement it watches.</summary>
public enum TriggerTiming
{
    /// <summary>
    /// Before = 0 and After = 1 by declaration order, so swapping the lines swaps their values.
    /// </summary>
    Before,
    After,
}
