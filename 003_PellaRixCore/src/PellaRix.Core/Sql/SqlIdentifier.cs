namespace PellaRix.Core.Sql;

/// <summary>
///     Cita identificadores para meterlos en una sentencia.
///     Por qué lo hace a mano: los nombres de base de datos y de tabla no pueden ser parámetros, así
///     que todo lo demás de la app usa parámetros, pero aquí hace falta escaparlos igual.
/// </summary>
public static class SqlIdentifier
{
    /// <summary>MySQL y MariaDB aceptan hasta 64 caracteres en cualquier nombre.</summary>
    public const int MaxLength = 64;

    /// <summary>Envuelve el nombre en backticks y duplica los que lleve dentro.</summary>
    public static string Quote(string name)
    {
        Validate(name);

        // Example: a`b becomes `a``b`. Validate runs first, so empty, over-long or
        // control-character names never get quoted.
        return "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";
    }

    /// <summary>
    ///     <c>`db`.`tabla`</c>. Con <paramref name="database"/> vacío devuelve solo la tabla, que es
    ///     lo que toca cuando ya no hay una base de datos seleccionada.
    /// </summary>
    public static string QualifiedName(string? database, string name)
        => string.IsNullOrWhiteSpace(database) ? Quote(name) : $"{Quote(database)}.{Quote(name)}";

    /// <summary>
    ///     Lanza si el nombre no puede ser un identificador. No está pensado para validar nada que
    ///     escriba el usuario para renombrar: eso se rechaza antes, en la interfaz, y con un mensaje.
    /// </summary>
    public static void Validate(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        if (name.Length == 0)
        {
            throw new ArgumentException("Un identificador no puede estar vacío.", nameof(name));
        }

        // Length counts UTF-16 chars, so a character outside the BMP uses two of the 64.
        if (name.Length > MaxLength)
        {
            throw new ArgumentException(
                $"El identificador «{name}» tiene {name.Length} caracteres y el máximo de " +
                $"MySQL y MariaDB es {MaxLength}.",
                nameof(name));
        }

        foreach (var character in name)
        {
            if (IsForbidden(character))
            {
                throw new ArgumentException(
                    $"El identificador «{name}» contiene un carácter que MySQL no admite " +
                    $"(U+{(int)character:X4}).",
                    nameof(name));
            }
        }
    }

    /// <summary>Igual que <see cref="Validate"/> pero sin lanzar: para comprobar antes de mostrar un aviso.</summary>
    public static bool IsValid(string? name)
    {
        // Same rules as Validate. Any change to one has to be made in the other.
        if (name is null || name.Length == 0 || name.Length > MaxLength)
        {
            return false;
        }

        foreach (var character in name)
        {
            if (IsForbidden(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rejects NUL and every other Unicode control character, including tabs and newlines.
    /// </summary>
    private static bool IsForbidden(char character)
        => character == '\0' || char.IsControl(character);
}
