namespace PellaRix.Core.Catalog;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Tipos de objeto del catálogo.
/// </summary>
public enum DatabaseObjectKind
{
    Table,
    View,
    Procedure,
    Function,
    Trigger,
    Event,
    Sequence,
    User,
    Role,
}
