using System.Collections.Immutable;

namespace PellaRix.Core.Projects;

/// <summary>
/// Buscador de opciones del proyecto: hay que poder teclear «acentos» y que
/// salgan las casillas que hablan de acentos.
///
/// <para>
/// Busca, sin distinguir mayúsculas, en el nombre, en la descripción, en la
/// clave y en el grupo, para que se encuentre una opción aunque el usuario no
/// recuerde el nombre entero.
/// </para>
/// </summary>
public static class OptionSearch
{
    /// <summary>
    /// Lo que se maneja: la clave con la que se guarda, el nombre en la casilla,
    /// su descripción y el grupo en el que aparece.
    /// </summary>
    public sealed record Hit(
        string Key,
        string Label,
        string Description,
        string Group);

    /// <summary>
    /// Lo que casa, en el orden en que venía: filtrar no reordena, si no cambiaría
    /// de sitio la casilla de cada vez y nadie la encontraría.
    /// </summary>
    public static ImmutableArray<Hit> Filter(
        IEnumerable<Hit> options, string? text)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(text))
        {
            return [.. options];
        }

        string needle = text.Trim();
        return [.. options.Where(option =>
            Contains(option.Label, needle) ||
            Contains(option.Description, needle) ||
            Contains(option.Key, needle) ||
            Contains(option.Group, needle))];
    }

    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
