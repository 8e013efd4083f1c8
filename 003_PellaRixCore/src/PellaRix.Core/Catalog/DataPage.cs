namespace PellaRix.Core.Catalog;

//--------------------------------------------------------------------------------------------------

using System.Collections.Immutable;

/// <summary>
/// Una ventana de filas leídas de una tabla.
/// </summary>
/// <param name="Columns">Nombre de cada columna, en el orden de las celdas.</param>
/// <param name="Rows">Filas devueltas.</param>
/// <param name="Offset">Fila a partir de la cual se leyó esta ventana.</param>
/// <param name="HasMore">Cierto cuando queda al menos una fila por leer.</param>
/// <param name="Elapsed">Tiempo que costó recoger la ventana.</param>
public sealed record DataPage(
    ImmutableArray<string> Columns,
    ImmutableArray<ImmutableArray<object>> Rows,
    int Offset,
    bool HasMore,
    TimeSpan Elapsed)
{
    /// <summary>Ventana inicial, antes de leer nada.</summary>
    public static DataPage Empty { get; } = new(
        ImmutableArray<string>.Empty,
        ImmutableArray<ImmutableArray<object>>.Empty,
        0,
        HasMore: false,
        TimeSpan.Zero);

    /// <summary>Filas contenidas en esta ventana.</summary>
    public int RowCount => Rows.Length;

    /// <summary>Resumen corto para la barra de estado.</summary>
    public string Summary => $"{RowCount:N0} fila{(RowCount == 1 ? string.Empty : "s")}"
                           + $"{(HasMore ? " (hay más)" : string.Empty)}"
                           + $" en {Elapsed.TotalMilliseconds:N0} ms";
}
