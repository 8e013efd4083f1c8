namespace PellaRix.Core.Schema;

/// <summary>
/// One difference between the origin and the destination of a schema
/// comparison. <see cref="Property"/> is empty when the difference is the
/// presence/absence of the whole object (<see cref="DeltaKind.Added"/> or
/// <see cref="DeltaKind.Removed"/>); for a modified object it names the
/// property that differs, with the value it has on each side.
/// </summary>
public sealed record PropertyDelta(
	DeltaKind Kind,
	string Category,
	string Name,
	string Property = "",
	string? SourceValue = null,
	string? TargetValue = null,
	bool IsDestructive = false) {
	/// <summary>
	/// A human-readable one-line description of the difference ("Tabla «x» solo
	/// está en el origen", "Columna «x»: tipo pasa de «int» a «bigint»"), for a
	/// front-end that only displays text.
	/// </summary>
	public string Display => Kind switch {
		DeltaKind.Added => $"{Category} «{Name}» solo está en el origen",
		DeltaKind.Removed => $"{Category} «{Name}» solo está en el destino",
		_ when string.IsNullOrEmpty(Property) => $"{Category} «{Name}» difiere",
		_ => $"{Category} «{Name}»: {Property} pasa de «{TargetValue}» a «{SourceValue}»",
	};
}
