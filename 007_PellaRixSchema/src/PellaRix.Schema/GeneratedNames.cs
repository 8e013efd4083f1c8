using System.Text.RegularExpressions;
using PellaRix.Core.Schema;

namespace PellaRix.Schema;

/// <summary>
/// Los nombres que el servidor se inventa cuando el DDL no da uno: un índice sin nombre toma el de su
/// primera columna (<c>a</c>, <c>a_2</c>…), una clave ajena <c>&lt;tabla&gt;_ibfk_N</c> y un CHECK
/// <c>&lt;tabla&gt;_chk_N</c> en MySQL o <c>CONSTRAINT_N</c> en MariaDB.
/// </summary>
public static class GeneratedNames
{
    /// <summary>El índice lleva el nombre que el servidor le daría sin nombre.</summary>
    public static bool IsGeneratedIndexName(IndexDef index)
    {
        ArgumentNullException.ThrowIfNull(index);
        var first = index.SafeColumns.OrderBy(column => column.Ordinal).FirstOrDefault()?.Name;
        return !index.IsPrimary && !string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(index.Name)
            && Regex.IsMatch(index.Name, "^" + Regex.Escape(first) + @"(_\d+)?$", RegexOptions.IgnoreCase);
    }

    /// <summary>La clave ajena lleva el nombre que InnoDB pone: <c>&lt;tabla&gt;_ibfk_N</c>.</summary>
    public static bool IsGeneratedForeignKeyName(string name, string table) =>
        Matches(name, "^" + Regex.Escape(table ?? string.Empty) + @"_ibfk_\d+$");

    /// <summary>El CHECK lleva el nombre que pone MySQL (<c>&lt;tabla&gt;_chk_N</c>) o MariaDB (<c>CONSTRAINT_N</c>).</summary>
    public static bool IsGeneratedCheckName(string name, string table) =>
        Matches(name, "^(" + Regex.Escape(table ?? string.Empty) + @"_chk_\d+|CONSTRAINT_\d+)$");

    private static bool Matches(string name, string pattern) =>
        !string.IsNullOrEmpty(name) && Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase);
}
