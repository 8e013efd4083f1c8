using System.Globalization;

namespace PellaRix.Core.Skins;

/// <summary>
/// Cálculo de contraste WCAG 2.x entre dos colores opacos.
/// Fórmula pura y determinista, sin dependencias de la interfaz.
/// </summary>
public static class ColorContrast
{
    /// <summary>Umbral de WCAG AA para texto normal.</summary>
    public const double NormalTextMinimum = 4.5;

    /// <summary>Umbral de WCAG AA para texto grande (≥18 pt normal o ≥14 pt negrita).</summary>
    public const double LargeTextMinimum = 3.0;

    /// <summary>Luminancia relativa (0..1) según la ecuación WCAG 2.x.</summary>
    public static double RelativeLuminance(RgbColor color)
    {
        static double Linearize(byte channel)
        {
            var normalized = channel / 255.0;
            // Applies the sRGB transfer curve: values at or below 0.04045 are linear, the rest use
            // the power curve, so channel 0 gives 0 and channel 255 gives 1.0.
            return normalized <= 0.04045 ? normalized / 12.92 : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }

        // The weights add up to 1, so white gives 1.0 and black gives 0.
        return 0.2126 * Linearize(color.R) + 0.7152 * Linearize(color.G) + 0.0722 * Linearize(color.B);
    }

    /// <summary>Ratio de contraste WCAG entre dos colores, simétrico en el orden.</summary>
    public static double Ratio(RgbColor first, RgbColor second)
    {
        var firstLuminance = RelativeLuminance(first);
        var secondLuminance = RelativeLuminance(second);
        var lighter = Math.Max(firstLuminance, secondLuminance);
        var darker = Math.Min(firstLuminance, secondLuminance);
        // The 0.05 offset keeps the divisor above zero for black, which bounds the result between
        // 1 and 21: white against black gives 1.05 / 0.05 = 21.
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// The comparison is inclusive, so a ratio of exactly 4.5 passes.
    /// </summary>
    public static bool MeetsNormalText(RgbColor text, RgbColor background) =>
        Ratio(text, background) >= NormalTextMinimum;

    public static bool MeetsLargeText(RgbColor text, RgbColor background) =>
        Ratio(text, background) >= LargeTextMinimum;
}

/// <summary>
/// Color opaco en sRGB resuelto desde un valor hexadecimal de skin (#RRGGBB).
/// Record readonly inmutable para poder compartirlo entre hilos sin sincronización.
/// </summary>
public readonly record struct RgbColor(byte R, byte G, byte B)
{
    /// <summary>
    /// Interpreta una cadena hexadecimal de 6 dígitos, con o sin el "#"
    /// inicial. Lanza FormatException para cualquier otra longitud o carácter
    /// no hexadecimal.
    /// </summary>
    public static RgbColor Parse(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        // Trimming happens before the '#' is stripped, so " #AABBCC " is accepted; only one
        // leading '#' is removed.
        var span = hex.AsSpan().Trim();
        if (span.Length > 0 && span[0] == '#')
        {
            span = span[1..];
        }

        // The length is checked after the '#' is removed, so "#" alone or "##AABBCC" fails here.
        if (span.Length != 6)
        {
            throw new FormatException($"Se esperaba un color en formato #RRGGBB y se recibió «{hex}».");
        }

        // Hex digits are read case-insensitively; any non-hex pair throws FormatException.
        return new RgbColor(
            byte.Parse(span[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(span.Slice(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(span[4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>Forma canónica en mayúsculas con "#" inicial.</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"#{R:X2}{G:X2}{B:X2}");
}
