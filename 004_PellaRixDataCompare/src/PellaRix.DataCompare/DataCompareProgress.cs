namespace PellaRix.DataCompare;

/// <summary>Por dónde va una comparación de datos: la tabla y, si se compara por bloques, el bloque.</summary>
public sealed record DataCompareProgress(string Table, int Index, int Count, int Block, int BlockCount)
{
    public string Display => BlockCount > 0
        ? $"Tabla «{Table}» ({Index} de {Count}): bloque {Block} de {BlockCount}."
        : $"Tabla «{Table}» ({Index} de {Count}).";
}
