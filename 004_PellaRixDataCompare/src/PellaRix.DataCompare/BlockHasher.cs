using System.Collections.Immutable;
using System.Globalization;
using MySqlConnector;
using PellaRix.Core.Projects;
using PellaRix.Core.Sql;

namespace PellaRix.DataCompare;

/// <summary>Un tramo de una llave entera: de <see cref="From"/> incluido a <see cref="To"/> excluido.</summary>
public sealed record KeyBlock(int Index, long From, long To)
{
    /// <summary>La condición SQL de las filas del tramo.</summary>
    public string Condition(string quotedColumn) =>
        string.Create(CultureInfo.InvariantCulture, $"{quotedColumn} >= {From} AND {quotedColumn} < {To}");
}

/// <summary>La huella de un tramo, o <c>null</c> si SQL no puede calcularla con las tolerancias pedidas.</summary>
public sealed record BlockDigest(KeyBlock Block, string? Digest);

/// <summary>
/// Compara por bloques sin traer filas: el servidor calcula la huella de cada tramo de la llave y solo los
/// tramos cuyas huellas difieren se leen fila a fila.
/// </summary>
public static class BlockHasher
{
    /// <summary>Reparte la llave de la tabla en tramos de <paramref name="blockSize"/> valores, de su mínimo a su máximo.</summary>
    public static async Task<ImmutableArray<KeyBlock>> PlanBlocksAsync(MySqlConnection connection, string database, string table,
        string keyColumn, int blockSize, string? where, CancellationToken cancellationToken = default)
    {
        // A zero or negative size would stop the loop below from ever advancing.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockSize);
        var key = SqlIdentifier.Quote(keyColumn);
        await using var command = new MySqlCommand(
            $"SELECT MIN({key}), MAX({key}) FROM {SqlIdentifier.QualifiedName(database, table)}{Where(where)}", connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // An empty table, or a filter that matches nothing, gives a NULL minimum and so no blocks.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || reader.IsDBNull(0))
        {
            return ImmutableArray<KeyBlock>.Empty;
        }

        var lower = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
        // The +1 makes the upper bound exclusive so the maximum key lands in the last block. Min
        // 1, max 30, size 5: [1,6), [6,11) … [26,31), six blocks.
        var upper = Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture) + 1;
        var blocks = ImmutableArray.CreateBuilder<KeyBlock>();
        for (var from = lower; from < upper; from += blockSize)
        {
            // Indexes start at 1. BlocksToCompare pairs the two sides by Index, so each index must
            // cover the same key range on both sides.
            blocks.Add(new KeyBlock(blocks.Count + 1, from, Math.Min(from + blockSize, upper)));
        }

        return blocks.ToImmutable();
    }

    /// <summary>
    /// La huella de cada tramo, calculada en el servidor sobre los valores normalizados como piden las
    /// tolerancias. Con una tolerancia de coma flotante sobre una columna flotante no hay huella: esos tramos
    /// se comparan siempre fila a fila.
    /// </summary>
    public static async Task<ImmutableArray<BlockDigest>> DigestAsync(MySqlConnection connection, string database, string table,
        string keyColumn, ImmutableArray<string> columns, ImmutableArray<KeyBlock> blocks, string? where, DataTolerances tolerances,
        ImmutableArray<SqlValueKind> columnKinds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tolerances);
        // A float tolerance cannot be reproduced in SQL, so no block gets a digest and every block
        // is read row by row.
        if (tolerances.FloatEpsilon > 0 && columnKinds.Contains(SqlValueKind.Float))
        {
            return [.. blocks.Select(block => new BlockDigest(block, null))];
        }

        // HEX means no value can contain the '|' separator, and 'N' is never a hex digit. IFNULL
        // keeps NULL in position, because CONCAT_WS would skip it.
        var row = "MD5(CONCAT_WS('|', " + string.Join(", ", columns.Select((column, index) =>
            $"IFNULL(HEX(CAST({Normalized(SqlIdentifier.Quote(column), columnKinds[index], tolerances)} AS BINARY)), 'N')")) + "))";
        var key = SqlIdentifier.Quote(keyColumn);
        var digests = ImmutableArray.CreateBuilder<BlockDigest>(blocks.Length);
        foreach (var block in blocks)
        {
            // The 32-digit MD5 is split into two 64-bit halves that are XOR-ed over the block's
            // rows, so row order does not matter. COUNT catches changes that XOR alone would
            // cancel out.
            await using var command = new MySqlCommand(
                $"SELECT COUNT(*), BIT_XOR(CAST(CONV(LEFT({row}, 16), 16, 10) AS UNSIGNED)), BIT_XOR(CAST(CONV(RIGHT({row}, 16), 16, 10) AS UNSIGNED)) " +
                $"FROM {SqlIdentifier.QualifiedName(database, table)} WHERE ({block.Condition(key)}){(string.IsNullOrWhiteSpace(where) ? string.Empty : $" AND ({where})")}",
                connection);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // An aggregate without GROUP BY always returns one row, even for an empty block.
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            // The digest is the text "count:xor:xor" and is compared as a string.
            digests.Add(new BlockDigest(block, $"{reader.GetValue(0)}:{reader.GetValue(1)}:{reader.GetValue(2)}"));
        }

        return digests.MoveToImmutable();
    }

    /// <summary>Los tramos que hay que leer fila a fila: los de huella distinta o sin huella.</summary>
    public static ImmutableArray<KeyBlock> BlocksToCompare(ImmutableArray<BlockDigest> source, ImmutableArray<BlockDigest> target)
    {
        // ToDictionary throws if the target list repeats an Index.
        var targetDigests = target.ToDictionary(digest => digest.Block.Index, digest => digest.Digest);
        // Only source blocks are returned; a target index with no source block is never listed.
        return [.. source
            .Where(digest => digest.Digest is null || !targetDigests.TryGetValue(digest.Block.Index, out var other) || other != digest.Digest)
            .Select(digest => digest.Block)];
    }

    private static string Normalized(string column, SqlValueKind kind, DataTolerances tolerances)
    {
        var value = column;
        if (kind == SqlValueKind.Text)
        {
            if (tolerances.NormalizeLineEndings)
            {
                // CRLF is replaced first, so it becomes one LF instead of two.
                value = $"REPLACE(REPLACE({value}, '\\r\\n', '\\n'), '\\r', '\\n')";
            }

            value = (tolerances.TrimLeading, tolerances.TrimTrailing) switch
            {
                (true, true) => $"TRIM(BOTH ' ' FROM {value})",
                (true, false) => $"TRIM(LEADING ' ' FROM {value})",
                (false, true) => $"TRIM(TRAILING ' ' FROM {value})",
                _ => value,
            };
            value = tolerances.IgnoreCase ? $"LOWER({value})" : value;
            // Applied last, so NULL and '' hash alike after trimming and lowering.
            value = tolerances.NullEqualsEmpty ? $"IFNULL({value}, '')" : value;
        }
        else if (kind == SqlValueKind.Temporal && tolerances.IgnoreFractionalSeconds)
        {
            // CHAR(19) keeps 'YYYY-MM-DD HH:MM:SS' and cuts the fraction off rather than rounding
            // it.
            value = $"CAST({value} AS CHAR(19))";
        }

        return value;
    }

    /// <summary>
    /// The leading space lets this be appended straight after the table name.
    /// </summary>
    private static string Where(string? where) => string.IsNullOrWhiteSpace(where) ? string.Empty : $" WHERE {where}";
}
