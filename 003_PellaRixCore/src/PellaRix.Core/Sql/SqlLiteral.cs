namespace PellaRix.Core.Sql;

/// <summary>
///     Cita textos literales para incluirlos en una sentencia SQL.
///     Por qué existe, existiendo parámetros: un archivo de verificación es un fichero
///     <c>.sql</c> que el usuario guarda, vuelve a abrir y ejecuta; tiene que llevar en el propio
///     fichero las `USE`, los nombres de base de datos y el texto del patrón. Un parámetro no puede
///     guardarse en un fichero, así que es el único lugar donde estos valores tienen que ir citados
///     dentro de la sentencia misma.
///
///     Por qué escapa además el backslash: salvo con <c>NO_BACKSLASH_ESCAPES</c> activado, MySQL y
///     MariaDB interpretan la barra invertida como escape, y entonces un texto con una barra
///     invertida cierra mal y el resto del fichero se ejecuta como SQL colgado del final del nombre.
/// </summary>
public static class SqlLiteral
{
    /// <summary>Devuelve <paramref name="value"/> entre comillas sencillas, escapado. Acepta vacío.</summary>
    public static string Quote(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Example: O'Br\ becomes 'O''Br\\'. Each backslash and each single quote is doubled.
        return "'" + value.Replace(@"\", @"\\", StringComparison.Ordinal)
                          .Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
