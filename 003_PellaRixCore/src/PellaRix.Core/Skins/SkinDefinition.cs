using System.Collections.Frozen;

namespace PellaRix.Core.Skins;

/// <summary>
/// Skin definition: an identifier, a name and a map token → color. It is
/// immutable and lightweight; asking for a token the skin does not define
/// throws.
/// </summary>
/// <param name="Id">Persistent identifier (settings, profiles).</param>
/// <param name="Name">Display name.</param>
/// <param name="IsDark">Whether the skin is dark.</param>
/// <param name="Colors">Token → color map.</param>
public sealed record SkinDefinition(
	string Id,
	string Name,
	bool IsDark,
	FrozenDictionary<SkinToken, RgbColor> Colors) {
	/// <summary>Creates a skin by parsing hexadecimal colors from text.</summary>
	/// <param name="id">Persistent identifier (settings, profiles).</param>
	/// <param name="displayName">Display name.</param>
	/// <param name="isDark">Whether the skin is dark.</param>
	/// <param name="values">Token → hexadecimal color.</param>
	/// <exception cref="ArgumentException">Empty identifier or name, or no colors.</exception>
	public static SkinDefinition Create(
		string id,
		string displayName,
		bool isDark,
		IEnumerable<KeyValuePair<SkinToken, string>> values) {
		// Null, empty and whitespace-only values are all rejected before any color is parsed.
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
		ArgumentNullException.ThrowIfNull(values);

		// ToFrozenDictionary throws on a repeated token, so each token may appear only once; the
		// map is built once here and only read afterwards.
		var parsed = values
			.Select(pair => new KeyValuePair<SkinToken, RgbColor>(pair.Key, RgbColor.Parse(pair.Value)))
			.ToFrozenDictionary();

		return new SkinDefinition(id, displayName, isDark, parsed);
	}

	/// <summary>Color of a token; throws if the skin does not define it.</summary>
	public RgbColor this[SkinToken token] =>
		Colors.TryGetValue(token, out var color)
			? color
			: throw new InvalidOperationException($"El skin «{Id}» no define el token {token}.");
}
