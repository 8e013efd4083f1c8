/*
 * Maps each DiffState to a Spanish label and to the name of the matching SkinToken member, pairing
 * each state's text with its styling.
 */
namespace PellaRix.Core.Schema;

/// <summary>
/// <see cref="DiffState"/> display helpers shared by every front-end.
/// </summary>
public static class DiffStateNames {
	/// <summary>
	/// Any state not listed falls back to the enum member's own name.
	/// </summary>
	public static string Display(DiffState state) => state switch {
		DiffState.Equal => "Igual",
		DiffState.Different => "Diferente",
		DiffState.OnlyInSource => "Solo en origen",
		DiffState.OnlyInTarget => "Solo en destino",
		_ => state.ToString(),
	};

	/// <summary>
	/// Returns a token name as a string via nameof, and unlisted states get the Text token.
	/// </summary>
	public static string SkinToken(DiffState state) => state switch {
		DiffState.Equal => nameof(Skins.SkinToken.Equal),
		DiffState.Different => nameof(Skins.SkinToken.Different),
		DiffState.OnlyInSource => nameof(Skins.SkinToken.OnlyInSource),
		DiffState.OnlyInTarget => nameof(Skins.SkinToken.OnlyInTarget),
		_ => nameof(Skins.SkinToken.Text),
	};
}
