namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Clases automáticas de columna que el comparador de datos puede
/// omitir del resultado.
/// </summary>
[Flags]
public enum ColumnClasses
{
    None = 0,

    /// <summary>Columnas de marca temporal.</summary>
    Timestamps = 1,

    /// <summary>Columnas binarias.</summary>
    Binary = 2,

    /// <summary>Columnas autoincrementales.</summary>
    AutoIncrement = 4,

    /// <summary>Columnas generadas.</summary>
    Generated = 8,

    /// <summary>Identificadores únicos.</summary>
    UniqueIdentifiers = 16,
}
