using System.Collections.Immutable;
using System.Text.Json;
using PellaRix.Core.Projects;
using PellaRix.Platform;

namespace PellaRix.Data;

/// <summary>Los proyectos registrados en el administrador de proyectos.</summary>
public interface IProjectRepository
{
    ImmutableArray<OmsProject> All { get; }

    /// <summary>Los marcados para la ejecución en lote.</summary>
    IEnumerable<OmsProject> BatchProjects { get; }

    OmsProject? ById(string id);

    /// <summary>El fichero del proyecto registrado, o <c>null</c>.</summary>
    string? PathOf(string id);

    bool IsRegistered(string path);

    /// <summary>Por nombre de proyecto o por nombre de fichero, sin distinguir mayúsculas.</summary>
    OmsProject? ByNameOrFileName(string name);

    /// <summary>Lee cualquier <c>.omsproj</c>, registrado o no.</summary>
    OmsProject LoadTemplate(string path);
}

/// <summary>
/// El registro es <c>proyectos.json</c> de la carpeta de datos: una lista JSON con la ruta de cada fichero
/// <c>.omsproj</c> (relativa a la carpeta de datos o absoluta). Cada <c>.omsproj</c> es un
/// <see cref="OmsProject"/> en JSON, con los enumerados por nombre. Un fichero que ya no se puede leer no
/// aparece.
/// </summary>
public sealed class ProjectRepository(IAppPaths paths) : IProjectRepository
{
    private readonly string _registry = Path.Combine(paths.DataFolder, "proyectos.json");

    public ImmutableArray<OmsProject> All => [.. Registered().Select(entry => entry.Project)];

    public IEnumerable<OmsProject> BatchProjects => All.Where(project => project.IncludeInBatch);

    public OmsProject? ById(string id) => Registered().FirstOrDefault(entry => entry.Project.Id == id).Project;

    public string? PathOf(string id) => Registered().FirstOrDefault(entry => entry.Project.Id == id).Path;

    public bool IsRegistered(string path) =>
        Registered().Any(entry => string.Equals(entry.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

    public OmsProject? ByNameOrFileName(string name) =>
        Registered().FirstOrDefault(entry =>
            string.Equals(entry.Project.Name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(entry.Path), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileNameWithoutExtension(entry.Path), name, StringComparison.OrdinalIgnoreCase)).Project;

    public OmsProject LoadTemplate(string path) => DataJson.Read<OmsProject>(path);

    private IEnumerable<(string Path, OmsProject Project)> Registered()
    {
        if (!File.Exists(_registry))
        {
            yield break;
        }

        foreach (var entry in DataJson.Read<string[]>(_registry))
        {
            var path = Path.GetFullPath(entry, paths.DataFolder);
            OmsProject project;
            try
            {
                project = LoadTemplate(path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                continue;
            }

            yield return (path, project);
        }
    }
}
