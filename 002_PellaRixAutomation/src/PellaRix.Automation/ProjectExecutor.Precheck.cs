using System.Diagnostics;
using PellaRix.Core.Projects;

namespace PellaRix.Automation;

public sealed partial class ProjectExecutor
{
    /// <summary>
    /// Lo que se mira antes de leer nada. Termina en fallo una cadena más honda que <see cref="MaxChainDepth"/>,
    /// un proyecto sin origen, sin destino cuando compara, o con un snapshot como destino de una comparación de
    /// datos, y una cadena de proyectos que <see cref="ProjectChain.Validate"/> rechaza. Lo demás queda como aviso:
    /// conexiones sustituidas en un proyecto que no es plantilla (se ignoran), lo que la sustitución tenga mal,
    /// --deploy en un proyecto con eventos y el resto de lo que dice <see cref="OmsProject.Validate"/>.
    /// </summary>
    /// <returns>El resultado fallido, o <c>null</c> si el proyecto puede correr.</returns>
    private ProjectRunResult? Precheck(OmsProject project, ProjectRunOptions options, int depth, List<string> warnings, Stopwatch clock)
    {
        if (depth > MaxChainDepth)
        {
            return Failure(project, $"La cadena de proyectos pasa de {MaxChainDepth} eslabones: «{project.Name}» no se ejecuta.", warnings, [], clock);
        }

        var problems = project.Validate();
        if (!project.IsConfigured || (project.Target.IsSnapshot && project.Kind == ProjectKind.DataCompare))
        {
            return Failure(project, $"«{project.Name}» no se puede ejecutar: {string.Join(" ", problems)}", warnings, [], clock);
        }

        warnings.AddRange(problems);
        var chain = ProjectChain.Validate(project.Id, id => id == project.Id ? project : _projects.ById(id), MaxChainDepth);
        if (!chain.IsValid)
        {
            return Failure(project, chain.Message, warnings, [], clock);
        }

        if (options.HasOverrides && !options.IsTemplate)
        {
            warnings.Add("Las conexiones indicadas en la línea de órdenes solo valen para una plantilla (un .omsproj no registrado): se ignoran.");
        }
        else if (options.IsTemplate)
        {
            warnings.AddRange((options.Source?.Validate() ?? []).Concat(options.Target?.Validate() ?? []));
        }

        if (options.Deploy && !project.Events.IsEmpty)
        {
            warnings.Add("--deploy se ignora: el proyecto tiene eventos configurados, y los eventos tienen prioridad.");
        }

        return null;
    }
}
