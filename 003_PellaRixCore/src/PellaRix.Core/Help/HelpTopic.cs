namespace PellaRix.Core.Help;

/// <summary>
/// One screen's worth of plain-language help: what it is for, in a few sentences.
/// </summary>
/// <remarks>
/// The window keeps this text and links to the manual rather than carrying a copy
/// of it, because the manual is the one that gets corrected — and a duplicate in
/// code would be quietly wrong after the first edit.
/// </remarks>
public sealed record HelpTopic(string Key, string Title, string Summary, string Anchor);
