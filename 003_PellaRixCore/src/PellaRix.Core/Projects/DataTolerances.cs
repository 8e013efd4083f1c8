using System.Collections.Immutable;
using System.Globalization;

namespace PellaRix.Core.Projects;

/// <summary>
/// Qué diferencias entre dos orígenes de datos cuentan como ninguna y cuáles como una discrepancia real.
///
/// Las mismas reglas se aplican en memoria, sobre los valores ya leídos, y en el SQL que se genera mediante
/// <see cref="SqlExpression"/>, con el mismo criterio y la cultura invariante a ambos lados. La tolerancia de coma
/// flotante es la excepción: el SQL redondea cada valor, y dos valores que redondean igual están dentro del epsilon, pero
/// dos que no, también pueden estarlo; esa diferencia solo la decide la comparación en memoria.
///
/// El valor por omisión es <see cref="Exact"/>, que no aplica ninguna regla.
/// </summary>
public sealed record DataTolerances
{
    /// <summary>Sin ninguna tolerancia: comparación exacta.</summary>
    public static DataTolerances Exact { get; } = new();

    /// <summary>Ignora mayúsculas en los textos. <c>"Semanal"</c> = <c>"semanal"</c>.</summary>
    public bool IgnoreCase { get; init; }

    /// <summary>Ignora mayúsculas en las llaves de texto. Origen <c>Abcd</c>, destino <c>abcd</c> = misma llave.</summary>
    public bool IgnoreKeyCase { get; init; }

    /// <summary>Ignora los espacios al final del texto.</summary>
    public bool TrimTrailing { get; init; }

    /// <summary>Ignora los espacios al principio del texto.</summary>
    public bool TrimLeading { get; init; }

    /// <summary>Vacío y nulo se consideran el mismo valor.</summary>
    public bool NullEqualsEmpty { get; init; }

    /// <summary><c>\r\n</c> y <c>\r</c> = <c>\n</c>.</summary>
    public bool NormalizeLineEndings { get; init; }

    /// <summary>Ignora fracciones de segundo en fechas y horas.</summary>
    public bool IgnoreFractionalSeconds { get; init; }

    /// <summary>Diferencia máxima tolerada en <c>FLOAT</c>/<c>DOUBLE</c>.</summary>
    public double FloatEpsilon { get; init; }

    /// <summary>
    /// Only epsilon exactly 0 counts as exact.
    /// </summary>
    public bool IsExact =>
        !IgnoreCase && !IgnoreKeyCase && !TrimTrailing && !TrimLeading && !NullEqualsEmpty
        && !NormalizeLineEndings && !IgnoreFractionalSeconds && FloatEpsilon == 0;

    /// <summary>Mensajes de validación; vacío si las tolerancias son válidas.</summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();

        if (FloatEpsilon < 0)
            errors.Add("La tolerancia numérica no puede ser negativa.");
        // NaN fails the "< 0" test and +Infinity passes it, so they need their own check.
        // -Infinity adds both messages.
        if (double.IsNaN(FloatEpsilon) || double.IsInfinity(FloatEpsilon))
            errors.Add("La tolerancia numérica tiene que ser un número.");

