namespace PellaRix.DataCompare;

/// <summary>
/// How a comparison's ordering and equality key was determined.
/// </summary>
public enum KeySource
{
    /// <summary>No key was determined.</summary>
    None,

    /// <summary>The key was declared by the user.</summary>
    UserDefined,

    /// <summary>The table's primary key.</summary>
    PrimaryKey,

    /// <summary>A unique index of the table.</summary>
    UniqueIndex,
}
