/*
 * Immutable description of a routine whose parameter list may be left as default. SafeParameters
 * turns that into an empty list, so ParameterSignature can safely format the parameters.
 */
using System.Collections.Immutable;

namespace PellaRix.Core.Schema;

public sealed record RoutineDef(
    string Name,
    RoutineKind Kind,
    string Body,
    string ReturnType = "",
    ImmutableArray<ParameterDef> Parameters = default,
    bool IsDeterministic = false,
    string DataAccess = "CONTAINS SQL",
    string SecurityType = "DEFINER",
    string Definer = "",
    string Comment = "")
{
    /// <summary>
    /// Enumerating a default ImmutableArray throws, so the default is replaced by Empty.
    /// </summary>
    public ImmutableArray<ParameterDef> SafeParameters =>
        Parameters.IsDefault ? ImmutableArray<ParameterDef>.Empty : Parameters;

    /// <summary>
    /// Return-mode entries are dropped and the rest are sorted by Ordinal. Each is written as "mode
    /// name type", and entries are joined with ", "; no parameters gives "".
    /// </summary>
    public string ParameterSignature => string.Join(", ",
        SafeParameters.Where(parameter => parameter.Mode != ParameterMode.Return)
            .OrderBy(parameter => parameter.Ordinal)
            .Select(parameter => $"{parameter.Mode} {parameter.Name} {parameter.DataType}"));
}
