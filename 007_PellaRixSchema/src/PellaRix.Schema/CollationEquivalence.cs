namespace PellaRix.Schema;

/// <summary>
/// Collations de MySQL y de MariaDB que ordenan igual bajo nombres distintos: <c>utf8</c> es
/// <c>utf8mb3</c>, y las UCA 9.0.0 de MySQL (<c>_0900_</c>) son las que MariaDB llama <c>_uca1400_</c>.
/// </summary>
public static class CollationEquivalence
{
    /// <summary>Un único nombre, en minúsculas, para todas las collations de la misma intención.</summary>
    public static string Canonical(string collation)
    {
        ArgumentNullException.ThrowIfNull(collation);
        var name = collation.Trim().ToLowerInvariant();
        if (name.StartsWith("utf8_", StringComparison.Ordinal))
        {
            name = "utf8mb3_" + name["utf8_".Length..];
        }

        return name.Replace("_0900_", "_uca1400_", StringComparison.Ordinal);
    }
}
