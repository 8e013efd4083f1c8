using System.Collections.Immutable;
using System.Text;
using PellaRix.Core.Projects;
using PellaRix.Core.Schema;
using PellaRix.Core.Sql;

namespace PellaRix.Schema;

/// <summary>
/// Removes schema qualification from object text that was captured against a schema under
/// another name, and maps qualifiers that name a mapped target database back to their source
/// name. Built-in functions are never touched: only an identifier immediately before a
/// <c>.</c> and another identifier is a qualifier.
/// </summary>
public static class QualifiedReferences
{
    /// <summary>The definition with every qualification of <paramref name="ownSchema"/> removed, using the token-aware lexer.</summary>
    public static string Rewrite(string sql, string? ownSchema, DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(sql);
        if (sql.Length == 0)
        {
            return sql;
        }

        // Mappings count only when they are non-null, non-empty and ask for qualified references
        // to be rewritten.
        bool applyMappings = mappings is { IsEmpty: false, RewriteQualifiedReferences: true };
        // With no own schema to strip and no mappings to apply, the input is returned unchanged
        // without tokenizing.
        if (string.IsNullOrEmpty(ownSchema) && !applyMappings)
        {
            return sql;
        }

        var tokens = SqlTokenizer.Tokenize(sql);
        var builder = new StringBuilder(sql.Length);
        for (int i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (!IsIdentifier(token))
            {
                builder.Append(token.Text);
                continue;
            }

            // Only an identifier followed, past any trivia, by a dot and another identifier is a
            // qualifier. In a.b.c both a and b qualify, and a call such as NOW() never does.
            if (!TryReadQualifier(tokens, i, out int dotIndex))
            {
                builder.Append(token.Text);
                continue;
            }

            // The match is made on the unquoted name and ignores case, so `shop`.t and SHOP.t are
            // both stripped when the own schema is shop.
            string name = Unquote(token);
            if (!string.IsNullOrEmpty(ownSchema) && string.Equals(name, ownSchema, StringComparison.OrdinalIgnoreCase))
            {
                // The qualifier, any trivia after it and the dot are dropped together.
                i = dotIndex;
                // The loop's increment moves past the dot, so trivia after the dot is kept.
                continue;
            }

            if (applyMappings)
            {
                // Each spelling is inverted on its own: a name that is not a mapped target is
                // already in definition spelling and is written as read.
                string source = mappings!.ToSource(name);
                // ToSource giving back the same name, ignoring case, means it is not a mapped
                // target.
                if (!string.Equals(source, name, StringComparison.OrdinalIgnoreCase))
                {
                    // The source name is always written quoted, whatever the original quoting was.
                    builder.Append(SqlIdentifier.Quote(source));
                    continue;
                }
            }

            builder.Append(token.Text);
        }

        return builder.ToString();
    }

    /// <summary>A copy with every captured own-schema reference removed.</summary>
    public static SchemaModel MakePortable(SchemaModel model, DatabaseMappingSet? mappings = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A model without a name is returned as is, even when mappings are given.
        if (string.IsNullOrEmpty(model.Name))
        {
            return model;
        }

        string own = model.Name;
        return model with
        {
            Tables = model.SafeTables.Select(table => table with
            {
                Columns = table.SafeColumns.Select(column => column with { GenerationExpression = RewriteSql(column.GenerationExpression) }).ToImmutableArray(),
                Checks = table.SafeChecks.Select(check => check with { Clause = RewriteSql(check.Clause) }).ToImmutableArray(),
            }).ToImmutableArray(),
            Views = model.SafeViews.Select(view => view with { Definition = RewriteSql(view.Definition) }).ToImmutableArray(),
            Routines = model.SafeRoutines.Select(routine => routine with { Body = RewriteSql(routine.Body) }).ToImmutableArray(),
            Triggers = model.SafeTriggers.Select(trigger => trigger with { Statement = RewriteSql(trigger.Statement) }).ToImmutableArray(),
            Events = model.SafeEvents.Select(ev => ev with { Body = RewriteSql(ev.Body) }).ToImmutableArray(),
        };

        // A null or empty text comes back as an empty string, so null fields become empty in the
        // copy.
        string RewriteSql(string? sql) => string.IsNullOrEmpty(sql) ? sql ?? string.Empty : Rewrite(sql, own, mappings);
    }

    /// <summary>Whether a qualifier <c>.</c> identifier pair follows, skipping trivia.</summary>
    private static bool TryReadQualifier(ImmutableArray<SqlToken> tokens, int index, out int dotIndex)
    {
        dotIndex = -1;
        int dot = SkipTrivia(tokens, index + 1);
        // Only a Symbol token whose text is exactly "." counts as the separator.
        if (dot >= tokens.Length || tokens[dot].Kind != SqlTokenKind.Symbol || tokens[dot].Text != ".")
        {
            return false;
        }

        int qualified = SkipTrivia(tokens, dot + 1);
        if (qualified >= tokens.Length || !IsIdentifier(tokens[qualified]))
        {
            return false;
        }

        dotIndex = dot;
        return true;
    }

    /// <summary>The index of the next non-trivia token at or after <paramref name="index"/>.</summary>
    private static int SkipTrivia(ImmutableArray<SqlToken> tokens, int index)
    {
        // Returns tokens.Length when only trivia remains; callers compare against it.
        while (index < tokens.Length && tokens[index].IsTrivia)
        {
            index++;
        }

        return index;
    }

    private static bool IsIdentifier(SqlToken token) =>
        token.Kind is SqlTokenKind.Word or SqlTokenKind.QuotedIdentifier;

    /// <summary>The bare name of an identifier token, with its backtick quoting removed.</summary>
    private static string Unquote(SqlToken token)
    {
        // A token shorter than two characters cannot hold both backticks and is returned as read.
        if (token.Kind != SqlTokenKind.QuotedIdentifier || token.Text.Length < 2)
        {
            return token.Text;
        }

        string text = token.Text;
        // A doubled backtick inside the quotes stands for one backtick, so `a``b` gives a`b.
        return text.Substring(1, text.Length - 2).Replace("``", "`", StringComparison.Ordinal);
    }
}
