namespace PellaRix.Platform;

/// <summary>Las carpetas del producto para este usuario.</summary>
public interface IAppPaths
{
    /// <summary>Carpeta de datos: conexiones, proyectos, secretos, preferencias.</summary>
    string DataFolder { get; }

    /// <summary>Carpeta de los registros de ejecución.</summary>
    string LogFolder { get; }
}

/// <summary>
/// La carpeta de datos de la aplicación de escritorio: <c>%APPDATA%\DravonixMySqlStudio</c> en Windows y
/// <c>~/.config/DravonixMySqlStudio</c> en Linux y macOS, con los registros en <c>registros</c>. Ambas se
/// crean si faltan.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    /// <summary>Nombre de la carpeta del producto.</summary>
    public const string ProductFolder = "DravonixMySqlStudio";

    public AppPaths()
    {
        DataFolder = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            ProductFolder)).FullName;
        LogFolder = Directory.CreateDirectory(Path.Combine(DataFolder, "registros")).FullName;
    }

    public string DataFolder { get; }

    public string LogFolder { get; }
}
