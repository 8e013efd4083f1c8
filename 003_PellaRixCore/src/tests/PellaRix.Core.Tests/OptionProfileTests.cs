/*
 * Checks that the built-in option profiles are present and marked as such, and that Validate
 * gathers a blank-name problem together with every problem the data options report, in one list.
 */
using PellaRix.Core.Projects;

namespace PellaRix.Core.Tests;

public sealed class OptionProfileTests
{
    [Fact]
    public void Factory_defaults_exist()
    {
        Assert.True(OptionProfile.BuiltIn.Length >= 2);
        Assert.True(OptionProfile.BuiltIn.All(static profile => profile.IsBuiltIn));
        // The first built-in profile uses the default schema options, and the second one is
        // expected to ignore collation.
        Assert.Equal(SchemaCompareOptions.Default, OptionProfile.BuiltIn[0].Schema);
        Assert.True(OptionProfile.BuiltIn[1].Schema.IgnoreCollation);
    }

    [Fact]
    public void Profile_with_only_a_name_is_rejected()
    {
        // This profile has three faults at once: a whitespace-only name, a negative float
        // tolerance and an empty column delimiter. Because the name check uses IsNullOrWhiteSpace,
        // spaces alone count as no name.
        OptionProfile broken = new("   ", SchemaCompareOptions.Default, new DataCompareOptions
        {
            Tolerances = new DataTolerances { FloatEpsilon = -1 },
            Export = new DataExportOptions { ColumnDelimiter = "" },
        });

        IReadOnlyList<string> problems = broken.Validate();

        Assert.Contains(problems,
            problem => problem.Contains("nombre", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(problems,
            problem => problem.Contains("tolerancia", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(problems,
            problem => problem.Contains("separador de columnas", StringComparison.OrdinalIgnoreCase));
    }
}
