/*
 * Holds the fixed set of skins as an immutable array built once when the class is first used. Each
 * entry pairs a stable id, a display name and a dark flag with a map from SkinToken to a hex
 * colour string. Entry order is the order shown to users, and Default is simply the first entry.
 * Because of that, DefaultId and the first entry's id must stay equal, or the two will name
 * different skins. ById resolves stored ids against this array and falls back to Default, so
 * callers always get a skin.
 */
using System.Collections.Immutable;

namespace PellaRix.Core.Skins;

/// <summary>
/// Catálogo autorizado de skins del producto. Añadir un skin nuevo exige
/// incluirlo explícitamente aquí: no hay generación automática.
/// </summary>
public static class SkinCatalog
{
    /// <summary>Identificador del skin por defecto (el que se aplica si falta o es inválida la preferencia persistida).</summary>
    public const string DefaultId = "noche-dravonix";

    /// <summary>
    /// Skins autorizados, en orden de presentación. El primero es el predeterminado.
    /// </summary>
    public static ImmutableArray<SkinDefinition> All { get; } =
    [
        SkinDefinition.Create(
            id: "noche-dravonix",
            displayName: "Noche Dravonix",
            isDark: true,
            values: new Dictionary<SkinToken, string>
            {
                [SkinToken.Background] = "#0E141D",
                [SkinToken.Panel] = "#151D29",
                [SkinToken.Border] = "#263346",
                [SkinToken.Text] = "#E7EDF5",
                [SkinToken.SecondaryText] = "#9AABBF",
                [SkinToken.Selection] = "#1F3150",
                [SkinToken.Accent] = "#2F6FD6",
                [SkinToken.TextOnAccent] = "#FFFFFF",
                [SkinToken.Brand] = "#F2B544",
                [SkinToken.Different] = "#F5D04B",
                [SkinToken.OnlyInSource] = "#6CB2FF",
                [SkinToken.OnlyInTarget] = "#FF9D5C",
                [SkinToken.Equal] = "#8FA0B4",
                [SkinToken.Production] = "#B4232F",
                [SkinToken.TextOnProduction] = "#FFFFFF",
                [SkinToken.ProductionBorder] = "#B4232F",
                [SkinToken.Warning] = "#3A2E12",
                [SkinToken.TextOnWarning] = "#F5D04B",
                [SkinToken.Destructive] = "#FF8674",
                [SkinToken.Focus] = "#2F6FD6",
                [SkinToken.DiffAdded] = "#14301F",
                [SkinToken.DiffRemoved] = "#35161B",
                [SkinToken.DiffChanged] = "#332A12",
            }),
        SkinDefinition.Create(
            id: "claro",
            displayName: "Claro",
            isDark: false,
            values: new Dictionary<SkinToken, string>
            {
                [SkinToken.Background] = "#F4F6FA",
                [SkinToken.Panel] = "#FFFFFF",
                [SkinToken.Border] = "#D8DFEA",
                [SkinToken.Text] = "#172233",
                [SkinToken.SecondaryText] = "#5A6880",
                [SkinToken.Selection] = "#E3ECFB",
                [SkinToken.Accent] = "#1F5FCC",
                [SkinToken.TextOnAccent] = "#FFFFFF",
                [SkinToken.Brand] = "#C98A0B",
                [SkinToken.Different] = "#8A5D00",
                [SkinToken.OnlyInSource] = "#1D5FBF",
                [SkinToken.OnlyInTarget] = "#C2410C",
                [SkinToken.Equal] = "#5A6880",
                [SkinToken.Production] = "#B4232F",
                [SkinToken.TextOnProduction] = "#FFFFFF",
                [SkinToken.ProductionBorder] = "#B4232F",
                [SkinToken.Warning] = "#FFF4D6",
                [SkinToken.TextOnWarning] = "#6B4E00",
                [SkinToken.Destructive] = "#B4232F",
                [SkinToken.Focus] = "#1F5FCC",
                [SkinToken.DiffAdded] = "#E4F6E9",
                [SkinToken.DiffRemoved] = "#FBE4E7",
                [SkinToken.DiffChanged] = "#FBF2DA",
            }),
        SkinDefinition.Create(
            id: "grafito",
            displayName: "Grafito",
            isDark: true,
            values: new Dictionary<SkinToken, string>
            {
                [SkinToken.Background] = "#161618",
                [SkinToken.Panel] = "#1F1F23",
                [SkinToken.Border] = "#323238",
                [SkinToken.Text] = "#ECECEE",
                [SkinToken.SecondaryText] = "#A1A1AA",
                [SkinToken.Selection] = "#233A38",
                [SkinToken.Accent] = "#2DD4BF",
                [SkinToken.TextOnAccent] = "#052E2B",
                [SkinToken.Brand] = "#F2B544",
                [SkinToken.Different] = "#F5D04B",
                [SkinToken.OnlyInSource] = "#7CC4FF",
                [SkinToken.OnlyInTarget] = "#FF9D5C",
                [SkinToken.Equal] = "#A1A1AA",
                [SkinToken.Production] = "#B4232F",
                [SkinToken.TextOnProduction] = "#FFFFFF",
                [SkinToken.ProductionBorder] = "#B4232F",
                [SkinToken.Warning] = "#332B14",
                [SkinToken.TextOnWarning] = "#F5D04B",
                [SkinToken.Destructive] = "#FF8674",
                [SkinToken.Focus] = "#2DD4BF",
                [SkinToken.DiffAdded] = "#15302A",
                [SkinToken.DiffRemoved] = "#351A1E",
                [SkinToken.DiffChanged] = "#332C16",
            }),
        SkinDefinition.Create(
            id: "terminal",
            displayName: "Terminal",
            isDark: true,
            values: new Dictionary<SkinToken, string>
            {
                [SkinToken.Background] = "#050806",
                [SkinToken.Panel] = "#0B120D",
                [SkinToken.Border] = "#1C3323",
                [SkinToken.Text] = "#C8F7D4",
                [SkinToken.SecondaryText] = "#7FB08F",
                [SkinToken.Selection] = "#10261A",
                [SkinToken.Accent] = "#22C55E",
                [SkinToken.TextOnAccent] = "#04140A",
                [SkinToken.Brand] = "#22C55E",
                [SkinToken.Different] = "#E8E37A",
                [SkinToken.OnlyInSource] = "#67E8F9",
                [SkinToken.OnlyInTarget] = "#FDBA74",
                [SkinToken.Equal] = "#7FB08F",
                [SkinToken.Production] = "#B4232F",
                [SkinToken.TextOnProduction] = "#FFFFFF",
                [SkinToken.ProductionBorder] = "#B4232F",
                [SkinToken.Warning] = "#14240F",
                [SkinToken.TextOnWarning] = "#E8E37A",
                [SkinToken.Destructive] = "#FF9A82",
                [SkinToken.Focus] = "#22C55E",
                [SkinToken.DiffAdded] = "#0C2A13",
                [SkinToken.DiffRemoved] = "#2A1410",
                [SkinToken.DiffChanged] = "#2A2810",
            }),
        SkinDefinition.Create(
            id: "alto-contraste",
            displayName: "Alto contraste",
            isDark: true,
            values: new Dictionary<SkinToken, string>
            {
                [SkinToken.Background] = "#000000",
                [SkinToken.Panel] = "#000000",
                [SkinToken.Border] = "#FFFFFF",
                [SkinToken.Text] = "#FFFFFF",
                [SkinToken.SecondaryText] = "#E5E5E5",
                [SkinToken.Selection] = "#262626",
                [SkinToken.Accent] = "#FFD400",
                [SkinToken.TextOnAccent] = "#000000",
                [SkinToken.Brand] = "#FFD400",
                [SkinToken.Different] = "#FFD400",
                [SkinToken.OnlyInSource] = "#66B3FF",
                [SkinToken.OnlyInTarget] = "#FF9A4D",
                [SkinToken.Equal] = "#E5E5E5",
                [SkinToken.Production] = "#000000",
                [SkinToken.TextOnProduction] = "#FF4D4D",
                [SkinToken.ProductionBorder] = "#FFFFFF",
                [SkinToken.Warning] = "#000000",
                [SkinToken.TextOnWarning] = "#FFD400",
                [SkinToken.Destructive] = "#FF4D4D",
                [SkinToken.Focus] = "#FFD400",
                [SkinToken.DiffAdded] = "#002200",
                [SkinToken.DiffRemoved] = "#330000",
                [SkinToken.DiffChanged] = "#333300",
            }),
    ];

    /// <summary>Skin predeterminado (primero de <see cref="All"/>).</summary>
    public static SkinDefinition Default => All[0];

    /// <summary>
    /// Busca por id estable (sin distinguir mayúsculas); si no existe, devuelve
    /// <see cref="Default"/> en vez de lanzar: ninguna instalación antigua, una
    /// preferencia manipulada ni una versión futura deben poder dejar la interfaz
    /// sin skin.
    /// </summary>
    public static SkinDefinition ById(string id)
    {
        // Scans the entries in presentation order and returns the first whose Id matches under
        // ordinal, culture-independent case folding. For example, "GRAFITO" and "Grafito" both
        // return the "grafito" entry. If nothing matches, FirstOrDefault yields null and the ??
        // hands back Default. So "sepia", an empty string or a null id all resolve to
        // "noche-dravonix". A null id matches nothing because string.Equals with one null argument
        // is false unless both are null. If two ids ever differed only by case, the earlier one in
        // All would always win.
        return All.FirstOrDefault(skin => string.Equals(skin.Id, id, StringComparison.OrdinalIgnoreCase))
               ?? Default;
    }
}
