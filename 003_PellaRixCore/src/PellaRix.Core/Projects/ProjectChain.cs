using System.Collections.Immutable;

namespace PellaRix.Core.Projects;

/// <summary>
/// Validacion de la cadena entre proyectos: "Padre encadena con el
/// proyecto Hijo, pero Hijo encadena con Padre". El usuario necesita el mensaje
/// en la ventana de edicion, no como un crash a las doce de la noche.
/// </summary>
public static class ProjectChain
{
    /// <summary>
    /// Comprueba que la cadena que empieza en <paramref name="rootId"/> (el
    /// proyecto que se va a ejecutar) es valida y devuelve en que orden se
    /// ejecutarian.
    ///
    /// <para>
    /// Un proyecto puede estar en dos ramas de la misma cadena sin ser un
    /// ciclo: <c>A -> B -> D</c> y <c>A -> C -> D</c>, que es la cadena en
    /// <em>diamante</em>. Solo es ciclo si un proyecto vuelve a aparecer en su
    /// propia rama.
    /// </para>
    /// </summary>
    /// <param name="lookup">
    /// Como se resuelve un identificador de proyecto en su configuracion; devuelve
    /// <c>null</c> si el proyecto no existe.
    /// </param>
    /// <param name="maxDepth">
    /// Profundidad maxima de una cadena antes de declararla demasiado larga.
    /// </param>
    public static ChainValidation Validate(
        string rootId, Func<string, OmsProject?> lookup, int maxDepth = ProjectEventList.MaxChainDepth)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootId);
        ArgumentNullException.ThrowIfNull(lookup);

        List<string> order = [];
        List<string> stack = [];

        // Proyectos de la rama que se está recorriendo: el ciclo se comprueba con
        // este conjunto, de modo que la cadena en diamante no se toma por ciclo.
        HashSet<string> onStack = new(StringComparer.OrdinalIgnoreCase);

        // A null result means the whole walk passed. The order always starts with the root, so a
        // count of 1 means nothing is chained.
        ChainValidation? failure = Walk(rootId, lookup, maxDepth, order, stack, onStack);
        return failure ?? new ChainValidation(
            ChainProblem.None,
            order.ToImmutableArray(),
            ImmutableArray<string>.Empty,
            order.Count == 1
                ? "El proyecto no encadena con ningún otro."
                : $"La cadena ejecutaría {order.Count} proyectos.");
    }

    private static ChainValidation? Walk(
        string id,
        Func<string, OmsProject?> lookup,
        int maxDepth,
        List<string> order,
        List<string> stack,
        HashSet<string> onStack)
    {
        // Si ya esta en la rama que se recorre, la cadena vuelve sobre si misma.
        if (!onStack.Add(id))
        {
            // The repeated id is appended, so the path closes on itself. For example, a → b → a.
            List<string> cycle = [.. stack, id];
            return new ChainValidation(
                ChainProblem.Cycle,
                ImmutableArray<string>.Empty,
                [.. cycle],
                "Hay un ciclo entre proyectos encadenados: " +
                    string.Join(" → ", cycle.Select(Describe(lookup))) +
                    ". La ejecución no terminaría nunca.");
        }

        // The push happens before the try, so the finally pops it on every return, failures
        // included. Without the pop, the shared project in a diamond would read as a cycle on its
        // second branch.
        stack.Add(id);
        try
        {
            // Depth counts projects and the root counts as 1. With maxDepth 2, the third project
            // fails here, before its lookup.
            if (stack.Count > maxDepth)
            {
                return new ChainValidation(
                    ChainProblem.TooDeep,
                    ImmutableArray<string>.Empty,
                    [.. stack],
                    $"La cadena de proyectos tiene más de {maxDepth} eslabones, que es el " +
                    "máximo permitido.");
            }

            OmsProject? project = lookup(id);
            if (project is null)
            {
                // The reported path ends with the missing id itself.
                return new ChainValidation(
                    ChainProblem.MissingProject,
                    ImmutableArray<string>.Empty,
                    [.. stack],
                    $"Un evento encadena con el proyecto «{id}», que no existe.");
            }

            // This is pre-order, parent before children. A project reached by two branches is
            // added once per branch.
            order.Add(id);

            foreach (string next in project.Events.ChainedProjectIds)
            {
                // The first failure ends the whole walk, so later siblings are not checked.
                ChainValidation? failure = Walk(next, lookup, maxDepth, order, stack, onStack);
                if (failure is not null)
                {
                    return failure;
                }
            }

            return null;
        }
        finally
        {
            stack.RemoveAt(stack.Count - 1);
            onStack.Remove(id);
        }
    }

    /// <summary>
    /// Falls back to the raw id when the project cannot be found.
    /// </summary>
    private static Func<string, string> Describe(Func<string, OmsProject?> lookup) =>
        id => lookup(id)?.Name ?? id;
}
