using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;

namespace PellaRix.DataCompare;

/// <summary>La llave elegida para localizar las filas de una tabla y el origen del que se eligió.</summary>
public sealed record ResolvedKey(ImmutableArray<string> Columns, KeySource Source, string Problem = "")
{
    /// <summary>Si se puede comparar: hay llave y todas sus columnas existen en la tabla.</summary>
    public bool IsUsable => Source is not KeySource.None && !Columns.IsDefaultOrEmpty;

    /// <summary>La llave en pocas palabras, para la tabla de previsualización.</summary>
    public string Display => Source switch
    {
        KeySource.UserDefined => "Llave elegida: " + string.Join(", ", Columns),
        KeySource.PrimaryKey => "Clave primaria: " + string.Join(", ", Columns),
        KeySource.UniqueIndex => "Índice único: " + string.Join(", ", Columns),
        _ => Problem,
    };
}

/// <summary>
/// Decide por qué columnas se localiza cada fila.
///
/// El orden de preferencia es: la llave que el usuario haya elegido para la tabla, la clave primaria,
/// y un índice único cuyas columnas no admitan nulos. Sin nada de eso la tabla no se puede comparar de
/// verdad — emparejarla por posición sería pedirle a la herramienta una adivinanza, y una adivinanza en
/// una comparación de datos acaba en un script que pisa filas que no correspondían.
/// </summary>
public static class KeyResolver
{
    public static ResolvedKey Resolve(TableDef table, TableCompareSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(table);

        // 1. La llave que el usuario haya marcado para esta tabla gana sobre todo lo demás.
        if (settings is not null && settings.HasExplicitKey)
        {
            var existing = table.SafeColumns.Select(column => column.Name).ToFrozenSet(StringComparer.OrdinalIgnoreCase);
            var missing = settings.KeyColumns.Where(column => !existing.Contains(column)).ToImmutableArray();

            if (!missing.IsEmpty)
            {
                return new ResolvedKey([], KeySource.None, $"La llave elegida menciona columnas que «{table.Name}» no tiene: " + string.Join(", ", missing));
            }

            return new ResolvedKey(settings.KeyColumns, KeySource.UserDefined);
        }

        // 2. La clave primaria.
        var primary = table.PrimaryKey;
        if (primary is not null && !primary.SafeColumns.IsEmpty)
        {
            return new ResolvedKey(primary.SafeColumns.OrderBy(c => c.Ordinal).Select(c => c.Name).ToImmutableArray(), KeySource.PrimaryKey);
        }

        // 3. Un índice único cuyas columnas no admitan nulos. Un NULL en la llave no identifica una fila
        //    de forma fiable (varios registros pueden compartirlo) y además impediría emparejar el lado
        //    que no lo tenga, así que un índice único sobre una columna nullable queda descartado.
        var unique = table.SafeIndexes
            .Where(index => index.IsUnique && !index.IsPrimary)
            .OrderBy(index => index.SafeColumns.Length);

        foreach (var index in unique)
        {
            var columns = index.SafeColumns.OrderBy(c => c.Ordinal).Select(c => c.Name).ToImmutableArray();
            var hasNullableColumn = columns.Any(name =>
            {
                var column = table.Column(name);
                return column is not null && column.IsNullable;
            });

            if (!hasNullableColumn)
            {
                return new ResolvedKey(columns, KeySource.UniqueIndex);
            }
        }

        // 4. Sin llave utilizable.
        return new ResolvedKey([], KeySource.None, $"«{table.Name}» no tiene clave primaria ni índice único sin nulos: hay que elegir las columnas llave a mano.");
    }

    /// <summary>
    /// Si la sonda por bloques aplica a <paramref name="key"/>: solo sobre una llave utilizable de una
    /// sola columna entera.
    /// </summary>
    public static bool SupportsBlockHashing(ResolvedKey key, TableDef table)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(table);

        if (!key.IsUsable || key.Columns.Length != 1)
        {
            return false;
        }

        var column = table.Column(key.Columns[0]);
        return column is not null && IsIntegerType(column.DataType);
    }

    private static bool IsIntegerType(string dataType)
    {
        var type = dataType.ToLowerInvariant();
        return type is "tinyint" or "smallint" or "mediumint" or "int" or "integer" or "bigint";
    }
}
