/*
 * Builds small in-memory project graphs and checks each outcome of ProjectChain.Validate: None
 * with the walk order, Cycle, MissingProject and TooDeep. Helpers give each project a Name equal
 * to its Id, link projects through RunProjectAfterCompare events, and resolve ids through a
 * dictionary that returns null for unknown ids.
 */
using PellaRix.Core.Projects;

// La cadena entre proyectos, que es DAG (grafo dirigido sin ciclos) y aquí
// se prueba a romperla a ver cuánto aguanta sin explotar.
namespace PellaRix.Core.Tests;

public sealed class ProjectChainTests
{
    [Fact]
    public void A_project_without_a_chain_validates_by_itself()
    {
        // ValidateOne ignores its list argument and always uses an empty event list, so Order
        // holds only "solo".
        ChainValidation chain = ValidateOne("solo", []);

        Assert.Equal(ChainProblem.None, chain.Problem);
        Assert.Equal<string>(["solo"], chain.Order);
    }

    [Fact]
    public void A_linear_chain_is_valid_and_ordered()
    {
        var projects = new[]
        {
            Project("padre", ChainedTo("hijo")),
            Project("hijo", ChainedTo("nieto")),
            Project("nieto", ProjectEventList.Empty),
        };

        ChainValidation chain = ProjectChain.Validate("padre", Lookup(projects));

        Assert.Equal(ChainProblem.None, chain.Problem);
        // Walk adds a project to the order before visiting the projects it chains to, so the order
        // is parent first: padre, hijo, nieto.
        Assert.Equal<string>(["padre", "hijo", "nieto"], chain.Order);
    }

    [Fact]
    public void A_chain_that_goes_back_to_itself_is_caught_saying_who()
    {
        var projects = new[]
        {
            Project("a", ChainedTo("b")),
            Project("b", ChainedTo("a")),
        };

        // The walk pushes a, then b, then meets a again while a is still on the branch. The cycle
        // is a → b → a, and the names in the message equal the ids here.
        ChainValidation chain = ProjectChain.Validate("a", Lookup(projects));

        Assert.Equal(ChainProblem.Cycle, chain.Problem);
        // El mensaje tiene que nombrar a quién va en ciclo, no decir "circular" y
        // punto.
        Assert.Contains("a", chain.Message, StringComparison.Ordinal);
        Assert.Contains("b", chain.Message, StringComparison.Ordinal);
    }

    [Fact]
    public void A_project_chained_to_itself_is_a_cycle()
    {
        var projects = new[] { Project("a", ChainedTo("a")) };

        // Here a is already on the branch when its own event leads back to it, so the cycle is a →
        // a.
        ChainValidation chain = ProjectChain.Validate("a", Lookup(projects));

        Assert.Equal(ChainProblem.Cycle, chain.Problem);
    }

    [Fact]
    public void A_dangling_reference_is_caught_at_the_edit_not_at_midnight()
    {
        var projects = new[] { Project("a", ChainedTo("borrado")) };

        ChainValidation chain = ProjectChain.Validate("a", Lookup(projects));

        Assert.Equal(ChainProblem.MissingProject, chain.Problem);
        // The missing id goes into the message as it is, because there is no project to take a
        // name from.
        Assert.Contains("borrado", chain.Message, StringComparison.Ordinal);
    }

    [Fact]
    public void Chains_deeper_than_the_limit_are_refused()
    {
        var projects = new[]
        {
            Project("uno", ChainedTo("dos")),
            Project("dos", ChainedTo("tres")),
            Project("tres", ProjectEventList.Empty),
        };

        // When the walk reaches tres the branch holds three projects, which is more than 2. The
        // depth check runs before the lookup, so TooDeep is reported even though tres exists.
        ChainValidation chain = ProjectChain.Validate(
            "uno", Lookup(projects), maxDepth: 2);

        Assert.Equal(ChainProblem.TooDeep, chain.Problem);
    }

    private static ChainValidation ValidateOne(string id, IReadOnlyList<string> _) =>
        ProjectChain.Validate(id, Lookup([Project(id, ProjectEventList.Empty)]));

    [Fact]
    public void The_direct_self_reference_case()
    {
        var projects = new[]
        {
            Project("a", ChainedTo("a")),
        };

        ChainValidation chain = ProjectChain.Validate("a", Lookup(projects));
        // With maxDepth 1 the root alone does not exceed the limit, so the lookup runs, returns
        // null and gives MissingProject.
        ChainValidation missing = ProjectChain.Validate(
            "a", _ => null, maxDepth: 1);

        Assert.Equal(ChainProblem.Cycle, chain.Problem);
        Assert.Equal(ChainProblem.MissingProject, missing.Problem);
    }

    private static ProjectEventList ChainedTo(params string[] ids) =>
        new([.. ids.Select(id => new ProjectEvent(ProjectEventKind.RunProjectAfterCompare, TargetProjectId: id))]);

    private static OmsProject Project(string id, ProjectEventList events) =>
        new() { Id = id, Name = id, Kind = ProjectKind.SchemaCompare, Events = events };

    private static Func<string, OmsProject?> Lookup(IEnumerable<OmsProject> projects)
    {
        // ToDictionary throws on duplicate ids, so the ids in each test must be distinct.
        Dictionary<string, OmsProject> byId = projects.ToDictionary(project => project.Id);
        return id => byId.TryGetValue(id, out OmsProject? project) ? project : null;
    }
}
