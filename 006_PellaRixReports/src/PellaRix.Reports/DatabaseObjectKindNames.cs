using PellaRix.Core.Catalog;

namespace PellaRix.Reports;

/// <summary>Cómo se nombra y se señala cada tipo de objeto en los informes.</summary>
public static class DatabaseObjectKindNames
{
    /// <summary>El nombre del tipo en plural, en español.</summary>
    public static string Plural(DatabaseObjectKind kind) => kind switch
    {
        DatabaseObjectKind.Table => "Tablas",
        DatabaseObjectKind.View => "Vistas",
        DatabaseObjectKind.Procedure => "Procedimientos",
        DatabaseObjectKind.Function => "Funciones",
        DatabaseObjectKind.Trigger => "Triggers",
        DatabaseObjectKind.Event => "Eventos",
        DatabaseObjectKind.Sequence => "Secuencias",
        DatabaseObjectKind.User => "Usuarios",
        DatabaseObjectKind.Role => "Roles",
        _ => kind.ToString(),
    };

    /// <summary>Un símbolo corto del tipo, para el árbol.</summary>
    public static string Glyph(DatabaseObjectKind kind) => kind switch
    {
        DatabaseObjectKind.Table => "▦",
        DatabaseObjectKind.View => "◫",
        DatabaseObjectKind.Procedure => "ƒ()",
        DatabaseObjectKind.Function => "ƒ",
        DatabaseObjectKind.Trigger => "⚡",
        DatabaseObjectKind.Event => "⏲",
        DatabaseObjectKind.Sequence => "#",
        DatabaseObjectKind.User => "👤",
        DatabaseObjectKind.Role => "👥",
        _ => "•",
    };
}
