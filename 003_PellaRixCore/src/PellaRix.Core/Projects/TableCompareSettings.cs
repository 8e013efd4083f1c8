using System.Collections.Immutable;

namespace PellaRix.Core.Projects;

/// <summary>
/// Expresión con la que una columna se lleva a un valor comparable, porque el mismo dato se guarda de
/// forma distinta en las dos bases.
/// </summary>
public sealed record ColumnConversion(
    string Column,
    string Expression,
    ConversionScope Scope = ConversionScope.CompareOnly)
{
    /// <summary>Errores de la propia conversión, o vacío si está bien.</summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(Column))
            problems.Add("La conversión no indica a qué columna se aplica.");
        if (string.IsNullOrWhiteSpace(Expression))
            problems.Add($"La conversión de «{Column}» no tiene expresión.");
        else
        {
            // Una expresión deja de serlo con un punto y coma: es una sentencia y aprovechable por
            // inyección.
            if (Expression.Contains(';', StringComparison.Ordinal))
                problems.Add($"La expresión de «{Column}» contiene un punto y coma. Debe ser una expresión, no una sentencia.");

            if (Column is not null && !Expression.Contains(Column, StringComparison.OrdinalIgnoreCase))
                problems.Add($"La expresión de «{Column}» no menciona la columna: probablemente sea un error.");
        }

        return problems;
    }
}

/// <summary>
/// Correspondencia entre columnas con el mismo sentido que una correspondencia de bases.
/// </summary>
public sealed record ColumnMapping(string Source, string Target);

/// <summary>
/// Opciones de cotejo de una pareja de tablas.
/// </summary>
public sealed record TableCompareSettings(
    string SourceTable,
    string TargetTable = "",
    bool Included = true,
    ImmutableArray<string> KeyColumns = default,
    ImmutableArray<string> ComparedColumns = default,
    ImmutableArray<string> ExcludedColumns = default,
    ImmutableArray<ColumnMapping> ColumnMappings = default,
    ImmutableArray<ColumnConversion> Conversions = default,
    string SourceWhere = "",
    string TargetWhere = "",
    DataTolerances? Tolerances = null)
{
    /// <summary>Tabla en el destino: la indicada o, si no hay, la misma del origen.</summary>
    public string EffectiveTargetTable
        => !string.IsNullOrWhiteSpace(TargetTable) ? TargetTable : SourceTable;

    /// <summary>
    /// Los cotejos propios de la tabla, o los del proyecto (<paramref name="options"/>) cuando no tiene.
    /// </summary>
    public DataTolerances EffectiveTolerances(DataCompareOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return Tolerances ?? options.Tolerances;
    }

    /// <summary>
    /// <see langword="true"/> cuando el emparejamiento de filas va por una clave del lado del proyecto y
    /// no por la primaria de la tabla.
    /// </summary>
    public bool HasExplicitKey => !KeyColumns.IsDefaultOrEmpty;

    /// <summary>
    /// Nombre en el destino de la columna <paramref name="sourceColumn"/>, o él mismo si no se renombra.
    /// Es el mismo criterio que las bases: la comparación no distingue mayúsculas.
    /// </summary>
    public string ToTargetColumn(string sourceColumn)
    {
        if (ColumnMappings.IsDefaultOrEmpty)
            return sourceColumn;

        foreach (var mapping in ColumnMappings)
        {
            if (string.Equals(mapping.Source, sourceColumn, StringComparison.OrdinalIgnoreCase))
                return mapping.Target;
        }

        return sourceColumn;
    }

    /// <summary>Expresión aplicada a la columna, o <see langword="null"/> si se compara en crudo.</summary>
    public ColumnConversion? ConversionFor(string column)
    {
        if (Conversions.IsDefaultOrEmpty)
            return null;

        foreach (var conversion in Conversions)
        {
            if (string.Equals(conversion.Column, column, StringComparison.OrdinalIgnoreCase))
                return conversion;
        }

        return null;
    }

    /// <summary>
    /// <see langword="true"/> si la columna debe entrar en la comparación: no está excluida y, cuando hay
    /// lista explícita, está entre las seleccionadas.
    /// </summary>
    public bool Compares(string column)
    {
        if (!ExcludedColumns.IsDefaultOrEmpty
            && ExcludedColumns.Contains(column, StringComparer.OrdinalIgnoreCase))
            return false;

        return ComparedColumns.IsDefaultOrEmpty
            || ComparedColumns.Contains(column, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Errores de esta tabla, o vacío.</summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(SourceTable))
            problems.Add("Hay una tabla sin nombre en la configuración de datos.");

        if (!Conversions.IsDefaultOrEmpty)
        {
            foreach (var conversion in Conversions)
                problems.AddRange(conversion.Validate());
        }

        if (Tolerances is not null)
            problems.AddRange(Tolerances.Validate());

        // Excluida y además comparada a la vez: la exclusión gana, pero conviene avisar.
        if (!ExcludedColumns.IsDefaultOrEmpty && !ComparedColumns.IsDefaultOrEmpty)
        {
            foreach (var column in ExcludedColumns)
            {
                if (ComparedColumns.Contains(column, StringComparer.OrdinalIgnoreCase))
                    problems.Add(
                        $"La columna «{column}» de «{SourceTable}» está a la vez excluida " +
                        "y en la lista de columnas comparadas.");
            }
        }

        return problems;
    }
}
