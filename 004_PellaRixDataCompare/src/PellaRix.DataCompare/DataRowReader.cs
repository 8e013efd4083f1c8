using System.Collections.Immutable;
using System.Runtime.InteropServices;
using MySqlConnector;
using PellaRix.Core.Data;
using PellaRix.Core.Projects;
using PellaRix.Core.Sql;

namespace PellaRix.DataCompare;

/// <summary>
/// Streams rows from the actual database with the same ordering the checksum pass used, so the
/// comparison can walk both in lockstep.
/// </summary>
public static class DataRowReader
{
    public const int FetchSize = 1000;

    /// <summary>
    /// Enumerates the rows for one table in key order.
    /// </summary>
    /// <param name="connection">A connected connection the caller owns.</param>
    /// <param name="database">The database to read.</param>
    /// <param name="plan">What to select and order by.</param>
    /// <param name="cancellationToken">Cooperative cancellation.</param>
    public static async IAsyncEnumerable<DataRow> ReadAsync(
        MySqlConnection connection,
        string database,
        ReadPlan plan,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        int IndexOf(string name)
            => plan.Columns.IndexOf(name, 0, plan.Columns.Length, StringComparer.OrdinalIgnoreCase);

        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(database);
        ArgumentNullException.ThrowIfNull(plan);

        await using MySqlCommand command = connection.CreateCommand();
        command.CommandText = BuildQuery(database, plan);

        // SequentialAccess requires each column to be read once and in ascending order, which the
        // loop below does; reading a column out of order or twice would fail.
        await using MySqlDataReader reader = await command
            .ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, cancellationToken)
            .ConfigureAwait(false);

        // A key column missing from plan.Columns gets index -1, and that key part is then always
        // null.
        ImmutableArray<int> keyIndexes = [.. plan.KeyColumns.Select(IndexOf)];

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A new array per row is needed because AsImmutableArray wraps it without copying, so
            // reusing one would change rows already yielded.
            var values = new object?[plan.Columns.Length];
            for (int i = 0; i < plan.Columns.Length; i++)
            {
                // Ordinal i lines up with plan.Columns only because BuildQuery selects the columns
                // in that same order.
                values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            var key = new object?[keyIndexes.Length];
            for (int k = 0; k < keyIndexes.Length; k++)
            {
                int index = keyIndexes[k];
                key[k] = index >= 0 ? values[index] : null;
            }

            yield return new DataRow(
                ImmutableCollectionsMarshal.AsImmutableArray(key),
                ImmutableCollectionsMarshal.AsImmutableArray(values));
        }
    }

    /// <summary>
    /// Builds the SELECT the reader runs.
    /// </summary>
    /// <param name="database">The database to read.</param>
    /// <param name="plan">What to select and order by.</param>
    public static string BuildQuery(string database, ReadPlan plan)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(database);
        ArgumentNullException.ThrowIfNull(plan);

        // A column with a safe conversion is read as its expression so the driver never has to
        // decode a value it cannot represent.
        IEnumerable<string> select = plan.Columns.Select(column =>
        {
            // Only the first conversion matching the column, ignoring case, is applied.
            ColumnConversion? conversion = plan.SafeConversions.FirstOrDefault(
                c => string.Equals(c.Column, column, StringComparison.OrdinalIgnoreCase));

            // The alias keeps the column's own name, so the result shape matches the unconverted
            // query.
            return conversion is null
                ? SqlIdentifier.Quote(column)
                : $"({conversion.Expression}) AS {SqlIdentifier.Quote(column)}";
        });

        string where = string.IsNullOrWhiteSpace(plan.Where) ? string.Empty : $" WHERE {plan.Where}";

        // A textual key under a case-insensitive collation orders by collation, while the
        // checksum sorts ordinally. BINARY forces a byte compare so the two orders agree and
        // the lockstep walk cannot mispair them. When the difference is not wanted this
        // normalizes the case instead, so foo and Foo still come out in the same place.
        bool lowerKeys = plan.SafeTolerances.IgnoreKeyCase;
        string orderBy = string.Join(", ", plan.KeyColumns.Select(column =>
        {
            string quoted = SqlIdentifier.Quote(column);
            if (!plan.SafeTextKeyColumns.Contains(column, StringComparer.OrdinalIgnoreCase))
            {
                return quoted;
            }

            return lowerKeys ? $"BINARY LOWER({quoted})" : $"BINARY {quoted}";
        }));

        // With no key columns no ORDER BY is added, so row order is left to the server.
        return $"SELECT {string.Join(", ", select)} " +
               $"FROM {SqlIdentifier.QualifiedName(database, plan.Table)}{where}" +
               (string.IsNullOrEmpty(orderBy) ? string.Empty : $" ORDER BY {orderBy}");
    }
}
