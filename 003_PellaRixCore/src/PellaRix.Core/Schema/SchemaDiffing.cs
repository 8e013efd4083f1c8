using PellaRix.Core.Connections;

namespace PellaRix.Core.Schema;

/// <summary>One step of a script that transforms the source schema into the target.</summary>
public sealed record ScriptStep(
    ScriptPhase Phase,
    string ObjectName,
    string Sql,
    bool IsDestructive = false,
    bool InvolvesLargeTable = false,
    string Note = "",
    bool IsStatementBody = false)
{
    public bool HasWarning => !string.IsNullOrWhiteSpace(Note);
}
