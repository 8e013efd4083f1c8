/*
 * Immutable description of a scheduled event; the interval fields, schedule times and text
 * settings all have defaults when omitted.
 */
namespace PellaRix.Core.Schema;

public sealed record EventDef(
    string Name,
    string Body,
    string IntervalValue = "",
    string IntervalField = "",
    DateTime? ExecuteAt = null,
    DateTime? StartsAt = null,
    DateTime? EndsAt = null,
    string Status = "ENABLED",
    string OnCompletion = "NOT PRESERVE",
    string Definer = "",
    string Comment = "")
{
    /// <summary>
    /// Any non-blank IntervalValue marks the event as recurring; an empty or whitespace-only value
    /// does not.
    /// </summary>
    public bool IsRecurring => !string.IsNullOrWhiteSpace(IntervalValue);
}
