using PellaRix.Core.Sql;

namespace PellaRix.Core.Schema;

/// <summary>A MySQL account or role identity. Role names are represented with an empty host.</summary>
public sealed record AccountName(string User, string Host = "%")
{
    /// <summary>Whether this is a MySQL role identity.</summary>
    public bool IsRole => string.IsNullOrEmpty(Host);

    /// <summary>The unambiguous value-literal SQL reference.</summary>
    public string Sql => IsRole ? SqlLiteral.Quote(User) : SqlLiteral.Quote(User) + "@" + SqlLiteral.Quote(Host);

    /// <summary>Natural display text.</summary>
    public string Display => IsRole ? User : User + "@" + Host;

    /// <summary>Parses 'user'@'host' or a role literal. The rightmost separator before the host is authoritative.</summary>
    public static AccountName Parse(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var text = value.Trim();
        // The last '@' splits user from host, so "'a@b'@'h'" parses as user "a@b" on host "h".
        var separator = text.LastIndexOf('@');
        // Text with no '@' becomes an empty host, which makes it a role.
        if (separator < 0)
            return new AccountName(Unquote(text), string.Empty);

        return new AccountName(Unquote(text[..separator]), Unquote(text[(separator + 1)..]));
    }

    private static string Unquote(string value)
    {
        var text = value.Trim();
        // Quotes are stripped only when both ends carry the same quote character, and that
        // character's doubled form is undone: "'o''b'" gives "o'b".
        if (text.Length >= 2 && ((text[0] == '\'' && text[^1] == '\'') || (text[0] == '`' && text[^1] == '`') || (text[0] == '"' && text[^1] == '"')))
            text = text[1..^1].Replace(new string(text[0], 2), text[..1], StringComparison.Ordinal);
        return text;
    }
}
