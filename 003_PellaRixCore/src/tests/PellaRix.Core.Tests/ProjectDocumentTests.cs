using PellaRix.Core.Catalog;
using PellaRix.Core.Projects;

namespace PellaRix.Core.Tests;

public sealed class ProjectDocumentTests
{
    [Fact]
    public void A_filter_rule_still_equals_its_twin_after_matching_a_name()
    {
        // Matching must leave equality and hash unchanged, so a rule that has already been used
        // still finds its twin in a set or as a dictionary key.
        FilterRule used = new(DatabaseObjectKind.Table, "tmp_%");
        FilterRule twin = new(DatabaseObjectKind.Table, "tmp_%");

        Assert.True(used.Matches("tmp_ventas"));
        Assert.Equal(twin, used);
        Assert.Equal(twin.GetHashCode(), used.GetHashCode());
    }

    [Fact]
    public void A_duplicate_of_a_project_that_ran_has_never_run()
    {
        OmsProject original = OmsProject.Create("ventas", ProjectKind.SchemaCompare)
            .WithRun(new ProjectRunRecord(DateTime.UtcNow, RunOutcome.Differences));

        // A duplicate carries no run history, so no outcome or time from the original shows up on
        // it.
        OmsProject copy = original.Duplicate("ventas (copia)");

        Assert.Empty(copy.History.Runs);
        Assert.Equal(string.Empty, copy.LastRunOutcome);
        Assert.Null(copy.LastRunUtc);
    }
}
