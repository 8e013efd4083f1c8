namespace PellaRix.Core.Projects;

/// <summary>
/// Decide dónde se escribe un fichero de salida (informe, script, temporal...)
/// según el proyecto, la clase de salida y de dónde venga la orden.
///
/// <para>
/// <list type="bullet">
///   <item><description>
///   <b>Ruta absoluta</b>: se devuelve tal cual.
///   </description></item>
///   <item><description>
///   <b>Nombre con carpetas</b>: se conservan, sobre la carpeta del proyecto o,
///   sin proyecto, sobre la carpeta por defecto:
///   <c>informes/mensual.txt</c> -> proyecto + <c>informes</c> + <c>mensual.txt</c>.
///   </description></item>
///   <item><description>
///   <b>Con proyecto, desde la interfaz</b>: la carpeta reservada de su clase
///   (<c>reports</c>, <c>scripts</c>...) si existe; si no, la del proyecto.
///   </description></item>
///   <item><description>
///   <b>Con proyecto, desde la línea de comandos</b>: la carpeta del proyecto,
///   sin sumar la carpeta reservada.
///   </description></item>
///   <item><description>
///   <b>Sin proyecto</b>: la carpeta por defecto.
///   </description></item>
/// </list>
/// </para>
/// </summary>
public static class OutputPathResolver
{
    /// <summary>
    /// La carpeta que reserva cada clase de salida dentro del proyecto:
    /// <c>reports</c>, <c>scripts</c>, <c>temp</c> o <c>snapshots</c>, y
    /// <c>salida</c> para cualquier otra.
    /// </summary>
    public static string SubfolderFor(OutputKind kind) =>
        kind switch
        {
            OutputKind.Report => "reports",
            OutputKind.Script => "scripts",
            OutputKind.Temp => "temp",
            OutputKind.Snapshot => "snapshots",
            _ => "salida",
        };

    /// <summary>
    /// Donde cae el fichero.
    /// </summary>
    /// <param name="fileName">
    /// Lo que venga de la caja o del comando: puede ir suelto (<c>salida.oms</c>)
    /// o con sus propias carpetas (<c>informes/mensual.txt</c>).
    /// </param>
    /// <param name="kind">
    /// De qué clase es: informe, script, temporal... Decide la carpeta reservada.
    /// </param>
    /// <param name="projectFolder">
    /// La carpeta del proyecto, o <c>null</c> si es un fichero suelto.
    /// </param>
    /// <param name="defaultFolder">La carpeta por defecto de toda la vida.</param>
    /// <param name="fromCommandLine">
    /// <c>true</c> en la orden por la línea: el fichero va a la carpeta del
    /// proyecto sin sumar la carpeta reservada.
    /// </param>
    /// <param name="folderExists"><c>null</c> para el disco.</param>
    public static string Resolve(
        string fileName,
        OutputKind kind,
        string? projectFolder,
        string defaultFolder,
        bool fromCommandLine = false,
        Func<string, bool>? folderExists = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        Func<string, bool> exists = folderExists ?? Directory.Exists;
        string name = fileName.Trim();

        if (IsAbsolute(name))
        {
            return name;
        }

        // Si el nombre ya trae sus carpetas —"informes/mensual.txt"—, esas
        // mandan: no se le apila la carpeta reservada encima.
        if (ContainsSeparator(name))
        {
            string? root = string.IsNullOrWhiteSpace(projectFolder) ? defaultFolder : projectFolder;
            return Path.Combine(root, Normalize(name));
        }

        string folder = ChooseFolder(kind, projectFolder, defaultFolder, fromCommandLine, exists);

        // Si la carpeta elegida no existe se usa la raíz del proyecto; aquí no se
        // crea ninguna carpeta.
        if (!exists(folder) && !string.IsNullOrWhiteSpace(projectFolder))
        {
            folder = projectFolder;
        }

        return Path.Combine(folder, name);
    }

    /// <summary>
    /// Sin proyecto, la carpeta por defecto. Desde la línea de comandos, la
    /// carpeta del proyecto. En otro caso, la carpeta reservada de la clase si
    /// existe dentro del proyecto, o la del proyecto si no.
    /// </summary>
    private static string ChooseFolder(OutputKind kind, string? projectFolder, string defaultFolder,
        bool fromCommandLine, Func<string, bool> exists)
    {
        if (string.IsNullOrWhiteSpace(projectFolder))
        {
            return defaultFolder;
        }

        if (fromCommandLine)
        {
            return projectFolder;
        }

        string withinProject = Path.Combine(projectFolder, SubfolderFor(kind));
        return exists(withinProject) ? withinProject : projectFolder;
    }

    /// <summary>
    /// Raíz de Unix, de Windows y de red, o unidad seguida de barra. Con
    /// <see cref="Path.IsPathRooted"/> «c:sitio.txt» se diría absoluta, pero es
    /// relativa al directorio de trabajo de esa unidad.
    /// </summary>
    public static bool IsAbsolute(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        if (name.Length == 0)
        {
            return false;
        }

        char first = name[0];
        if (first is '/' or '\\')
        {
            return true;
        }

        return name.Length >= 3
            && char.IsAsciiLetter(name[0]) && name[1] == ':'
            && name[2] is '/' or '\\';
    }

    public static bool ContainsSeparator(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        return name.Contains('/', StringComparison.Ordinal)
            || name.Contains('\\', StringComparison.Ordinal);
    }

    /// <summary>
    /// Cambia las dos barras por el separador de carpetas del sistema.
    /// </summary>
    private static string Normalize(string name) =>
        name.Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);
}
