using System.Text.RegularExpressions;

namespace PellaRix.Schema;

/// <summary>
/// Reglas de compatibilidad entre tipos de dato MySQL. Se usan para decidir si una columna se
/// puede ensanchar moviendo sus datos (lo deseable) o si hay que reconstruir la tabla (lo que
/// se sabe que trunca o redondea).
///
/// La premisa es conservadora: solo se trata como "ensanchamiento seguro" cuando la ganancia
/// de legibilidad es innegable. En cualquier duda se reporta como narrowing.
/// </summary>
public static partial class TypeCompatibility
{
    /// <summary>
    /// Indica si pasar la columna de <paramref name="targetType"/> a <paramref name="sourceType"/> puede perder datos.
    /// True = reconstruir es obligatorio; false = ALTER TABLE ... MODIFY COLUMN basta.
    ///
    /// Reglas:
    ///  - Mismo tipo base con menor longitud/precisión, escala o dígitos enteros -> SÍ.
    ///  - Mismo tipo base pasando de unsigned a signed o de signed a unsigned -> SÍ.
    ///  - Enteros más pequeños a enteros más grandes -> NO (cabe siempre), salvo de signed a unsigned.
    ///  - Dentro de la familia de texto (char, varchar, tinytext ... longtext) hacia uno mayor -> NO;
    ///    hacia uno menor -> SÍ.
    ///  - Igual dentro de la familia binaria (binary, varbinary, tinyblob ... longblob).
    ///  - Entero a decimal/numeric con dígitos enteros para su mayor valor, o hasta int a double -> NO.
    ///  - date a datetime/timestamp -> NO.
    ///  - Entre tipos base distintos, con menor longitud declarada (char(100) a varchar(10)) -> SÍ.
    ///  - Cualquier otro cambio de tipo base -> SÍ (mejor seguro que redondear).
    /// </summary>
    public static bool IsNarrowing(string targetType, string sourceType)
    {
        // Blank or whitespace input on either side is reported as not narrowing, so no rebuild is
        // forced.
        if (string.IsNullOrWhiteSpace(targetType) || string.IsNullOrWhiteSpace(sourceType)) return false;

        string targetNormalized = targetType.Trim().ToLowerInvariant();
        string sourceNormalized = sourceType.Trim().ToLowerInvariant();

        // Comparison runs after trimming and lowercasing, so "INT" and " int" count as the same
        // type.
        if (targetNormalized == sourceNormalized) return false;

        string targetBase = BaseType(targetNormalized);
        string sourceBase = BaseType(sourceNormalized);

        // Same base type means the loss can only come from length, precision, scale or sign, which
        // IsSmaller checks.
        if (targetBase == sourceBase)
        {
            // Mismo tipo base, mayor precisión -> cabe. Menor precisión -> reconstruir.
            return IsSmaller(sourceNormalized, targetNormalized);
        }

        // Tipos base distintos: lo seguro es considerar que se va a perder algo excepto en
        // casos muy concretos (entero pequeño -> grande) y ensanchamientos dentro de una familia.
        return !IsSafeWidening(targetBase, sourceBase) || DeclaredLength(sourceNormalized) < DeclaredLength(targetNormalized)
            || sourceNormalized.Contains("unsigned", StringComparison.Ordinal) && !targetNormalized.Contains("unsigned", StringComparison.Ordinal)
            || sourceBase is "decimal" or "numeric" && DeclaredLength(sourceNormalized) - (DeclaredScale(sourceNormalized) ?? 0) < IntegerDigits(targetBase);
    }

    /// <summary>
    /// Detecta cambios de nulabilidad. Si la columna deja de aceptar NULL y hay filas con NULL,
    /// el ALTER falla en runtime; nosotros lo marcamos siempre como destructivo.
    /// </summary>
    public static bool IsNullabilityNarrowing(bool targetIsNullable, bool sourceIsNullable) =>
        targetIsNullable && !sourceIsNullable;

    public static string BaseType(string columnType)
    {
        ArgumentNullException.ThrowIfNull(columnType);
        // The base ends at the first '(' or space, so "int unsigned" gives "int" and "varchar(10)"
        // gives "varchar".
        int parenthesis = columnType.IndexOfAny(['(', ' ']);
        string baseType = parenthesis < 0 ? columnType : columnType[..parenthesis];
        return baseType.Trim().ToLowerInvariant();
    }

