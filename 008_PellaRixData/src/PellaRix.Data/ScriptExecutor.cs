using System.Collections.Immutable;
using MySqlConnector;
using PellaRix.Core.Schema;
using PellaRix.Core.Sql;

namespace PellaRix.Data;

/// <summary>Ejecuta un guion paso a paso sobre una base.</summary>
public interface IScriptExecutor
{
    /// <summary>
    /// Ejecuta los pasos en orden. Se para en el primer fallo salvo con <paramref name="continueOnError"/>, y
    /// entonces al llegar a <paramref name="threshold"/> fallos si es mayor que cero.
    /// </summary>
    Task<ExecutionResult> ExecuteAsync(
        DatabaseSession session,
        string database,
        SyncScript script,
        bool continueOnError,
        int threshold,
        IProgress<ExecutionProgress>? progress,
        CancellationToken cancellationToken = default);
}

/// <summary>Un paso que falló y el error del servidor.</summary>
public sealed record ExecutionFailure(ScriptStep Step, string Error);

/// <summary>Qué se aplicó, qué falló y dónde se paró, si se paró.</summary>
public sealed record ExecutionResult(int SucceededCount, ImmutableArray<ExecutionFailure> Failures, ScriptStep? StoppedAt)
{
    public bool Succeeded => Failures.IsEmpty;
}

/// <summary>El paso que se está ejecutando.</summary>
public sealed record ExecutionProgress(int Index, int Count, ScriptStep Step)
{
    public string Display => $"Paso {Index} de {Count}: {Step.ObjectName}";
}

/// <summary>Ejecuta cada paso de un <see cref="SyncScript"/> como una sentencia sobre la sesión.</summary>
public sealed class ScriptExecutor : IScriptExecutor
{
    public async Task<ExecutionResult> ExecuteAsync(
        DatabaseSession session,
        string database,
        SyncScript script,
        bool continueOnError,
        int threshold,
        IProgress<ExecutionProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(script);

        if (!string.IsNullOrEmpty(database))
        {
            await session.Connection.ChangeDatabaseAsync(database, cancellationToken).ConfigureAwait(false);
        }

        var steps = script.ExecutableSteps.ToArray();
        var failures = ImmutableArray.CreateBuilder<ExecutionFailure>();
        var succeeded = 0;
        for (var index = 0; index < steps.Length; index++)
        {
            var step = steps[index];
            progress?.Report(new ExecutionProgress(index + 1, steps.Length, step));

            // Un paso que solo es un comentario no tiene nada que ejecutar.
            if (SqlTokenizer.Tokenize(step.Sql).All(token => token.IsTrivia))
            {
                succeeded++;
                continue;
            }

            try
            {
                await using var command = new MySqlCommand(step.Sql, session.Connection) { CommandTimeout = 0 };
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                succeeded++;
            }
            catch (MySqlException error)
            {
                failures.Add(new ExecutionFailure(step, error.Message));
                if (!continueOnError || (threshold > 0 && failures.Count >= threshold))
                {
                    return new ExecutionResult(succeeded, failures.ToImmutable(), step);
                }
            }
        }

        return new ExecutionResult(succeeded, failures.ToImmutable(), null);
    }
}
