namespace PellaRix.Core.Catalog;

//--------------------------------------------------------------------------------------------------

/// <summary>Una base de datos del servidor, tal como la lista el catálogo.</summary>
public sealed record DatabaseSummary(string Name, bool IsSystem = false);
