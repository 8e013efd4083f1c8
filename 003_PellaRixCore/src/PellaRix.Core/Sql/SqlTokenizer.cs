/*
 * Splits MySQL text in one forward pass into tokens that together cover every character of the
 * input. The loop checks each start character in a fixed order and always advances at least one
 * character. The read helpers return an exclusive end index, and an unclosed string or comment
 * runs to the end of the text. Normalize re-tokenizes its input and rebuilds a compacted string
 * from the tokens.
 */
using System.Collections.Immutable;

namespace PellaRix.Core.Sql;

/// <summary>
/// Token léxico con su posición exacta dentro del SQL original. Los tokens,
/// concatenados en orden de aparición, reproducen el script completo.
/// </summary>
public readonly record struct SqlToken(
    SqlTokenKind Kind,
    string Text,
    int Start)
{
    /// <summary>
    /// Because Length comes from Text, Start + Length is the exclusive end offset of the token in
    /// the source text.
    /// </summary>
    public int Length => Text.Length;

    /// <summary>
    /// True cuando el token no es código.
    /// </summary>
    public bool IsTrivia => Kind is SqlTokenKind.Whitespace or SqlTokenKind.Comment;

    public override string ToString() => $"{Kind}: {Text}";
}

/// <summary>
/// Analiza SQL MySQL en un único recorrido, generando un token por cada fragmento
/// del texto original.
/// </summary>
public static class SqlTokenizer
{
    public static ImmutableArray<SqlToken> Tokenize(string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);
        var tokens = ImmutableArray.CreateBuilder<SqlToken>();
        var position = 0;
        while (position < sql.Length)
        {
            var start = position;
            var c = sql[position];
            if (char.IsWhiteSpace(c))
            {
                while (position < sql.Length && char.IsWhiteSpace(sql[position]))
                    position++;
                tokens.Add(new SqlToken(SqlTokenKind.Whitespace, sql[start..position], start));
                continue;
            }

            // A double dash is a comment only when whitespace or the end of text follows it. For
            // example, "5--3" yields Number "5", Symbol "-", Symbol "-", Number "3".
            if (c == '-' && position + 1 < sql.Length && sql[position + 1] == '-' &&
                (position + 2 >= sql.Length || char.IsWhiteSpace(sql[position + 2])))
            {
                // The comment stops before '\n' or '\r', so the line break begins the next
                // Whitespace token.
                position = ReadToEndOfLine(sql, position);
                tokens.Add(new SqlToken(SqlTokenKind.Comment, sql[start..position], start));
                continue;
            }

            if (c == '#')
            {
                position = ReadToEndOfLine(sql, position);
                tokens.Add(new SqlToken(SqlTokenKind.Comment, sql[start..position], start));
                continue;
            }

            if (c == '/' && position + 1 < sql.Length && sql[position + 1] == '*')
            {
                var executable = position + 2 < sql.Length && sql[position + 2] == '!';
                position = ReadBlockComment(sql, position);
                tokens.Add(new SqlToken(
                    executable ? SqlTokenKind.ExecutableComment : SqlTokenKind.Comment,
                    sql[start..position], start));
                continue;
            }

            if (c == '"' || c == '\'')
            {
                // Both quote kinds allow backslash escapes and doubled quotes inside the literal,
                // so "'it''s'" is a single String token.
                position = ReadQuoted(sql, position, c, allowBackslash: true);
                tokens.Add(new SqlToken(SqlTokenKind.String, sql[start..position], start));
                continue;
            }

            if (c == '`')
            {
                position = ReadQuoted(sql, position, '`', allowBackslash: false);
                tokens.Add(new SqlToken(SqlTokenKind.QuotedIdentifier, sql[start..position], start));
                continue;
            }

            // An optional second '@' is taken before the name, and a lone "@" still yields a
            // one-character Variable token.
            if (c == '@')
            {
                position++;
                if (position < sql.Length && sql[position] == '@')
                    position++;
                while (position < sql.Length && IsWordChar(sql[position]))
                    position++;
                tokens.Add(new SqlToken(SqlTokenKind.Variable, sql[start..position], start));
                continue;
            }

            // A leading dot counts as a number only before a digit, as in ".5". A dot anywhere
            // else falls through to Symbol.
            if (char.IsAsciiDigit(c) || (c == '.' && position + 1 < sql.Length && char.IsAsciiDigit(sql[position + 1])))
            {
                position = ReadNumber(sql, position);
                tokens.Add(new SqlToken(SqlTokenKind.Number, sql[start..position], start));
                continue;
            }

            if (IsWordStart(c))
            {
                while (position < sql.Length && IsWordChar(sql[position]))
                    position++;
                tokens.Add(new SqlToken(SqlTokenKind.Word, sql[start..position], start));
                continue;
            }

            // Any other character becomes its own Symbol token, which keeps the loop moving.
            position++;
            tokens.Add(new SqlToken(SqlTokenKind.Symbol, sql[start..position], start));
        }

