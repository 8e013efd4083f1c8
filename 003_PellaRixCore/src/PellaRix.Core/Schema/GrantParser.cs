using System.Collections.Immutable;

namespace PellaRix.Core.Schema;

/// <summary>
/// Parses the lines returned by <c>SHOW GRANTS</c> into the typed domain model.
/// A line such as <c>GRANT SELECT, INSERT ON db.tbl TO 'u'@'h'</c> is split
/// into its privileges, its target and its scope, so that grants can be
/// compared regardless of how the server wrote them.
/// </summary>
public static class GrantParser {
	/// <summary>Lifts a <c>GRANT</c> line to the typed model. <c>false</c> when it does not qualify.</summary>
	public static bool TryParse(string line, out PrivilegeGrant? grant) {
		// The out value stays null on every false return.
		grant = null;
		if (string.IsNullOrWhiteSpace(line)) return false;

		var value = line.Trim();
		if (!value.StartsWith("GRANT ", StringComparison.OrdinalIgnoreCase)) return false;

		const string grantWithGrantOption = "WITH GRANT OPTION";
		// FindKeyword skips backticked names and parenthesized column lists, so a name or column
		// list containing " ON " does not split the line.
		var keyword = FindKeyword(value, " ON ");
		if (keyword < 0) return false;

		// 6 is the length of "GRANT " and 4 that of " ON "; the keyword includes its surrounding
		// spaces, so these slices drop them exactly.
		var head = value[6..keyword].Trim();
		var rest = value[(keyword + 4)..].Trim();

		var toIndex = FindKeyword(rest, " TO ");
		if (toIndex < 0) return false;

		var target = rest[..toIndex].Trim();
		var withGrantOption = rest[(toIndex + 4)..].Contains(grantWithGrantOption, StringComparison.OrdinalIgnoreCase);

		// MySQL prefixes the type for routines: `GRANT EXECUTE ON PROCEDURE db.x TO …`.
		// Without reading it back, a grant on a procedure and one on a table
		// of the same name would be indistinguishable after normalizing.
		var isRoutine = false;
		foreach (var prefix in new[] { "PROCEDURE ", "FUNCTION ", "TABLE " }) {
			if (target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				// "TABLE " is stripped too, but only PROCEDURE and FUNCTION mark a routine.
				isRoutine = !prefix.StartsWith("TABLE", StringComparison.OrdinalIgnoreCase);
				target = target[prefix.Length..].Trim();
				break;
			}
		}

		var (database, objectName) = SplitTarget(target);
		var (privileges, columns) = SplitPrivileges(head);
		// A line with no readable privilege is rejected rather than turned into an empty grant.
		if (privileges.IsEmpty) return false;

		var scope = DecideScope(database, objectName, columns, isRoutine);
		// For a global grant, Database and Object are not meaningful.
		grant = new PrivilegeGrant(scope, privileges,
			scope == GrantScope.Global ? string.Empty : database,
			scope is GrantScope.Global or GrantScope.Database ? string.Empty : objectName,
			columns, withGrantOption);

		return true;
	}

	/// <summary>
	/// Lifts a <c>GRANT</c> line that confers a <b>role</b> (<c>GRANT r TO u@h</c>,
	/// MySQL 8.0, with no <c>ON</c> clause) to its role account. <c>false</c> when
	/// the line is not a role grant (it carries an <c>ON</c>, or nothing that can
	/// be read). When the role is written without a host, the <c>%</c> host that
	/// parsing assigns is cleared.
	/// </summary>
	public static bool TryParseRole(string line, out AccountName role) {
		role = new AccountName(string.Empty, string.Empty);
		if (string.IsNullOrWhiteSpace(line)) return false;

		var value = line.Trim();

		if (!value.StartsWith("GRANT ", StringComparison.OrdinalIgnoreCase)) return false;
		if (FindKeyword(value, " ON ") >= 0) return false; // a privilege grant, not a role

		var toIndex = FindKeyword(value, " TO ");
		if (toIndex < 0) return false;
		// This is always 6, since the line is known to start with "GRANT ".
		var start = value.IndexOf("GRANT ", StringComparison.OrdinalIgnoreCase) + 6;
		var head = value[start..toIndex].Trim();
		if (head.Length == 0) return false;

		var parsed = AccountName.Parse(head);
		// Only a host that parsing supplied is cleared; an explicit 'r'@'%' keeps "%".
		role = parsed.Host == "%" && !head.Contains('@', StringComparison.Ordinal)
			? parsed with { Host = string.Empty }
			: parsed;
		return role.User.Length > 0;
	}

