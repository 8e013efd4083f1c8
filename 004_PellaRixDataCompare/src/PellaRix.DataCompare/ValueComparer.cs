using System.Globalization;
using System.Security.Cryptography;
using PellaRix.Core.Projects;

namespace PellaRix.DataCompare;

/// <summary>
/// Decides whether two protocol-decoded values are the same datum.
/// </summary>
/// <remarks>
/// Values are compared by their own domain and under the chosen
/// <see cref="DataTolerances"/>; the default is exact. Null is <see cref="DBNull.Value"/> or
/// <c>null</c>; a SQL <c>NULL</c> and an empty string are distinct values unless the
/// tolerances say otherwise.
/// </remarks>
public static class ValueComparer
{
    /// <summary>Above this size binary values are compared by their hashes.</summary>
    public const int HashThresholdBytes = 8192;

    /// <summary>
    /// Equality under <see cref="DataTolerances.Exact"/>.
    /// </summary>
    public static bool AreEqual(object? source, object? target) =>
        AreEqual(source, target, DataTolerances.Exact);

    /// <summary>Data equality under the chosen tolerances.</summary>
    public static bool AreEqual(object? source, object? target, DataTolerances tolerances)
    {
        ArgumentNullException.ThrowIfNull(tolerances);
        // With NullEqualsEmpty unset (the default), NULL matches only NULL.
        var sourceMissing = source is null or DBNull;
        var targetMissing = target is null or DBNull;
        if (sourceMissing && targetMissing) return true;
        if (sourceMissing || targetMissing)
        {
            if (!tolerances.NullEqualsEmpty) return false;
            // NULL matches '' only in text domains — NULL and 0 stay distinct. The empty
            // text is run through the normaliser so '' <-> NULL agrees with '' <-> ''.
            var nonNull = sourceMissing ? target! : source!;
            return nonNull is string or char[] &&
                tolerances.NormalizeText(AsText(nonNull)).Length == 0;
        }

        // Byte arrays are handled before numbers and text, so they never compare as hex strings.
        if (source is byte[] sourceBytes && target is byte[] targetBytes)
            return BinaryEquals(sourceBytes, targetBytes);

        // Floating-point values compare as doubles under the float tolerance.
        if ((IsFloating(source) || IsFloating(target)) &&
            TryAsDouble(source, out var sourceDouble) && TryAsDouble(target, out var targetDouble))
        {
            // This comes before the decimal branch; otherwise a float would convert to decimal and
            // compare exactly, ignoring FloatEpsilon. A string that parses as a number takes this
            // path when the other side is a float.
            return tolerances.FloatsEqual(sourceDouble, targetDouble);
        }

        // Integral and decimal values compare numerically.
        if (TryAsDecimal(source, out var sourceDecimal) && TryAsDecimal(target, out var targetDecimal))
            return sourceDecimal == targetDecimal;

        // Temporal values compare after normalisation by the tolerances.
        if (source is DateTime sourceMoment && target is DateTime targetMoment)
            return tolerances.NormalizeMoment(sourceMoment).Ticks == tolerances.NormalizeMoment(targetMoment).Ticks;
        // A DateTime paired with a non-DateTime skips this and the DateTime check above, and falls
        // to text.
        if (source is TimeSpan sourceSpan && target is TimeSpan targetSpan)
            return tolerances.NormalizeSpan(sourceSpan) == tolerances.NormalizeSpan(targetSpan);

        // Booleans: TINYINT(1) arrives as bool, BIT(1) as a byte.
        if (source is bool || target is bool)
            return AsBool(source) == AsBool(target);

        // Anything left compares as normalised text, ordinally. For example, a DateTime and a
        // string match only if the string is the same six-digit-fraction rendering.
        return string.Equals(
            tolerances.NormalizeText(AsText(source)),
            tolerances.NormalizeText(AsText(target)), StringComparison.Ordinal);
    }

    /// <summary>
    /// Key-order comparator under <see cref="DataTolerances.Exact"/>.
    /// </summary>
    public static int CompareKeys(IReadOnlyList<object?> source, IReadOnlyList<object?> target) =>
        CompareKeys(source, target, DataTolerances.Exact);

    /// <summary>
    /// Orders key values for the merge join, column by column. When all shared columns are
    /// equal, the shorter key sorts first.
    /// </summary>
    public static int CompareKeys(IReadOnlyList<object?> source, IReadOnlyList<object?> target, DataTolerances tolerances)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(tolerances);