        return tokens.ToImmutable();
    }

    /// <summary>
    /// Normaliza el SQL: opcionalmente elimina los comentarios, compacta los espacios
    /// en blanco en un único espacio y pasa las palabras a mayúsculas. El resultado
    /// se devuelve recortado.
    /// </summary>
    public static string Normalize(string sql, bool removeComments = true, bool collapseWhitespace = true,
        bool upperCaseKeywords = false)
    {
        ArgumentNullException.ThrowIfNull(sql);
        var builder = new System.Text.StringBuilder(sql.Length);
        var pendingSpace = false;

        foreach (var token in Tokenize(sql))
        {
            if (token.Kind == SqlTokenKind.Whitespace && collapseWhitespace)
            {
                pendingSpace = true;
                continue;
            }
            if (token.Kind == SqlTokenKind.Comment && removeComments)
            {
                pendingSpace = true;
                continue;
            }
            if (pendingSpace && builder.Length > 0)
            {
                builder.Append(' ');
            }
            pendingSpace = false;
            // Only Word tokens are upper-cased, so strings and quoted identifiers keep their case.
            builder.Append(upperCaseKeywords && token.Kind == SqlTokenKind.Word
                ? token.Text.ToUpperInvariant()
                : token.Text);
        }

        // The final Trim also removes outer whitespace that is kept when collapseWhitespace is
        // false.
        return builder.ToString().Trim();
    }

    private static int ReadToEndOfLine(string sql, int position)
    {
        while (position < sql.Length && sql[position] != '\n' && sql[position] != '\r')
            position++;
        return position;
    }

    private static int ReadBlockComment(string sql, int position)
    {
        position += 2;
        while (position < sql.Length)
        {
            if (sql[position] == '*' && position + 1 < sql.Length && sql[position + 1] == '/')
                return position + 2;
            position++;
        }
        return sql.Length;
    }

    private static int ReadQuoted(string sql, int position, char quote, bool allowBackslash)
    {
        // After the opening quote is skipped, a backslash escape takes two characters, but only
        // when a character follows it. A doubled quote stays inside the token.
        position++;
        while (position < sql.Length)
        {
            var c = sql[position];
            if (allowBackslash && c == '\\' && position + 1 < sql.Length)
            {
                position += 2;
                continue;
            }
            if (c == quote)
            {
                if (position + 1 < sql.Length && sql[position + 1] == quote)
                {
                    position += 2;
                    continue;
                }
                return position + 1;
            }
            position++;
        }
        return sql.Length;
    }

    private static int ReadNumber(string sql, int position)
    {
        // One dot is allowed, and only before an exponent. An 'e' is taken with the next character
        // when that is a digit or a sign. For example, "1.5e-3" is read whole, "1.2.3" stops at
        // "1.2", and "1e" stops after "1".
        var hasDot = false;
        var hasExponent = false;
        while (position < sql.Length)
        {
            var c = sql[position];
            if (char.IsAsciiDigit(c))
            {
                position++;
            }
            else if (c == '.' && !hasDot && !hasExponent)
            {
                hasDot = true;
                position++;
            }
            else if ((c == 'E' || c == 'e') && !hasExponent && position + 1 < sql.Length &&
                     (char.IsAsciiDigit(sql[position + 1]) || sql[position + 1] == '+' || sql[position + 1] == '-'))
            {
                hasExponent = true;
                position += 2;
            }
            else
            {
                break;
            }
        }
        return position;
    }

    /// <summary>
    /// Digits are tested earlier in Tokenize, so a word never starts with a digit. Digits are still
    /// allowed inside a word.
    /// </summary>
    private static bool IsWordStart(char character) =>
        char.IsLetter(character) || character == '$' || character == '_';

    private static bool IsWordChar(char character) =>
        char.IsLetterOrDigit(character) || character == '$' || character == '_';
}
