using System.Collections.Immutable;

namespace PellaRix.Core.Projects;

/// <summary>
/// Toda la configuración que gobierna una comparación de datos y la generación del script de
/// sincronización.
/// </summary>
/// <remarks>
/// Es un registro inmutable: se construye una vez y se pasa al motor tal cual.
/// </remarks>
public sealed record DataCompareOptions
{
    /// <summary>Comportamiento del script: actualizar, solo insertar o ambas cosas.</summary>
    public DataCompareMode Mode { get; init; } = DataCompareMode.Automatic;

    /// <summary>
    /// Configuración por tabla. Las tablas que no figuran aquí se comparan con valores por defecto.
    /// </summary>
    public ImmutableArray<TableCompareSettings> Tables { get; init; } = [];

    /// <summary>Incluir también las vistas.</summary>
    public bool IncludeViews { get; init; }

    /// <summary>
    /// Número de sentencias por lote.
    /// </summary>
    public int BatchSize { get; init; } = 500;

    /// <summary>
    /// Usar <c>INSERT ... ON DUPLICATE KEY UPDATE</c> en lugar de <c>INSERT</c>.
    /// </summary>
    public bool UseUpsert { get; init; }

    /// <summary>Añadir <c>SET FOREIGN_KEY_CHECKS = 0</c> al principio del script.</summary>
    public bool DisableForeignKeyChecks { get; init; }

    /// <summary>
    /// Filas leídas por bloque al calcular el hash.
    /// </summary>
    public int HashBlockSize { get; init; } = 10_000;

    /// <summary>
    /// Tolerancias de la comparación de valores. Por omisión la comparación es exacta.
    /// </summary>
    public DataTolerances Tolerances { get; init; } = DataTolerances.Exact;

    /// <summary>
    /// Clases de columna que quedan fuera de la comparación.
    /// </summary>
    public ColumnClasses ExcludedColumnClasses { get; init; } = ColumnClasses.None;

    /// <summary>
    /// Envolver la aplicación masiva en <c>SET UNIQUE_CHECKS = 0 … = 1</c>.
    /// </summary>
    public bool DisableUniqueChecks { get; init; }

    /// <summary>
    /// Envolver la aplicación masiva en <c>ALTER TABLE … DISABLE KEYS … ENABLE KEYS</c>.
    /// </summary>
    public bool DisableKeys { get; init; }

    /// <summary>
    /// Recrear los disparadores en el script.
    /// </summary>
    public bool RecreateTriggers { get; init; }

    /// <summary>Umbral de errores.</summary>
    public int ErrorThreshold { get; init; }

    /// <summary>
    /// Plantilla del encabezado del script generado.
    /// </summary>
    public ScriptHeaderTemplate HeaderTemplate { get; init; } = ScriptHeaderTemplate.Default;

    /// <summary>
    /// Parámetros de exportación a CSV: separadores, delimitador de texto, tratamiento de las cadenas
    /// nulas, y codificación.
    /// </summary>
    public DataExportOptions Export { get; init; } = DataExportOptions.Default;

    /// <summary>Opciones con todos los valores por omisión.</summary>
    public static DataCompareOptions Default { get; } = new();

    /// <summary>
    /// Obtiene la configuración de una tabla, o <c>null</c> si no se configuró ninguna.
    /// </summary>
    public TableCompareSettings? For(string sourceTable)
    {
        // A default (uninitialized) ImmutableArray throws when enumerated, so it is treated as "no
        // settings" along with an empty one.
        if (Tables.IsDefaultOrEmpty)
        {
            return null;
        }

        foreach (var settings in Tables)
        {
            // Case-insensitive match; if two entries differ only by case, the first one wins.
            if (string.Equals(settings.SourceTable, sourceTable, StringComparison.OrdinalIgnoreCase))
            {
                return settings;
            }
        }

        return null;
    }

    /// <summary>
    /// Aplica las asignaciones entre tablas de origen y de destino, manteniendo el resto de la
    /// configuración.
    /// </summary>
    /// <remarks>
    /// Una asignación cuyo destino coincide con el origen —o está a <c>null</c>— deja el destino
    /// vacío.
    /// </remarks>
    public DataCompareOptions WithTableMappings(IEnumerable<(string SourceTable, string? TargetTable)> mappings)
    {
        ArgumentNullException.ThrowIfNull(mappings);

        // The entries are copied into a mutable list so they can be edited in place. A default
        // array starts as an empty list.
        var current = Tables.IsDefaultOrEmpty ? [] : Tables.ToList();

        foreach (var (sourceTable, requestedTarget) in mappings)
        {
            // Blank source names are skipped silently rather than rejected.
            if (string.IsNullOrWhiteSpace(sourceTable))
            {
                continue;
            }

            // This match is case-sensitive, unlike the lookup below. Mapping "Orders" to "orders"
            // therefore keeps "orders" as the target, while "Orders" to "Orders" clears it.
            var targetTable = string.Equals(sourceTable, requestedTarget, StringComparison.Ordinal)
                ? string.Empty
                : requestedTarget ?? string.Empty;

            // An existing entry is found case-insensitively, so the mapping "orders" updates the
            // settings stored under "Orders". If a source appears twice in the input, the later
            // mapping overwrites the earlier one.
            var index = current.FindIndex(table => string.Equals(
                table.SourceTable, sourceTable, StringComparison.OrdinalIgnoreCase));

            if (index >= 0)
            {
                // Only the target changes; the table's other settings are kept.
                current[index] = current[index] with { TargetTable = targetTable };
            }
            else
            {
                // Unknown sources get a new entry with default settings.
                current.Add(new TableCompareSettings(sourceTable, targetTable));
            }
        }

        // A new options instance is returned and this one stays unchanged.
        return this with { Tables = [.. current] };
    }

    /// <summary>
    /// Errores de coherencia del conjunto de opciones.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];

        // Every problem is collected instead of stopping at the first one. An empty list means the
        // options are valid.
        if (BatchSize < 1)
        {
            errors.Add("El tamaño de lote debe ser al menos 1.");
        }

        if (HashBlockSize < 1)
        {
            errors.Add("El tamaño de bloque del hash debe ser al menos 1.");
        }

        errors.AddRange(Tolerances.Validate());
        errors.AddRange(Export.Validate());

        if (!Tables.IsDefaultOrEmpty)
        {
            foreach (var settings in Tables)
            {
                errors.AddRange(settings.Validate());
            }
        }

        return errors;
    }
}
