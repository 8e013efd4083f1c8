using System.Collections.Immutable;
using PellaRix.Core.Projects;

namespace PellaRix.Core.Schema;

/// <summary>
/// Classification of columns by their nature, independent of their name.
/// It makes visible (and allows to ignore) the columns whose content has no
/// meaning for differences — timestamps, binaries and auto-generated
/// identifiers — detecting them automatically without relying on a specific
/// nomenclature.
///
/// Pure logic, with no MySQL access, no UI and no reference to the rest of
/// the studio: it works on schema metadata only.
/// </summary>
public static class ColumnClassifier {
	/// <summary>
	/// Compared case-insensitively against the base type only, so "BLOB" and "varbinary(255)"
	/// (reduced to "varbinary") both match.
	/// </summary>
	private static readonly ImmutableHashSet<string> BinaryTypes =
		ImmutableHashSet.Create(
			StringComparer.OrdinalIgnoreCase,
			"binary", "varbinary", "tinyblob", "blob", "mediumblob", "longblob");

	private static readonly ImmutableHashSet<string> TimestampTypes =
		ImmutableHashSet.Create(
			StringComparer.OrdinalIgnoreCase,
			"timestamp", "datetime");

	/// <summary>
	/// Matched as substrings of the lowercased name, so "user_uuid" or "GuidCliente" both count.
	/// </summary>
	private static readonly string[] IdentifierWords = ["uuid", "guid"];

	/// <summary>
	/// Classifies a column by its metadata. Combines several signals (type,
	/// default value, ON UPDATE, name) without requiring any of them in a
	/// closed <c>&lt;table&gt;_&lt;type&gt;_&lt;field&gt;</c> form.
	/// </summary>
	public static ColumnClasses Classify(ColumnDef column) {
		ArgumentNullException.ThrowIfNull(column);

		var classes = ColumnClasses.None;

		// Flags accumulate: one column can carry several classes. For example, a binary(16) column
		// is both Binary and UniqueIdentifiers.
		if (column.IsAutoIncrement) classes |= ColumnClasses.AutoIncrement;
		if (column.IsGenerated) classes |= ColumnClasses.Generated;

		// "varbinary(255)" becomes "varbinary"; both sets hold bare names, so a lookup with the
		// length still attached would never match.
		var baseType = BaseType(column);
		if (BinaryTypes.Contains(baseType)) classes |= ColumnClasses.Binary;

		if (TimestampTypes.Contains(baseType)) {
			// A DATETIME/TIMESTAMP is not per se a variable audit field (it can
			// be essential business data): we only classify it when an audit
			// signal accompanies it, either structural (ON UPDATE, default
			// current_timestamp) or by name.
			if (column.HasOnUpdate || HasCurrentTimestampDefault(column) || LooksLikeAudit(column.Name))
				classes |= ColumnClasses.Timestamps;
		}

		if (LooksLikeUniqueIdentifier(column, baseType)) classes |= ColumnClasses.UniqueIdentifiers;

		return classes;
	}

	/// <summary>
	/// <c>true</c> if the column falls into any of the <paramref name="excluded"/>
	/// classes and must therefore be ignored when comparing.
	/// </summary>
	public static bool IsExcluded(ColumnDef column, ColumnClasses excluded) =>
		excluded != ColumnClasses.None && (Classify(column) & excluded) != ColumnClasses.None;

	/// <summary>
	/// Automatic detection of a table's columns that fall into any of the
	/// <paramref name="classes"/> requested, with the label to display to the
	/// user ("why is it excluded").
	/// </summary>
	public static ImmutableArray<(string ColumnName, ColumnClasses Category, string Reason)>
		Detect(TableDef table, ColumnClasses classes) {
		ArgumentNullException.ThrowIfNull(table);

		var result = ImmutableArray.CreateBuilder<(string, ColumnClasses, string)>();
		foreach (var column in table.SafeColumns) {
			// Masking keeps only the requested classes, so Category and its label never mention a
			// class the caller did not ask about.
			var category = Classify(column) & classes;
			if (category != ColumnClasses.None)
				result.Add((column.Name, category, Describe(category)));
		}

		return result.ToImmutable();
	}

	/// <summary>Combined human-readable description of the classes (empty if none).</summary>
	public static string Describe(ColumnClasses classes) {
		var parts = new List<string>();
		if (classes.HasFlag(ColumnClasses.Timestamps)) parts.Add("marca de tiempo");
		if (classes.HasFlag(ColumnClasses.Binary)) parts.Add("binario o BLOB");
		if (classes.HasFlag(ColumnClasses.AutoIncrement)) parts.Add("autoincremental");
		if (classes.HasFlag(ColumnClasses.Generated)) parts.Add("columna generada");
		if (classes.HasFlag(ColumnClasses.UniqueIdentifiers)) parts.Add("parece un identificador único");
		return parts.Count > 0 ? string.Join(", ", parts) : string.Empty;
	}

	private static string BaseType(ColumnDef column) {
		// Preferring DataType (without length/precision) over ColumnType keeps
		// the comparison against the set of base types simple. If DataType is
		// empty, we fall back to the leading word of ColumnType.
		var source = string.IsNullOrEmpty(column.DataType) ? column.ColumnType : column.DataType;
		// Only a parenthesis after the first character cuts; a value starting with "(" is kept
		// whole.
		var paren = source.IndexOf('(', StringComparison.Ordinal);
		return (paren > 0 ? source[..paren] : source).Trim();
	}

	/// <summary>
	/// A substring match also catches "CURRENT_TIMESTAMP(6)" and "current_timestamp()".
	/// </summary>
	private static bool HasCurrentTimestampDefault(ColumnDef column) =>
		column.Default is not null && column.Default.Contains("current_timestamp", StringComparison.OrdinalIgnoreCase);

	private static bool LooksLikeAudit(string name) {
		// Invariant lowering with an ordinal search keeps matching independent of the current
		// culture; any substring counts, so "fecha_creado" matches.
		var lower = name.ToLowerInvariant();
		return lower.Contains("creado", StringComparison.Ordinal)
			|| lower.Contains("modificado", StringComparison.Ordinal)
			|| lower.Contains("actualizado", StringComparison.Ordinal)
			|| lower.Contains("created", StringComparison.Ordinal)
			|| lower.Contains("updated", StringComparison.Ordinal)
			|| lower.Contains("modified", StringComparison.Ordinal);
	}

	private static bool LooksLikeUniqueIdentifier(ColumnDef column, string type) {
		// Identifier by name ("uuid"/"guid" inside the name) or by a classic id
		// type (binary(16), char(36)) even if its name doesn't give it away.
		var lower = column.Name.ToLowerInvariant();
		foreach (var word in IdentifierWords)
			if (lower.Contains(word, StringComparison.Ordinal)) return true;

		// Spaces are removed so "char( 36 )" still matches; the closing parenthesis in "(36)"
		// keeps "char(360)" out.
		var columnType = column.ColumnType.Replace(" ", string.Empty, StringComparison.Ordinal);
		if (type.Equals("char", StringComparison.OrdinalIgnoreCase) && columnType.Contains("(36)", StringComparison.Ordinal)) return true;
		if (type.Equals("binary", StringComparison.OrdinalIgnoreCase) && columnType.Contains("(16)", StringComparison.Ordinal)) return true;
		// A native uuid type counts regardless of the name.
		return type.Equals("uuid", StringComparison.OrdinalIgnoreCase);
	}
}