        return errors;
    }

    /// <summary>
    /// Normaliza un texto leído antes de compararlo: saltos de línea, espacios y mayúsculas según las reglas.
    /// </summary>
    public string NormalizeText(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // "\r\n" must be replaced before a lone "\r". In the other order, "a\r\nb" would become
        // "a\n\nb".
        var result = NormalizeLineEndings
            ? value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal)
            : value;

        // Only U+0020 is trimmed; tabs and newlines stay. The order is line endings, then
        // trimming, then case, the same as TextExpression.
        if (TrimLeading && TrimTrailing)
            result = result.Trim(' ');
        else if (TrimLeading)
            result = result.TrimStart(' ');
        else if (TrimTrailing)
            result = result.TrimEnd(' ');

        if (IgnoreCase)
            result = result.ToLowerInvariant();

        return result;
    }

    /// <summary>
    /// Normaliza una llave de texto: solo se tienen en cuenta las mayúsculas, según <see cref="IgnoreKeyCase"/>.
    /// </summary>
    public string NormalizeKeyText(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return IgnoreKeyCase ? value.ToLowerInvariant() : value;
    }

    /// <summary>
    /// Dos <c>NaN</c> se consideran iguales. Con epsilon <c>0</c> o menor, la igualdad es exacta.
    /// </summary>
    public bool FloatsEqual(double source, double target)
    {
        // If only one side is NaN, the result is false whatever the epsilon.
        if (double.IsNaN(source) || double.IsNaN(target))
            return double.IsNaN(source) && double.IsNaN(target);

        if (FloatEpsilon <= 0)
            return source.Equals(target);

        // The Equals check covers equal infinities, where the subtraction gives NaN and the
        // comparison with epsilon would fail.
        return source.Equals(target) || Math.Abs(source - target) <= FloatEpsilon;
    }

    /// <summary>
    /// Truncates rather than rounds: 12:00:00.9 becomes 12:00:00. Kind is kept.
    /// </summary>
    public DateTime NormalizeMoment(DateTime value) =>
        IgnoreFractionalSeconds ? new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Kind) : value;

    /// <summary>
    /// For negative spans every component is negative, so truncation goes toward zero: -1.5 s
    /// becomes -1 s.
    /// </summary>
    public TimeSpan NormalizeSpan(TimeSpan value) =>
        IgnoreFractionalSeconds ? new TimeSpan(value.Days, value.Hours, value.Minutes, value.Seconds) : value;

    /// <summary>
    /// Expresión SQL que aplica las tolerancias a una columna ya entrecomillada.
    /// </summary>
    public string SqlExpression(string quotedColumn, SqlValueKind kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(quotedColumn);

        // Kinds other than these return the column as is, so their values compare exactly.
        return kind switch
        {
            SqlValueKind.Text => TextExpression(quotedColumn),
            SqlValueKind.Temporal => TemporalExpression(quotedColumn),
            SqlValueKind.Float => FloatExpression(quotedColumn),
            _ => quotedColumn,
        };
    }

    /// <summary>
    /// Saltos de línea, espacios y mayúsculas. El <c>TRIM</c> quita solo espacios.
    /// </summary>
    private string TextExpression(string quotedColumn)
    {
        var expression = quotedColumn;

        if (NormalizeLineEndings)
            expression = $"REPLACE(REPLACE({expression}, CONCAT(CHAR(13), CHAR(10)), CHAR(10)), CHAR(13), CHAR(10))";

        if (TrimLeading && TrimTrailing)
            expression = $"TRIM(BOTH ' ' FROM {expression})";
        else if (TrimLeading)
            expression = $"TRIM(LEADING ' ' FROM {expression})";
        else if (TrimTrailing)
            expression = $"TRIM(TRAILING ' ' FROM {expression})";

        if (IgnoreCase)
            expression = $"LOWER({expression})";

        return expression;
    }

    /// <summary>
    /// <c>DATE_FORMAT</c> sin fracciones de segundo.
    /// </summary>
    private string TemporalExpression(string quotedColumn) =>
        IgnoreFractionalSeconds ? $"DATE_FORMAT({quotedColumn}, '%Y-%m-%d %H:%i:%s')" : quotedColumn;

    /// <summary>
    /// Redondea a los decimales que corresponden al epsilon. Sin epsilon válido, la columna tal cual. Un mismo redondeo
    /// garantiza la igualdad de <see cref="FloatsEqual"/>; uno distinto no garantiza la diferencia.
    /// </summary>
    private string FloatExpression(string quotedColumn)
    {
        // -1 covers zero, negative, NaN and infinite epsilon. In those cases the column is left
        // unrounded.
        var decimals = EpsilonDecimals();
        return decimals >= 0
            ? $"ROUND({quotedColumn}, {decimals.ToString(CultureInfo.InvariantCulture)})"
            : quotedColumn;
    }

    /// <summary>
    /// Decimales que corresponden al epsilon, entre 0 y 30; <c>-1</c> si no hay epsilon válido.
    /// </summary>
    public int EpsilonDecimals()
    {
        if (FloatEpsilon <= 0 || double.IsNaN(FloatEpsilon) || double.IsInfinity(FloatEpsilon))
            return -1;

        // Example: epsilon 0.01 gives 2 decimals and 0.005 gives ceil(2.30) = 3. An epsilon of 5
        // or more gives 0, and 1e-40 is clamped to 30.
        return Math.Clamp((int)Math.Ceiling(-Math.Log10(FloatEpsilon)), 0, 30);
    }

    /// <summary>
    /// Lo que sustituye a un <c>NULL</c> antes de comparar: cadena vacía cuando NULL y vacío son lo mismo, y si no,
    /// el marcador indicado.
    /// </summary>
    public string NullReplacement(string nullMarker) =>
        NullEqualsEmpty ? string.Empty : nullMarker;

    /// <summary>Descripción legible de las tolerancias.</summary>
    public string Describe()
    {
        if (IsExact)
            return "comparación exacta";

        var parts = new System.Text.StringBuilder();
        void Add(string what)
        {
            if (parts.Length > 0) parts.Append(", ");
            parts.Append(what);
        }

        if (IgnoreCase) Add("sin distinguir mayúsculas");
        if (IgnoreKeyCase) Add("llaves sin distinguir mayúsculas");
        if (TrimLeading) Add("sin espacios al principio");
        if (TrimTrailing) Add("sin espacios al final");
        if (NullEqualsEmpty) Add("NULL igual a cadena vacía");
        if (NormalizeLineEndings) Add("saltos de línea normalizados");
        if (IgnoreFractionalSeconds) Add("sin fracciones de segundo");
        // "R" with the invariant culture prints a value that round-trips and always uses a dot as
        // the decimal separator.
        if (FloatEpsilon > 0) Add("tolerancia numérica " + FloatEpsilon.ToString("R", CultureInfo.InvariantCulture));

        return parts.ToString();
    }

    public static ImmutableArray<(string Name, string Description)> Descriptions { get; } =
    [
        (nameof(IgnoreCase), "Dos textos que solo difieren en mayúsculas se consideran iguales."),
        (nameof(IgnoreKeyCase), "Dos llaves de texto que solo difieren en mayúsculas son la misma fila. Cambia el orden de lectura de los dos lados."),
        (nameof(TrimTrailing), "No tener en cuenta los espacios al final del texto."),
        (nameof(TrimLeading), "No tener en cuenta los espacios al principio del texto."),
        (nameof(NullEqualsEmpty), "Tratar NULL y cadena vacía como el mismo valor."),
        (nameof(NormalizeLineEndings), "Convertir CRLF y CR en LF antes de comparar."),
        (nameof(IgnoreFractionalSeconds), "Ignorar las fracciones de segundo en fechas y horas."),
        (nameof(FloatEpsilon), "Diferencia máxima tolerada en FLOAT y DOUBLE. Cero compara exacto."),
    ];
}

public static class SqlValueKinds
{
    /// <summary>
    /// Cómo se compara una columna según su tipo de dato. Se ignora lo que va entre paréntesis.
    /// </summary>
    public static SqlValueKind FromDataType(string? dataType)
    {
        if (string.IsNullOrWhiteSpace(dataType))
            return SqlValueKind.Other;

        var text = dataType.Trim();
        var parenthesis = text.IndexOf('(', StringComparison.Ordinal);
        // Cuts at a parenthesis after the first character: "varchar(255)" becomes "varchar". A
        // suffix without parentheses, such as "float unsigned", falls to Other.
        if (parenthesis > 0)
            text = text[..parenthesis];

        return text.Trim().ToLowerInvariant() switch
        {
            "char" or "varchar" or "text" or "tinytext" or "mediumtext" or "longtext"
                or "enum" or "set" or "json" => SqlValueKind.Text,
            "date" or "datetime" or "time" or "timestamp" => SqlValueKind.Temporal,
            "float" or "double" or "real" or "double precision" => SqlValueKind.Float,
            _ => SqlValueKind.Other,
        };
    }
}
