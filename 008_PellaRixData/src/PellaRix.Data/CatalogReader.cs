namespace PellaRix.Data;

/// <summary>Lo que el catálogo de un servidor dice de sus bases.</summary>
public static class CatalogReader
{
    /// <summary>Las bases internas del servidor, que nunca son de un usuario.</summary>
    public static bool IsSystemDatabase(string name) =>
        name.ToLowerInvariant() is "mysql" or "information_schema" or "performance_schema" or "sys";
}
