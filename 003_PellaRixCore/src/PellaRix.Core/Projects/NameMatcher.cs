using System.Collections.Immutable;
using System.Globalization;

namespace PellaRix.Core.Projects;

/// <summary>
/// Correspondencia propuesta entre una columna del origen y una del destino que no se llaman igual, con su
/// puntuación de 0 a 100 y el motivo.
/// </summary>
public sealed record NameMatch(string Source, string Target, int Score, string Reason)
{
    /// <summary>99 y más: mismo nombre salvo mayúsculas, espacios o guiones.</summary>
    public bool IsConfident => Score >= 99;
}

public static class NameMatcher
{
    /// <summary>Puntuación mínima por omisión para proponer un emparejamiento.</summary>
    public const int MinimumScore = 70;

    /// <summary>
    /// Empareja uno a uno los orígenes sin destino del mismo nombre con los destinos más parecidos, de mayor a menor
    /// puntuación. El resultado va ordenado por nombre de origen.
    /// </summary>
    public static ImmutableArray<NameMatch> Match(
        IEnumerable<string> sources, IEnumerable<string> targets, int minimumScore = MinimumScore)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(targets);

        // Materialised because every source scans the whole target list.
        var targetList = targets.ToList();
        var candidates = new List<NameMatch>();
        // Targets that some source has by exact name are reserved here, so no other source can be
        // matched to them.
        var usedTargets = new HashSet<string>(StringComparer.Ordinal);

        foreach (var source in sources)
        {
            // Un origen con un destino del mismo nombre no necesita emparejamiento, y ese destino ya no queda libre.
            if (targetList.Contains(source, StringComparer.Ordinal))
            {
                usedTargets.Add(source);
                continue;
            }

            foreach (var target in targetList)
            {
                // Every target is scored, even one that a later source has by exact name; those
                // are filtered out at selection, so source order does not change the result.
                var score = Score(source, target);
                if (score >= minimumScore)
                    candidates.Add(new NameMatch(source, target, score, Explain(source, target, score)));
            }
        }

        // De mayor a menor puntuación; a igual puntuación, por nombre de origen.
        var builder = ImmutableArray.CreateBuilder<NameMatch>();
        var usedSources = new HashSet<string>(StringComparer.Ordinal);

        // Ties on score are broken by ordinal source name, which keeps the result the same
        // whatever the input order.
        foreach (var match in candidates.OrderByDescending(match => match.Score)
                                        .ThenBy(match => match.Source, StringComparer.Ordinal))
        {
            // A duplicated source name takes only its first, highest-scoring candidate.
            if (usedSources.Contains(match.Source) || usedTargets.Contains(match.Target))
                continue;

            builder.Add(match);
            usedSources.Add(match.Source);
            usedTargets.Add(match.Target);
        }

        // The output is sorted ignoring case, while tie-breaking above is case-sensitive ordinal.
        return [.. builder.OrderBy(match => match.Source, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// 0 a 100. 100 si el nombre es idéntico, 99 si es igual tras normalizar, y si no, por distancia de edición,
    /// como mucho 98.
    /// </summary>
    public static int Score(string source, string target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        if (string.Equals(source, target, StringComparison.Ordinal))
            return 100;

        var left = Normalize(source);
        var right = Normalize(target);

        if (string.Equals(left, right, StringComparison.Ordinal))
            return 99;
        // Empty after normalizing: "_" against "a" scores 0. Both empty was already 99.
        if (left.Length == 0 || right.Length == 0)
            return 0;

        var distance = EditDistance(left, right);
        var worst = Math.Max(left.Length, right.Length);

        // Example: "colour" and "color" give distance 1 and longest length 6, so 100 × 5 / 6 =
        // 83.3, which becomes 83. Math.Round rounds halves to even: 62.5 becomes 62. The cap at 98
        // keeps 99 and 100 for normalized and exact equality.
        return Math.Clamp((int)Math.Round(100.0 * (worst - distance) / worst), 0, 98);
    }

    /// <summary>
    /// Pasa a minúsculas y quita guiones, guiones bajos y espacios.
    /// </summary>
    public static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
        {
            if (ch is not (' ' or '-' or '_'))
                sb.Append(char.ToLowerInvariant(ch));
        }

        return sb.ToString();
    }

    private static string Explain(string source, string target, int score) =>
        score == 99
            ? "Mismo nombre salvo mayúsculas, espacios o guiones"
            : "Se parecen un " + score.ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Distancia de Levenshtein, con solo dos filas en memoria.
    /// </summary>
    public static int EditDistance(string source, string target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        if (source.Length == 0)
            return target.Length;
        if (target.Length == 0)
            return source.Length;

        // Keeps two rows of length target+1. After each row they are swapped, so the finished row
        // is always in previous.
        var previous = new int[target.Length + 1];
        var current = new int[target.Length + 1];

        for (var j = 0; j <= target.Length; j++)
            previous[j] = j;

        for (var i = 1; i <= source.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= target.Length; j++)
            {
                // Compares chars ordinally. Score passes names that are already lowercased.
                var cost = source[i - 1] == target[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[target.Length];
    }
}
