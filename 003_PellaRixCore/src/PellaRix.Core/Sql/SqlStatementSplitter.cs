using System.Collections.Immutable;

namespace PellaRix.Core.Sql;

/// <summary>
/// Divide scripts SQL en sentencias ejecutables, respetando las cadenas,
/// identificadores entrecomillados, comentarios y los delimitadores cambiados con
/// <c>DELIMITER</c>.
/// </summary>
public static class SqlStatementSplitter
{
    public const string DefaultDelimiter = ";";

    /// <summary>
    /// Recorre el script y devuelve sus sentencias en orden de aparición.
    /// Sólo se busca el delimitador vigente; <c>DELIMITER</c> lo cambia cuando aparece
    /// antes de cualquier contenido de la sentencia en curso. Los comentarios no inician
    /// una sentencia por sí solos y las sentencias vacías se descartan.
    /// </summary>
    /// <param name="script">Script completo (sólo lectura).</param>
    /// <returns>Sentencias recortadas, con su posición y línea de inicio.</returns>
    public static ImmutableArray<SqlStatement> Split(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        if (script.Length == 0)
            return ImmutableArray<SqlStatement>.Empty;
        // Tokens come in order of appearance, so the ranges are ascending and the cursor below
        // only moves forward through them.
        var protectedRanges = ProtectedOf(SqlTokenizer.Tokenize(script));
        var statements = ImmutableArray.CreateBuilder<SqlStatement>();
        var delimiter = DefaultDelimiter;
        int start = 0;      // posición actual del recorrido
        int flushed = 0;    // origen del texto aún sin emitir
        int line = 1;       // línea de 1 base
        int statementLine = 0;
        int protectedIndex = 0;
        while (start < script.Length)
        {
            // Skips ranges that end before the cursor. Since start only grows, protectedIndex
            // never has to move back.
            while (protectedIndex < protectedRanges.Length && protectedRanges[protectedIndex].End <= start)
                protectedIndex++;
            if (protectedIndex < protectedRanges.Length &&
                start >= protectedRanges[protectedIndex].Start &&
                start < protectedRanges[protectedIndex].End)
            {
                var range = protectedRanges[protectedIndex];
                var end = range.End;
                // Strings and quoted identifiers start a statement, but comments (SkipLine) do
                // not. A leading comment is still kept in the emitted text because flushed does
                // not move.
                if (!range.SkipLine && statementLine == 0)
                    statementLine = line;
                // Counts the newlines inside the skipped range so that later statements report the
                // right line.
                for (var index = start; index < end; index++)
                {
                    if (script[index] == '\n')
                        line++;
                }
                start = end;
                continue;
            }
            // Un metacomando DELIMITER sólo se reconoce antes de cualquier
            // contenido de la sentencia en curso.
            if (statementLine == 0 && MatchesAt(script, start, "DELIMITER"))
            {
                var afterKeyword = start + "DELIMITER".Length;
                // Needs whitespace or the end of the script after the keyword, so a word like
                // "DELIMITERS" is not taken as the command.
                if (afterKeyword >= script.Length || char.IsWhiteSpace(script[afterKeyword]))
                {
                    var newDelimiter = ReadDelimiter(script, afterKeyword);
                    // A bare "DELIMITER" with nothing after it keeps the current delimiter.
                    if (!string.IsNullOrEmpty(newDelimiter))
                        delimiter = newDelimiter;
                    // Consume el resto de la línea del comando.
                    var newline = script.IndexOf('\n', start);
                    start = newline < 0 ? script.Length : newline + 1;
                    line++;
                    // Moves the emit origin past the command line, so the command itself never
                    // becomes a statement.
                    flushed = start;
                    continue;
                }
            }

            // Sólo cuenta el delimitador vigente.
            if (MatchesAt(script, start, delimiter))
            {
                // A delimiter inside a string or comment is never reached, because those ranges
                // were skipped above. Add drops empty text, so ";;" yields nothing.
                Add(statements, script[flushed..start], flushed, statementLine);
                start += delimiter.Length;
                flushed = start;
                statementLine = 0;
            }
            else
            {
                var c = script[start];
                if (c == '\n')
                {
                    line++;
                }
                else if (statementLine == 0 && !char.IsWhiteSpace(c))
                {
                    // Primer contenido significativo del line actual.
                    statementLine = line;
                }
                start++;
            }
        }

        // Text left without a final delimiter is still emitted, unless it held only whitespace or
        // comments (statementLine 0).
        if (flushed < script.Length && statementLine > 0)
            Add(statements, script[flushed..], flushed, statementLine);

        return statements.ToImmutable();
    }

    private static ImmutableArray<(int Start, int End, bool SkipLine)> ProtectedOf(
        ImmutableArray<SqlToken> tokens)
    {
        var result = ImmutableArray.CreateBuilder<(int Start, int End, bool SkipLine)>();
        foreach (var token in tokens)
        {
            var skipLine = token.Kind is SqlTokenKind.Comment or SqlTokenKind.ExecutableComment;
            if (!skipLine && token.Kind is not
                (SqlTokenKind.String or SqlTokenKind.QuotedIdentifier))
            {
                continue;
            }

            result.Add((token.Start, token.Start + token.Length, skipLine));
        }

        return result.ToImmutable();
    }

    private static bool MatchesAt(string script, int position, string needle)
    {
        if (position + needle.Length > script.Length)
            return false;
        return string.Compare(script, position, needle, 0, needle.Length,
            StringComparison.OrdinalIgnoreCase) == 0;
    }

    private static string ReadDelimiter(string script, int position)
    {
        // Only spaces and tabs are skipped, so a newline right after DELIMITER gives an empty
        // delimiter.
        while (position < script.Length && (script[position] == '\t' || script[position] == ' '))
            position++;
        var end = position;
        while (end < script.Length && !char.IsWhiteSpace(script[end]))
            end++;
        return script[position..end];
    }

    private static void Add(ImmutableArray<SqlStatement>.Builder statements,
        string text, int start, int line)
    {
        // The text is trimmed, but start keeps the untrimmed offset, so it can point at leading
        // whitespace or comments.
        if (line > 0 && !string.IsNullOrWhiteSpace(text))
            statements.Add(new SqlStatement(text.Trim(), start, line));
    }
}
