using System;
using System.Text;

namespace PellaRix.Core.Help;

/// <summary>
/// Pulls one numbered section out of the manual, so the help window shows the text
/// the manual itself says rather than a second copy of it that has gone stale.
/// </summary>
public static class ManualSection
{
    /// <summary>
    /// The part of <paramref name="markdown"/> under the heading named by
    /// <paramref name="anchor"/>, down to the next heading of the same depth.
    /// </summary>
    /// <remarks>
    /// It stops at any heading that is not deeper than the one it began at, so a
    /// chapter keeps its own subsections and ends where the next chapter begins.
    /// An anchor that matches nothing yields an empty string rather than the whole
    /// file, because showing the contents page under a chapter's heading would be
    /// worse than showing nothing.
    /// </remarks>
    public static string Extract(string markdown, string anchor)
    {
        ArgumentNullException.ThrowIfNull(markdown);

        if (string.IsNullOrWhiteSpace(anchor))
        {
            return string.Empty;
        }

        var lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var start = -1;
        var depth = 0;
        var inFence = false;
        var buffer = new StringBuilder();

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // A code block's body often looks like a heading — a MySQL comment
            // starting with «#» is the worst case. Without this, such a comment
            // reads as an end to the section and the rest of the chapter goes
            // missing.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                inFence = !inFence;
            }

            var level = inFence ? 0 : HeadingLevel(line);

            if (start < 0)
            {
                // Collect nothing in here: everything before the section is the
                // table of contents, which is exactly what the other topics'
                // links point past.
                if (level > 0 && string.Equals(Slug(line), anchor, StringComparison.OrdinalIgnoreCase))
                {
                    start = i;
                    depth = level;
                    buffer.AppendLine(line);
                }

                continue;
            }

            if (level > 0 && level <= depth)
            {
                break;
            }

            buffer.AppendLine(line);
        }

        return buffer.ToString().TrimEnd();
    }

    /// <summary>
    /// The depth of a Markdown heading, or 0 when the line is not one, so that
    /// «####» is never mistaken for «#».
    /// </summary>
    private static int HeadingLevel(string line)
    {
        var level = 0;
        while (level < line.Length && line[level] == '#')
        {
            level++;
        }

        return level > 0 && level < line.Length && line[level] == ' ' ? level : 0;
    }

    /// <summary>
    /// The anchor for a heading: lower case, punctuation dropped, and each run of
    /// spaces, hyphens and underscores as a single hyphen.
    /// </summary>
    /// <remarks>
    /// Reimplemented here rather than borrowed from a Markdown package, so that
    /// "1 · Qué hace" resolves to «1-qué-hace». Accented letters are kept.
    /// </remarks>
    public static string Slug(string heading)
    {
        ArgumentNullException.ThrowIfNull(heading);

        var title = heading.TrimStart('#', ' ').Trim();
        var slug = new StringBuilder(title.Length);

        foreach (var c in title)
        {
            if (char.IsLetterOrDigit(c))
            {
                slug.Append(char.ToLowerInvariant(c));
            }
            else if (c == ' ' || c == '-' || c == '_')
            {
                // A run of separators becomes one hyphen — so «Proyecto — multi-tenant»
                // comes out as «proyecto-multi-tenant», with the run collapsed.
                if (slug.Length > 0 && slug[slug.Length - 1] != '-')
                {
                    slug.Append('-');
                }
            }
        }

        return slug.ToString().Trim('-');
    }
}
