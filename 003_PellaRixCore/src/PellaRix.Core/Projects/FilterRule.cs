using System.Text.RegularExpressions;
using PellaRix.Core.Catalog;

namespace PellaRix.Core.Projects;

/// <summary>
/// Regla de filtro de un proyecto: incluye o excluye los objetos de base de datos cuyo nombre coincide con un patrón.
///
/// Sin tipo (<see cref="Kind"/> = <c>null</c>) se aplica a todos los tipos de objeto.
/// </summary>
public sealed record FilterRule(DatabaseObjectKind? Kind, string Pattern, FilterAction Action = FilterAction.Exclude)
{
    public bool AppliesTo(DatabaseObjectKind kind) =>
        Kind is null || Kind == kind;

    private (string Pattern, Regex Regex)? _compiled;

    /// <summary>
    /// Compara el nombre con el patrón, sin distinguir mayúsculas: <c>%</c> y <c>*</c> por cualquier secuencia,
    /// <c>_</c> y <c>?</c> por un carácter. Sin patrón, coincide todo.
    /// </summary>
    public bool Matches(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // A pattern of only spaces also matches every name.
        if (string.IsNullOrWhiteSpace(Pattern))
            return true;

        // A record copy made with "with" carries the cached regex along. The stored pattern is
        // compared so that a changed Pattern forces a recompile.
        if (_compiled is not { } compiled || compiled.Pattern != Pattern)
            _compiled = compiled = (Pattern, Compile(Pattern));
        return compiled.Regex.IsMatch(name);
    }

    private static Regex Compile(string pattern)
    {
        var sb = new System.Text.StringBuilder("^");
        foreach (var ch in pattern)
        {
            // "_" and "?" are always wildcards, so a literal underscore cannot be expressed. Every
            // other char is escaped, so it matches only itself.
            sb.Append(ch switch
            {
                '%' or '*' => ".*",
                '?' or '_' => ".",
                _ => Regex.Escape(ch.ToString()),
            });
        }

        // Anchored at both ends, so the pattern must cover the whole name.
        sb.Append('$');
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Dos reglas son iguales por su tipo, patrón y acción; el patrón ya compilado no cuenta.</summary>
    public bool Equals(FilterRule? other) =>
        other is not null && Kind == other.Kind && Pattern == other.Pattern && Action == other.Action;

    public override int GetHashCode() => HashCode.Combine(Kind, Pattern, Action);
}
