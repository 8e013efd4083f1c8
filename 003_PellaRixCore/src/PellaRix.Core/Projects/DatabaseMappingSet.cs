using System.Collections.Immutable;

namespace PellaRix.Core.Projects;

/// <summary>
/// Conjunto de <see cref="DatabaseMapping">mapeos</see> de bases de un proyecto, con la información que tiene sentido para el
/// proyecto entero y no para un mapeo aislado.
/// </summary>
public sealed record DatabaseMappingSet(
    ImmutableArray<DatabaseMapping> Mappings,
    bool RewriteQualifiedReferences = true)
{
    /// <summary>Sin ningún mapeo: el proyecto trabaja contra su única base, el caso habitual.</summary>
    public static DatabaseMappingSet Empty { get; } = new(ImmutableArray<DatabaseMapping>.Empty);

    /// <summary>
    /// <see langword="true"/> cuando no hay ningún mapeo.
    /// </summary>
    public bool IsEmpty => Mappings.IsDefaultOrEmpty;

    /// <summary>
    /// Nombre en el destino de un objeto de la base origen.
    /// </summary>
    /// <remarks>
    /// La comparación es insensible a mayúsculas.
    /// </remarks>
    public string ToTarget(string sourceDatabase)
    {
        ArgumentNullException.ThrowIfNull(sourceDatabase);
        if (IsEmpty)
            return sourceDatabase;

        foreach (var mapping in Mappings)
        {
            if (string.Equals(mapping.Source, sourceDatabase, StringComparison.OrdinalIgnoreCase))
                return mapping.Target;
        }

        return sourceDatabase;
    }

    /// <summary>Nombre en el origen de un objeto que vive en el destino.</summary>
    public string ToSource(string targetDatabase)
    {
        ArgumentNullException.ThrowIfNull(targetDatabase);
        if (IsEmpty)
            return targetDatabase;

        foreach (var mapping in Mappings)
        {
            if (string.Equals(mapping.Target, targetDatabase, StringComparison.OrdinalIgnoreCase))
                return mapping.Source;
        }

        return targetDatabase;
    }

    /// <summary>Añade un mapeo, sin tocar el resto.</summary>
    public DatabaseMappingSet With(string source, string target)
        => this with { Mappings = Mappings.Add(new DatabaseMapping(source, target)) };

    /// <summary>
    /// Comprueba que los mapeos se pueden aplicar: sin destinos repetidos ni orígenes duplicados.
    /// </summary>
    /// <remarks>
    /// Dos orígenes hacia el mismo destino serían irresolvibles en sentido inverso, y un origen repetido
    /// obligaría a elegir uno al azar.
    /// </remarks>
    public IReadOnlyList<string> Validate()
    {
        if (IsEmpty)
            return [];

        var problems = new List<string>();
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var m in Mappings)
        {
            if (string.IsNullOrWhiteSpace(m.Source) || string.IsNullOrWhiteSpace(m.Target))
            {
                problems.Add("Hay un mapeo de bases con el origen o el destino vacío.");
                continue;
            }

            if (!sources.Add(m.Source))
                problems.Add($"La base de origen «{m.Source}» está mapeada más de una vez.");

            if (!targets.Add(m.Target))
                problems.Add($"Dos bases de origen apuntan al mismo destino «{m.Target}».");
        }

        return problems;
    }
}
