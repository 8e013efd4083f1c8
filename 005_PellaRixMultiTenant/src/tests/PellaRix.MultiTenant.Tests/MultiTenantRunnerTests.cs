using System.Text.Json;
using PellaRix.Data;
using PellaRix.Data.Tests;

namespace PellaRix.MultiTenant.Tests;

public sealed class MultiTenantRunnerTests
{
    /// <summary>
    /// The schema every up-to-date tenant is built from: two tables and a view. A tenant created
    /// from it has to compare as equal in every object.
    /// </summary>
    private static readonly string[] Master =
    [
        "CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(20))",
        "CREATE TABLE pedidos (id INT PRIMARY KEY)",
        "CREATE VIEW v AS SELECT id FROM clientes",
    ];

    /// <summary>
    /// Saves the test profile as the only stored connection, so only targets that carry
    /// server.Profile.Id can be resolved. Any other connection id has no profile to load.
    /// </summary>
    private static MultiTenantRunner Runner(TestServer server)
    {
        File.WriteAllText(Path.Combine(server.Paths.DataFolder, "conexiones.json"), JsonSerializer.Serialize(new[] { server.Profile }));
        return new MultiTenantRunner(new ConnectionRepository(server.Paths, server.Secrets), server.Factory, new SchemaReader());
    }

    [Fact]
    public async Task A_pattern_finds_its_databases_and_never_a_system_one()
    {
        await using var server = new TestServer();
        var first = await server.CreateDatabaseAsync("cliente_mt");
        var second = await server.CreateDatabaseAsync("cliente_mt");

        // In LIKE a bare underscore matches any one character, so the underscores are escaped to
        // match literally. "%" lists every database, and the system ones must still be left out.
        var found = await Runner(server).ResolvePatternAsync(server.Profile, "cliente\\_mt\\_%");
        var all = await Runner(server).ResolvePatternAsync(server.Profile, "%");

        // Both databases are expected in ordinal order.
        Assert.Equal(new[] { first, second }.Order(StringComparer.Ordinal), found.Select(t => t.Database));
        Assert.All(found, target => Assert.Equal(server.Profile.Id, target.ConnectionId));
        Assert.DoesNotContain(all, target => target.Database is "mysql" or "information_schema" or "performance_schema" or "sys");
    }

    [Fact]
    public async Task Each_tenant_is_up_to_date_behind_with_its_counts_or_failed_with_its_reason()
    {
        await using var server = new TestServer();
        var master = await server.CreateDatabaseAsync("maestro", Master);
        var equal = await server.CreateDatabaseAsync("igual", Master);
        // Against the master this gives one of each count: clientes differs (no nombre column),
        // pedidos is only in the master, sobra is only in the tenant, and view v is equal.
        var behind = await server.CreateDatabaseAsync("atrasado",
            "CREATE TABLE clientes (id INT PRIMARY KEY)", "CREATE TABLE sobra (id INT PRIMARY KEY)", "CREATE VIEW v AS SELECT id FROM clientes");
        var progress = new List<MultiTenantProgress>();

        // The third target names a connection id with no saved profile. It must come back as
        // Failed with that id in the error, and it still reports progress, so there are three
        // reports.
        var result = await Runner(server).RunAsync(server.Profile, master,
            [new TenantTarget(server.Profile.Id, equal), new TenantTarget(server.Profile.Id, behind), new TenantTarget("no-existe", equal)],
            parallelism: 2, progress: new SynchronousProgress(progress));

        // Results are expected in target order even with two running in parallel.
        Assert.Equal(TenantState.UpToDate, result.SafeResults[0].State);
        var late = result.SafeResults[1];
        Assert.Equal((TenantState.Behind, 1, 1, 1, 1), (late.State, late.Different, late.OnlyInMaster, late.OnlyInTenant, late.Equal));
        Assert.Equal(TenantState.Failed, result.SafeResults[2].State);
        Assert.Contains("no-existe", result.SafeResults[2].Error);
        Assert.Equal(3, progress.Count);
    }

    [Fact]
    public async Task An_unreadable_master_fails_every_tenant_with_the_reason_but_a_cancellation_reaches_the_caller()
    {
        await using var server = new TestServer();
        var tenant = await server.CreateDatabaseAsync("cliente", Master);

        // The random name ensures the master does not exist. The run must still return one Failed
        // result per target, carrying the master's error, and not throw. The same tenant is listed
        // twice on purpose.
        var result = await Runner(server).RunAsync(server.Profile, "no_existe_" + Guid.NewGuid().ToString("n")[..6],
            [new TenantTarget(server.Profile.Id, tenant), new TenantTarget(server.Profile.Id, tenant)]);

        Assert.All(result.SafeResults, item =>
        {
            Assert.Equal(TenantState.Failed, item.State);
            Assert.StartsWith("No se pudo leer la base maestra: La base de datos no existe", item.Error);
        });
        // An already-cancelled token must escape as an exception and not be recorded as a Failed
        // tenant.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Runner(server).RunAsync(server.Profile, tenant,
            [new TenantTarget(server.Profile.Id, tenant)], cancellationToken: new CancellationToken(canceled: true)));
    }

    /// <summary>
    /// Records each report on the calling thread, unlike Progress&lt;T&gt;, which posts its
    /// callbacks. That makes the count complete when RunAsync returns. The lock covers reports from
    /// parallel workers.
    /// </summary>
    private sealed class SynchronousProgress(List<MultiTenantProgress> seen) : IProgress<MultiTenantProgress>
    {
        public void Report(MultiTenantProgress value)
        {
            lock (seen)
            {
                seen.Add(value);
            }
        }
    }
}