    public static int? DeclaredLength(string columnType)
    {
        ArgumentNullException.ThrowIfNull(columnType);
        // The first number inside parentheses: "decimal(10,2)" gives 10. A type without a numeric
        // list, such as "text", gives null.
        Match match = LengthPattern().Match(columnType);
        return match.Success && int.TryParse(match.Groups["first"].Value, out int value) ? value : null;
    }

    public static int? DeclaredScale(string columnType)
    {
        ArgumentNullException.ThrowIfNull(columnType);
        Match match = LengthPattern().Match(columnType);
        // Only a second number counts: "decimal(10,2)" gives 2, while "varchar(10)" gives null.
        return match.Success && match.Groups["second"].Success && int.TryParse(match.Groups["second"].Value, out int value)
            ? value
            : null;
    }

    // ---------------------------------------------------------------- helpers

    private static bool IsSmaller(string newType, string oldType)
    {
        int? newLength = DeclaredLength(newType);
        int? oldLength = DeclaredLength(oldType);
        // This only applies when both sides declare a length. An undeclared length never counts as
        // smaller here.
        if (newLength is { } newValue && oldLength is { } oldValue && newValue < oldValue) return true;

        int? newScale = DeclaredScale(newType);
        int? oldScale = DeclaredScale(oldType);
        if (newScale is { } newScaleValue && oldScale is { } oldScaleValue && newScaleValue < oldScaleValue) return true;
        // Los dígitos de la parte entera: más escala con la misma precisión deja menos.
        if (newLength - (newScale ?? 0) < oldLength - (oldScale ?? 0)) return true;

        bool oldUnsigned = oldType.Contains("unsigned", StringComparison.Ordinal);
        bool newUnsigned = newType.Contains("unsigned", StringComparison.Ordinal);
        // A sign change in either direction counts, even when everything else matches.
        return oldUnsigned != newUnsigned;
    }

    private static bool IsSafeWidening(string fromBase, string toBase)
    {
        int fromRank = IntegerRank(fromBase);
        int toRank = IntegerRank(toBase);

        // Integer ranks compare only with each other. Equal rank is accepted because the two names
        // can be aliases ("int"/"integer").
        if (fromRank > 0 && toRank > 0) return toRank >= fromRank;

        int fromText = TextRank(fromBase);
        int toText = TextRank(toBase);
        // Text rank ignores declared length. char(100) to varchar(10) passes here and is caught by
        // the length check in IsNarrowing.
        if (fromText > 0 && toText > 0) return toText >= fromText;

        int fromBlob = BlobRank(fromBase);
        int toBlob = BlobRank(toBase);
        if (fromBlob > 0 && toBlob > 0) return toBlob >= fromBlob;

        // integer -> numérico con precisión suficiente: los dígitos de DECIMAL los mira IsNarrowing; DOUBLE guarda 15.
        if (fromRank > 0 && toBase is "decimal" or "numeric") return true;
        // bigint (rank 5, up to 20 digits) is excluded from double.
        if (fromRank is > 0 and < 5 && toBase == "double") return true;
        // date -> datetime/timestamp
        if (fromBase == "date" && toBase is "datetime" or "timestamp") return true;

        // Any pair not listed, including the reverse of every rule above, is treated as unsafe.
        return false;
    }

    private static int IntegerRank(string type) => type switch
    {
        "tinyint" => 1,
        "smallint" => 2,
        "mediumint" => 3,
        "int" or "integer" => 4,
        "bigint" => 5,
        _ => 0
    };

    /// <summary>Dígitos del mayor valor sin signo de cada entero; 0 si no es entero.</summary>
    private static int IntegerDigits(string type) => IntegerRank(type) switch { 1 => 3, 2 => 5, 3 => 8, 4 => 10, 5 => 20, _ => 0 };

    private static int TextRank(string type) => type switch
    {
        "char" => 1,
        "varchar" => 2,
        "tinytext" => 3,
        "text" => 4,
        "mediumtext" => 5,
        "longtext" => 6,
        _ => 0
    };

    private static int BlobRank(string type) => type switch
    {
        "binary" => 1,
        "varbinary" => 2,
        "tinyblob" => 3,
        "blob" => 4,
        "mediumblob" => 5,
        "longblob" => 6,
        _ => 0
    };

    [GeneratedRegex(@"\(\s*(?<first>\d+)\s*(,\s*(?<second>\d+)\s*)?\)")]
    private static partial Regex LengthPattern();
}
