namespace PellaRix.Core.Catalog;

//--------------------------------------------------------------------------------------------------

/// <summary>Un objeto de una base, tal como lo lista el catálogo.</summary>
public sealed record DatabaseObject(string Database, DatabaseObjectKind Kind, string Name);
