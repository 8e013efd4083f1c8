using PellaRix.Core.Projects;

namespace PellaRix.Core.Tests;

public sealed class OptionProfileTests
{
    [Fact]
    public void Factory_defaults_exist()
    {
        Assert.True(OptionProfile.BuiltIn.Length >= 2);
        Assert.True(OptionProfile.BuiltIn.All(static profile => profile.IsBuiltIn));
        Assert.Equal("MySQL", OptionProfile.BuiltIn[0].Schema.Target);
        Assert.Equal("MariaDB", OptionProfile.BuiltIn[1].Schema.Target);
    }

    [Fact]
    public void Factory_profiles_are_distinct_between_engines()
    {
        Assert.NotEqual(OptionProfile.BuiltIn[0].Schema.Target, OptionProfile.BuiltIn[1].Schema.Target);
        Assert.Equal(SchemaScope.All, OptionProfile.BuiltIn[1].Schema.Scope);
    }

    [Fact]
    public void Profile_with_only_a_name_is_rejected()
    {
        OptionProfile broken = new("   ", SchemaCompareOptions.Default, new DataCompareOptions
        {
            NullValue = "\0coincide",
        });

        IReadOnlyList<string> problems = broken.Validate();

        Assert.Contains(problems,
            problem => problem.Contains("nombre", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(problems,
            problem => problem.Contains("NULL", StringComparison.OrdinalIgnoreCase));
    }
}
