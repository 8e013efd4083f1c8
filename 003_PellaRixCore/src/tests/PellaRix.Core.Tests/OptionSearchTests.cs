/*
 * Exercises OptionSearch.Filter, which does case-insensitive ordinal substring matching over
 * label, description, key and group, and returns blank text as the whole input in its order.
 */
using PellaRix.Core.Projects;

namespace PellaRix.Core.Tests;

public sealed class OptionSearchTests
{
    [Fact]
    public void Filter_matches_case_insensitively()
    {
        OptionSearch.Hit acentos = new("a", "Comparar acentos", "Distingue á/A/ä", "Texto");
        OptionSearch.Hit otro = new("b", "Recordar nombres", "Recuerda marcas", "Estructura");

        // "ACENTOS" matches the label "Comparar acentos" under OrdinalIgnoreCase. None of otro's
        // fields contain that word, so only acentos is returned.
        Assert.Equal<OptionSearch.Hit>([acentos],
            OptionSearch.Filter([acentos, otro], "ACENTOS"));
    }

    [Fact]
    public void Filter_matches_description_and_key_not_only_label()
    {
        OptionSearch.Hit option = new("data.replicateAffinities", "Rehacer PREDETERMINADO",
            "Vuelve a sumar la puntuación propia de cada índice", "Datos");

        // "puntuación" appears only in the description and "affinities" only in the key, so each
        // field matches on its own.
        Assert.Equal<OptionSearch.Hit>([option], OptionSearch.Filter([option], "puntuación"));
        Assert.Equal<OptionSearch.Hit>([option], OptionSearch.Filter([option], "affinities"));
    }

    [Fact]
    public void Filter_with_only_spaces_returns_every_option_in_order()
    {
        OptionSearch.Hit one = new("a", "uno", "", "");
        OptionSearch.Hit two = new("b", "dos", "", "");

        // Three spaces count as whitespace, so Filter returns the input as it is, with no trimming
        // or matching, and keeps one before two.
        Assert.Equal<OptionSearch.Hit>([one, two], OptionSearch.Filter([one, two], "   "));
    }
}
