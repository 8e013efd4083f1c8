using System.Collections.Immutable;
using PellaRix.Core.Projects;

namespace PellaRix.DataCompare;

/// <summary>Define qué y cómo leer en un lado de la comparación.</summary>
/// <param name="Table">Tabla a leer.</param>
/// <param name="KeyColumns">Columnas con las que se ordena y se compara.</param>
/// <param name="Columns">Columnas compartidas y alineadas, en este orden, que se leen y se comparan.</param>
/// <param name="Where">Filtro opcional.</param>
/// <param name="Conversions">Conversiones aplicadas columna a columna al leer.</param>
/// <param name="TextKeyColumns">Columnas clave de tipo texto.</param>
/// <param name="Tolerances">Tolerancias opcionales de comparación.</param>
public sealed record ReadPlan(string Table, ImmutableArray<string> KeyColumns, ImmutableArray<string> Columns, string Where = "", ImmutableArray<ColumnConversion> Conversions = default, ImmutableArray<string> TextKeyColumns = default, DataTolerances? Tolerances = null)
{
    /// <summary>Obtiene las tolerancias efectivas; cuando no hay opciones se usan las exactas.</summary>
    public DataTolerances SafeTolerances => Tolerances ?? DataTolerances.Exact;

    /// <summary>Obtiene las conversiones efectivas.</summary>
    public ImmutableArray<ColumnConversion> SafeConversions => Conversions.IsDefault ? ImmutableArray<ColumnConversion>.Empty : Conversions;

    /// <summary>Obtiene las claves de texto efectivas; cuando no se indican es una colección vacía.</summary>
    public ImmutableArray<string> SafeTextKeyColumns => TextKeyColumns.IsDefault ? ImmutableArray<string>.Empty : TextKeyColumns;

    /// <summary>Obtiene los índices de las columnas que no son clave, cuyas diferencias cuentan.</summary>
    public ImmutableArray<int> NonKeyColumnIndexes => Enumerable.Range(0, Columns.Length)
        .Where(index => !KeyColumns.Contains(Columns[index], StringComparer.OrdinalIgnoreCase))
        .ToImmutableArray();
}
