namespace PellaRix.Core.Catalog;

//--------------------------------------------------------------------------------------------------

using System.Globalization;

/// <summary>
/// Escala discreta entre unidades de bytes.
/// </summary>
public static class ByteSize
{
    /// <summary>
    /// Texto legible para una cantidad de bytes.
    /// </summary>
    /// <param name="bytes">Cantidad en bytes, o negativa si se desconoce.</param>
    /// <returns>Texto formateado, o cadena vacía cuando el valor es desconocido.</returns>
    public static string Format(long bytes)
    {
        if (bytes < 0)
            return string.Empty;

        if (bytes < 1024)
            return $"{bytes} B";

        double scaled = bytes;
        int unit = 0;

        while (scaled >= 1024 && unit < s_units.Length - 1)
        {
            scaled /= 1024;
            unit++;
        }

        string value = scaled >= 100
            ? scaled.ToString("N0", CultureInfo.CurrentCulture)
            : scaled.ToString("N1", CultureInfo.CurrentCulture);

        return $"{value} {s_units[unit]}";
    }

    private static readonly string[] s_units = ["B", "KB", "MB", "GB", "TB", "PB"];
}
