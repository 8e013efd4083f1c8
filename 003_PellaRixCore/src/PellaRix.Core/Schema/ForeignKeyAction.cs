namespace PellaRix.Core.Schema;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Acción que el servidor aplica a una fila hija al cambiar su referencia.
/// </summary>
public enum ForeignKeyAction
{
    /// <summary>Impide la operación si existe al menos una fila referenciada.</summary>
    NoAction,

    /// <summary>Impide la operación si existe al menos una fila referenciada.</summary>
    Restrict,

    /// <summary>Propaga el cambio a las filas hijas.</summary>
    Cascade,

    /// <summary>Pone a nulo las columnas hijas.</summary>
    SetNull,

    /// <summary>Pone el valor por defecto de las columnas hijas.</summary>
    SetDefault,
}