	private static (string Database, string Object) SplitTarget(string target) {
		// Both "*.*" and "*" yield an empty database, which DecideScope turns into Global.
		if (target == "*.*" || target == "*") return (string.Empty, string.Empty);

		var inQuote = false;
		for (var i = 0; i < target.Length; i++) {
			var ch = target[i];
			// A doubled backtick toggles twice, so an escaped backtick leaves the quoted state
			// unchanged, and a dot inside `my.db` does not split.
			if (ch == '`') { inQuote = !inQuote; continue; }
			if (ch == '.' && !inQuote)
				return (Unquote(target[..i]), Unquote(target[(i + 1)..]));
		}

		// Without a dot outside quotes, the target only names a database.
		return (Unquote(target), string.Empty);
	}

	private static (ImmutableArray<string> Privileges, ImmutableArray<string> Columns) SplitPrivileges(string text) {
		// A privilege may carry a column list, as in UPDATE (a, b).
		var privileges = ImmutableArray.CreateBuilder<string>();
		var columns = ImmutableArray.CreateBuilder<string>();

		foreach (var item in SplitTopLevel(text)) {
			var entry = item.Trim();
			if (entry.Length == 0) continue;

			var open = entry.IndexOf('(', StringComparison.Ordinal);
			if (open < 0) {
				// Plain privilege without granular scope.
				privileges.Add(Unquote(entry).ToUpperInvariant());
				continue;
			}

			var name = Unquote(entry[..open].Trim()).ToUpperInvariant();
			privileges.Add(name);

			// Only the first column list is kept.
			if (columns.Count > 0) continue;

			var close = entry.LastIndexOf(')');
			// Without a closing parenthesis, the rest of the entry is read as the column list.
			var inside = close > open ? entry[(open + 1)..close] : entry[(open + 1)..];
			foreach (var columnToken in inside.Split(',')) {
				var column = Unquote(columnToken.Trim());
				if (column.Length > 0) columns.Add(column);
			}
		}

		// Privileges are deduplicated case-insensitively and sorted ordinally, so "SELECT, INSERT"
		// and "insert,select" compare equal; columns keep their written order.
		return (
			[.. privileges.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.Ordinal)],
			[.. columns]);
	}

	/// <summary>Splits by commas ignoring those inside parentheses or backticks.</summary>
	private static IEnumerable<string> SplitTopLevel(string text) {
		var start = 0;
		var depth = 0;
		var inQuote = false;

		for (var i = 0; i < text.Length; i++) {
			var character = text[i];
			if (character == '`') { inQuote = !inQuote; continue; }
			if (!inQuote && character == '(') { depth++; continue; }
			if (!inQuote && character == ')') { depth--; continue; }
			if (!inQuote && depth == 0 && character == ',') {
				yield return text[start..i];
				start = i + 1;
			}
		}

		// The last segment is always yielded, so empty text gives one empty entry, which the
		// caller skips.
		yield return text[start..];
	}

	/// <summary>Position of a keyword ignoring backticks and parentheses.</summary>
	private static int FindKeyword(string text, string keyword) {
		var inQuote = false;
		var depth = 0;

		for (var i = 0; i + keyword.Length <= text.Length; i++) {
			var character = text[i];
			if (character == '`') { inQuote = !inQuote; continue; }
			if (inQuote) continue;
			if (character == '(') { depth++; continue; }
			if (character == ')') { depth--; continue; }
			if (depth != 0) continue;
			if (string.Compare(text, i, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) == 0) return i;
		}

		return -1;
	}

	private static string Unquote(string value) {
		var trimmed = value.Trim();
		if (trimmed.Length >= 2 && trimmed[0] == '`' && trimmed[^1] == '`')
			return trimmed[1..^1].Replace("``", "`", StringComparison.Ordinal);
		if (trimmed.Length >= 2 && trimmed[0] == '\'' && trimmed[^1] == '\'')
			return trimmed[1..^1].Replace("''", "'", StringComparison.Ordinal);
		return trimmed;
	}

	private static GrantScope DecideScope(string database, string objectName, ImmutableArray<string> columns, bool isRoutine) {
		// Order matters: an empty database wins over the routine flag, and "db.*" gives object
		// "*", which counts as Database.
		if (string.IsNullOrEmpty(database)) return GrantScope.Global;
		if (isRoutine) return GrantScope.Routine;
		if (string.IsNullOrEmpty(objectName) || objectName == "*") return GrantScope.Database;
		if (!columns.IsDefaultOrEmpty) return GrantScope.Column;
		return GrantScope.Table;
	}
}
