namespace PellaRix.Core.Sql;

/// <summary>
/// Kinds of token the MySQL scanner emits.
/// </summary>
public enum SqlTokenKind
{
    Whitespace,
    Comment,

    /// <summary><c>/*! ... */</c> - its body is executable SQL, not inert comment text.</summary>
    ExecutableComment,
    String,
    QuotedIdentifier,

    /// <summary>
    /// A bare word (keyword or unquoted name). No keyword/identifier distinction is
    /// made by the scanner itself.
    /// </summary>
    Word,

    /// <summary>A numeric literal.</summary>
    Number,

    /// <summary>
    /// A session/system variable: <c>@name</c>, <c>@@global.name</c>.
    /// </summary>
    Variable,
    Symbol,
}
