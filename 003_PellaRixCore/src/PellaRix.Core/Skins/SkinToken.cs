namespace PellaRix.Core.Skins;

/// <summary>
/// Every semantic color token a skin must provide. The set is fixed - custom themes
/// may recolor these, not add to them.
/// </summary>
public enum SkinToken
{
    /// <summary>Main application canvas.</summary>
    Background,

    /// <summary>Raised surfaces, dialogs, popups.</summary>
    Panel,

    /// <summary>Neutral edges and separators.</summary>
    Border,

    /// <summary>Primary readable text.</summary>
    Text,

    /// <summary>Muted labels and metadata.</summary>
    SecondaryText,

    /// <summary>Selected rows/tabs/list items.</summary>
    Selection,

    /// <summary>Focus rings, brief highlights.</summary>
    Accent,

    /// <summary>Text placed on an accent background.</summary>
    TextOnAccent,

    /// <summary>Menus, toolbar, headers.</summary>
    Brand,

    /// <summary>Row/object changed between source and target.</summary>
    Different,

    /// <summary>Exists only in source.</summary>
    OnlyInSource,

    /// <summary>Exists only in target.</summary>
    OnlyInTarget,

    /// <summary>Row/object identical between source and target.</summary>
    Equal,

    /// <summary>Accent for any selected production connection.</summary>
    Production,

    /// <summary>Text on the production accent.</summary>
    TextOnProduction,

    /// <summary>Outline/banner for production.</summary>
    ProductionBorder,

    /// <summary>Warnings/cautions.</summary>
    Warning,

    /// <summary>Text on the warning accent.</summary>
    TextOnWarning,

    /// <summary>Destroy/drop, overwrite, irreversible actions.</summary>
    Destructive,

    /// <summary>Focus rings and form validation.</summary>
    Focus,

    /// <summary>
    /// These diff tokens are separate members from Different, OnlyInSource and OnlyInTarget, so
    /// every skin must color both groups. Implicit values follow declaration order (Background =
    /// 0), so a token inserted above this line renumbers these three.
    /// </summary>
    DiffAdded,

    DiffRemoved,

    DiffChanged,
}
