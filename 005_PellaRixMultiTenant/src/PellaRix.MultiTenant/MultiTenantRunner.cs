/*
 * Compares one master database schema against many tenant databases and reports how far each
 * tenant has drifted. ResolvePatternAsync can turn a LIKE pattern into TenantTarget entries for
 * one connection, and RunAsync takes targets like these. RunAsync reads the master model once,
 * then runs CompareOneAsync for each target with bounded parallelism. Each comparison opens its
 * own session, reads that tenant's schema, diffs it against the shared master model and returns a
 * TenantResult. Errors other than cancellation and out-of-memory become Failed results instead of
 * exceptions.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using PellaRix.Core.Connections;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Data;
using PellaRix.Schema;

namespace PellaRix.MultiTenant;

/// <summary>Compara una base maestra contra muchas bases clientes en paralelo.</summary>
public sealed class MultiTenantRunner
{
    private readonly IConnectionRepository _connections;
    private readonly IConnectionFactory _factory;
    private readonly ISchemaReader _reader;

    /// <summary>
    /// Maximum number of concurrent tenant comparisons when the caller passes no parallelism.
    /// </summary>
    public const int DefaultParallelism = 4;

    public MultiTenantRunner(IConnectionRepository connections, IConnectionFactory factory, ISchemaReader reader)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(reader);
        _connections = connections;
        _factory = factory;
        _reader = reader;
    }

    /// <summary>Resuelve las bases que cumplen un patrón LIKE contra una conexión maestra.</summary>
    public async Task<ImmutableArray<TenantTarget>> ResolvePatternAsync(
        ConnectionProfile profile,
        string pattern,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(pattern);

        // The session opens with no database, because the query reads the server-wide schema
        // catalog.
        await using var session = await _factory.OpenAsync(profile, null, cancellationToken).ConfigureAwait(false);
        await using var command = session.Connection.CreateCommand();
        // The pattern is sent as a parameter, so LIKE wildcards work but the text is never spliced
        // into the SQL. For example, "tenant%" matches tenant_a and tenant_b. Rows come back
        // sorted by name, so targets keep that order.
        command.CommandText = "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME LIKE @pattern ORDER BY SCHEMA_NAME";
        command.Parameters.AddWithValue("@pattern", pattern);

        var targets = ImmutableArray.CreateBuilder<TenantTarget>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var candidate = reader.GetString(0);
            if (CatalogReader.IsSystemDatabase(candidate))
            {
                // Jamás se trata una base de sistema como cliente.
                continue;
            }

            // Targets store only the profile's Id, so CompareOneAsync looks the profile up again
            // through the repository.
            targets.Add(new TenantTarget(profile.Id, candidate));
        }

        return targets.ToImmutable();
    }

    /// <summary>Lee el modelo maestro una sola vez y compara cada tenant en paralelo, reportando avance.</summary>
    public async Task<MultiTenantResult> RunAsync(
        ConnectionProfile masterConnection,
        string masterDatabase,
        ImmutableArray<TenantTarget> targets,
        SchemaCompareOptions? options = null,
        int parallelism = DefaultParallelism,
        IProgress<MultiTenantProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(masterConnection);
        ArgumentException.ThrowIfNullOrWhiteSpace(masterDatabase);
        // Zero and negative values are rejected, so -1, which ParallelOptions treats as unlimited,
        // cannot be passed either.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(parallelism);

        // Timing starts before the master read, so the total elapsed time includes it.
        var started = Stopwatch.GetTimestamp();

        SchemaModel master;
        try
        {
            await using var session = await _factory.OpenAsync(masterConnection, masterDatabase, cancellationToken).ConfigureAwait(false);
            master = await _reader.ReadAsync(session, masterDatabase, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of turning into Failed results.
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // When the master cannot be read, no tenant is contacted. Every target gets a Failed
            // result with zero counts, no check time and the master's error message.
            var failure = ConnectionDiagnostics.Describe(exception, masterConnection, TimeSpan.Zero);
            return new MultiTenantResult(
                masterDatabase,
                [.. targets.Select(target => new TenantResult(
                    target, TenantState.Failed, 0, 0, 0, 0, $"No se pudo leer la base maestra: {failure.Message}", null, TimeSpan.Zero))],
                Stopwatch.GetElapsedTime(started));
        }

        // Each worker writes only its own index, so no locking is needed and the results keep the
        // input order of targets.
        var results = new TenantResult[targets.Length];
        var completed = 0;

        await Parallel.ForAsync(
            0,
            targets.Length,
            new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = cancellationToken },
            async (index, token) =>
            {
                // Workers share the master model but each one opens its own tenant session.
                var result = await CompareOneAsync(master, targets[index], options, token).ConfigureAwait(false);
                results[index] = result;

                // The atomic increment gives each completion a distinct count from 1 to N.
                // Completion order can differ from index order, so with three targets the last one
                // may report done = 1.
                var done = Interlocked.Increment(ref completed);
                progress?.Report(new MultiTenantProgress(done, targets.Length, targets[index].Database));
            }).ConfigureAwait(false);

        return new MultiTenantResult(masterDatabase, [.. results], Stopwatch.GetElapsedTime(started));
    }

    private async Task<TenantResult> CompareOneAsync(
        SchemaModel master, TenantTarget target, SchemaCompareOptions? options, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        // An unknown connection id gives a Failed result without opening any connection.
        var profile = _connections.ById(target.ConnectionId);
        if (profile is null)
        {
            return new TenantResult(target, TenantState.Failed, 0, 0, 0, 0,
                $"No existe la conexión «{target.ConnectionId}».", null, Stopwatch.GetElapsedTime(started));
        }

        try
        {
            await using var session = await _factory.OpenAsync(profile, target.Database, cancellationToken).ConfigureAwait(false);
            var model = await _reader.ReadAsync(session, target.Database, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Usa la sensibilidad de nombres del servidor.
            var comparer = new SchemaComparer(options, nameComparer: session.Server.NameComparer);
            var diff = comparer.Compare(master, model);

            // The tenant is Behind if any difference exists, otherwise UpToDate. A success carries
            // an empty message and a UTC check time.
            return new TenantResult(
                target,
                diff.HasDifferences ? TenantState.Behind : TenantState.UpToDate,
                diff.CountOf(DiffState.Different),
                diff.CountOf(DiffState.OnlyInSource),
                diff.CountOf(DiffState.OnlyInTarget),
                diff.CountOf(DiffState.Equal),
                string.Empty,
                DateTime.UtcNow,
                Stopwatch.GetElapsedTime(started));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            var failure = ConnectionDiagnostics.Describe(exception, profile, TimeSpan.Zero);
            // Failed results carry a null check time but still record the elapsed time.
            return new TenantResult(target, TenantState.Failed, 0, 0, 0, 0, failure.Message, null, Stopwatch.GetElapsedTime(started));
        }
    }
}
