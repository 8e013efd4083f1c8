/*
 * Immutable trigger description; Definer and both ordering fields default to empty strings.
 */
namespace PellaRix.Core.Schema;

public sealed record TriggerDef(
    string Name,
    string Table,
    TriggerTiming Timing,
    TriggerEvent Event,
    string Statement,
    string Definer = "",
    string OrderAction = "",
    string OrderName = "");