        // All shared columns equal: (1) sorts before (1, 2).
        var count = Math.Min(source.Count, target.Count);
        for (var i = 0; i < count; i++)
        {
            var order = CompareValues(source[i], target[i], tolerances);
            if (order != 0) return order;
        }
        return source.Count.CompareTo(target.Count);
    }

    /// <summary>
    /// Value ordering under <see cref="DataTolerances.Exact"/>.
    /// </summary>
    public static int CompareValues(object? source, object? target) =>
        CompareValues(source, target, DataTolerances.Exact);

    /// <summary>
    /// Three-way ordering of two decoded values. Numerics compare numerically, date-times by
    /// ticks, binary lexicographically by unsigned byte, everything else as ordinal text, and
    /// NULL before any non-null value.
    /// </summary>
    public static int CompareValues(object? source, object? target, DataTolerances tolerances)
    {
        ArgumentNullException.ThrowIfNull(tolerances);
        var sourceMissing = source is null or DBNull;
        var targetMissing = target is null or DBNull;
        if (sourceMissing && targetMissing) return 0;
        if (sourceMissing) return -1;
        if (targetMissing) return 1;

        // No float tolerance applies to ordering. Doubles within decimal range order as decimals;
        // those outside it fall through to text.
        if (TryAsDecimal(source, out var sourceDecimal) && TryAsDecimal(target, out var targetDecimal))
            return sourceDecimal.CompareTo(targetDecimal);

        if (source is DateTime sourceMoment && target is DateTime targetMoment)
            return sourceMoment.Ticks.CompareTo(targetMoment.Ticks);

        // Unsigned bytewise; when one array is a prefix of the other, the shorter one sorts first.
        if (source is byte[] sourceBytes && target is byte[] targetBytes)
            return sourceBytes.AsSpan().SequenceCompareTo(targetBytes);

        // Mixed or unhandled types order by their invariant rendering, as AsText produces it.
        return string.CompareOrdinal(
            tolerances.NormalizeKeyText(AsText(source)),
            tolerances.NormalizeKeyText(AsText(target)));
    }

    /// <summary>Renders a decoded value the way it is reported and written to the script.</summary>
    /// <remarks>
    /// Invariant culture throughout: a report read on a Belgian machine must show 4.9, not 4,9.
    /// </remarks>
    public static string AsText(object? value) => value switch
    {
        null or DBNull => string.Empty,
        string text => text,
        char[] chars => new string(chars),
        bool boolean => boolean ? "1" : "0",
        DateTime moment => moment.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
        TimeSpan span => span.ToString("c", CultureInfo.InvariantCulture),
        decimal money => money.ToString(CultureInfo.InvariantCulture),
        double real => real.ToString("R", CultureInfo.InvariantCulture),
        float single => single.ToString("R", CultureInfo.InvariantCulture),
        byte[] bytes => Convert.ToHexString(bytes),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    private static bool BinaryEquals(byte[] source, byte[] target)
    {
        if (source.Length != target.Length) return false;
        // Lengths already match here. Above 8192 bytes each array is hashed with MD5 and the
        // digests are compared.
        return source.Length > HashThresholdBytes
            ? MD5.HashData(source).AsSpan().SequenceEqual(MD5.HashData(target))
            : source.AsSpan().SequenceEqual(target);
    }

    /// <summary>
    /// BIT(1) arriving as bytes reads the last byte, so {0x00, 0x01} is true. Among strings only
    /// "1", "true" and "True" are true; any unlisted type is false.
    /// </summary>
    private static bool AsBool(object? value) => value switch
    {
        null or DBNull => false,
        bool boolean => boolean,
        byte number => number != 0,
        sbyte number => number != 0,
        short number => number != 0,
        int number => number != 0,
        long number => number != 0,
        ulong number => number != 0,
        byte[] bytes => bytes.Length > 0 && bytes[^1] != 0,
        string text => text is "1" or "true" or "True",
        _ => false,
    };

    private static bool IsFloating(object value) => value is double or float;

    private static bool TryAsDouble(object? value, out double number)
    {
        switch (value)
        {
            case double real:
                number = real;
                return true;
            case float single:
                number = single;
                return true;
            case decimal money:
                // A decimal becomes the nearest double, which may drop digits.
                number = (double)money;
                return true;
            case string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                number = parsed;
                return true;
            // The type guard keeps other IConvertible values, such as DateTime, out of numeric
            // comparison.
            case IConvertible integral when value is int or long or short or byte or uint or ulong or ushort or sbyte:
                number = integral.ToDouble(CultureInfo.InvariantCulture);
                return true;
            default:
                number = 0;
                return false;
        }
    }

    private static bool TryAsDecimal(object? value, out decimal number)
    {
        switch (value)
        {
            case decimal money:
                number = money;
                return true;
            case int integer:
                number = integer;
                return true;
            case long integer:
                number = integer;
                return true;
            case uint integer:
                number = integer;
                return true;
            case ulong integer:
                number = integer;
                return true;
            case short integer:
                number = integer;
                return true;
            case ushort integer:
                number = integer;
                return true;
            case byte integer:
                number = integer;
                return true;
            case sbyte integer:
                number = integer;
                return true;
            // Values outside about ±7.9e28 fail here instead of throwing OverflowException on the
            // cast.
            case double real when real is >= -7.9e28 and <= 7.9e28:
                number = (decimal)real;
                return true;
            case float single when single is >= -7.9e28f and <= 7.9e28f:
                number = (decimal)single;
                return true;
            default:
                number = 0;
                return false;
        }
    }
}
