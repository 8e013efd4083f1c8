namespace PellaRix.Core.Projects;

//--------------------------------------------------------------------------------------------------

/// <summary>Nombres y rasgos de cada <see cref="ProjectKind"/>.</summary>
public static class ProjectKindNames
{
    /// <summary>Nombre del tipo de proyecto, en español.</summary>
    public static string Display(ProjectKind kind) => kind switch
    {
        ProjectKind.SchemaCompare => "Comparar esquema",
        ProjectKind.DataCompare => "Comparar datos",
        ProjectKind.SchemaView => "Vista de esquema",
        _ => kind.ToString(),
    };

    /// <summary>El tipo compara un origen con un destino, y por eso necesita los dos.</summary>
    public static bool Compares(ProjectKind kind) => kind is ProjectKind.SchemaCompare or ProjectKind.DataCompare;
}
