namespace PellaRix.Core.Projects;

using System.Collections.Immutable;
using PellaRix.Core.Catalog;

/// <summary>
/// Acota los objetos sobre los que actúa una comparación o una sincronización.
/// </summary>
/// <remarks>
/// <para>
/// Por defecto se deja pasar todo. Basta con añadir una regla de <see cref="FilterAction.Exclude"/> para apartar unos
/// objetos y el resto pasa, **salvo que** se haya definido alguna de <see cref="FilterAction.Include"/>: entonces los que no
/// encajen en ninguna de ellas quedan fuera. Una lista solo de exclusiones no convierte al proyecto en una lista blanca.
/// </para>
/// <para>
/// Solo cuentan las reglas que se aplican al tipo del objeto (<see cref="FilterRule.AppliesTo"/>).
/// </para>
/// </remarks>
/// <param name="Rules">Reglas en orden de aparición, de la más antigua a la más reciente.</param>
public sealed record ObjectFilterSet(ImmutableArray<FilterRule> Rules)
{
    /// <summary>Sin reglas: no se descarta ni un objeto.</summary>
    public static ObjectFilterSet Empty { get; } = new(ImmutableArray<FilterRule>.Empty);

    /// <summary><see langword="true"/> cuando no se ha definido ninguna regla.</summary>
    public bool IsEmpty => Rules.IsDefaultOrEmpty;

    /// <summary>
    /// Indica si un objeto de ese tipo con ese nombre debe participar. <paramref name="kind"/> puede ser <see cref="DatabaseObjectKind.Unknown"/>
    /// cuando no se conoce: entonces solo se aplican las reglas que no acotan por tipo.
    /// </summary>
    /// <remarks>
    /// Cuando varias reglas casan con el mismo nombre decide la última de ellas.
    /// </remarks>
    public bool Allows(DatabaseObjectKind kind, string name)
    {
        // A null name throws even when the set has no rules.
        ArgumentNullException.ThrowIfNull(name);
        // IsDefaultOrEmpty also covers a default ImmutableArray, which would throw if enumerated.
        // With no rules, every name passes.
        if (IsEmpty)
        {
            return true;
        }

        // Null means no applicable rule matched the name. This is different from an explicit
        // Exclude, which gives false.
        bool? include = null;
        bool hasIncludes = false;
        foreach (FilterRule rule in Rules)
        {
            // Rules for another kind are skipped entirely, even for allow-list detection. So an
            // Include rule limited to tables does not shut out views. With Unknown, only rules
            // with no kind restriction apply.
            if (!rule.AppliesTo(kind))
            {
                continue;
            }

            // Any Include rule that applies to this kind counts, even one whose pattern misses the
            // name. That makes the kind allow-listed. Moving this after the Matches check would
            // let names that match no rule pass.
            if (rule.Action == FilterAction.Include)
            {
                hasIncludes = true;
            }

            if (!rule.Matches(name))
            {
                continue;
            }

            // There is no break, so the last matching rule decides. With Exclude "log*" then
            // Include "log_keep", the name "log_keep" passes. With the rules reversed, it is
            // dropped.
            include = rule.Action == FilterAction.Include;
        }

        // sin ninguna regla que case, pasa salvo que haya reglas de inclusión
        return include ?? !hasIncludes;
    }

    /// <summary>Añade una regla al final.</summary>
    public ObjectFilterSet With(FilterRule rule) => new(Rules.Add(rule));

    /// <summary>Un conjunto con una única regla excluyente.</summary>
    public static ObjectFilterSet Excluding(string pattern, DatabaseObjectKind? kind = null)
        => new([new FilterRule(kind, pattern, FilterAction.Exclude)]);

    /// <summary>Un conjunto con una única regla incluyente.</summary>
    public static ObjectFilterSet Including(string pattern, DatabaseObjectKind? kind = null)
        => new([new FilterRule(kind, pattern, FilterAction.Include)]);
}

/// <summary>
/// Guiones SQL propios que se ejecutan antes y después de aplicar los cambios.
/// </summary>
/// <remarks>
/// Sirven, por ejemplo, para borrar una tabla de log que solo existe en destino antes de aplicar el resto de cambios.
/// </remarks>
/// <param name="Before">Se ejecutan antes de aplicar el resto de cambios.</param>
/// <param name="After">Se ejecutan al final, cuando todo lo demás ha acabado bien.</param>
public sealed record CustomScripts(string Before = "", string After = "")
{
    /// <summary>Sin guiones propios.</summary>
    public static CustomScripts None { get; } = new();

    /// <summary><see langword="true"/> cuando hay algún guión escrito.</summary>
    public bool Any => !string.IsNullOrWhiteSpace(Before) || !string.IsNullOrWhiteSpace(After);
}

/// <summary>
/// Un proyecto PellaRix: la configuración persistente de una tarea recurrente, que se guarda en un fichero
/// normal y corriente.
/// </summary>
public sealed record OmsProject
{
    /// <summary>Versión actual del formato del fichero. Sube este número solo ante un cambio que las versiones antiguas no puedan tolerar.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>Extensión canónica de los ficheros de proyecto.</summary>
    public const string FileExtension = ".omsproj";

    /// <summary>Identificador único del proyecto.</summary>
    public required string Id { get; init; }

    /// <summary>Nombre del proyecto tal como se ve en la lista.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// La operación que guarda el proyecto. <see cref="ProjectKind.SchemaView"/> solo exige origen; el resto exige origen y destino.
    /// </summary>
    public required ProjectKind Kind { get; init; }

    /// <summary>Versión del formato con la que se escribió este fichero, para tolerar que una versión antigua abra uno más reciente.</summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    /// <summary>Carpeta virtual en el panel izquierdo. Vacía cuando el proyecto vive en la raíz.</summary>
    public string Group { get; init; } = string.Empty;

    /// <summary>Último resultado de ejecución, en texto corto, para mostrarlo sin tener que abrir el proyecto.</summary>
    public string LastRunOutcome { get; init; } = string.Empty;

    /// <summary>Historial de ejecuciones, del más antiguo al más reciente.</summary>
    public ProjectRunHistory History { get; init; } = ProjectRunHistory.Empty;

    /// <summary>Marca de favorito del panel izquierdo.</summary>
    public bool IsFavourite { get; init; }

    /// <summary>Añade un apunte de ejecución al historial y actualiza la última ejecución.</summary>
    public OmsProject WithRun(ProjectRunRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // LastRunUtc takes the record's start time, not its finish time. The record is added to
        // History before the summary fields are set from it.
        return this with
        {
            History = History.Add(record),
            LastRunUtc = record.StartedUtc,
            LastRunOutcome = record.OutcomeDisplay,
        };
    }

    /// <summary>Origen de la comparación o de la vista.</summary>
    public ProjectEndpoint Source { get; init; } = ProjectEndpoint.Empty;

    /// <summary>Destino de la comparación.</summary>
    public ProjectEndpoint Target { get; init; } = ProjectEndpoint.Empty;

    /// <summary>Opciones de la comparación de esquema.</summary>
    public SchemaCompareOptions SchemaOptions { get; init; } = SchemaCompareOptions.Default;

    /// <summary>Opciones de la comparación y sincronización de datos.</summary>
    public DataCompareOptions DataOptions { get; init; } = DataCompareOptions.Default;

    /// <summary>Qué objetos se leen del catálogo.</summary>
    public ObjectFilterSet LoadFilter { get; init; } = ObjectFilterSet.Empty;

    /// <summary>Qué objetos se crean de verdad en el destino.</summary>
    public ObjectFilterSet PersistentFilter { get; init; } = ObjectFilterSet.Empty;

    /// <summary>Asignaciones entre las bases de origen y las de destino.</summary>
    public DatabaseMappingSet DatabaseMappings { get; init; } = DatabaseMappingSet.Empty;

    /// <summary>Guiones SQL propios antes y después de aplicar el resto de cambios.</summary>
    public CustomScripts Scripts { get; init; } = CustomScripts.None;

    /// <summary>Eventos del proyecto.</summary>
    public ProjectEventList Events { get; init; } = ProjectEventList.Empty;

    /// <summary>
    /// Permiso de ejecución desatendida. Mientras no esté permitida, los eventos que ejecutan SQL no corren.
    /// </summary>
    public UnattendedPermission Unattended { get; init; } = UnattendedPermission.None;

    /// <summary>Si el proyecto participa en las ejecuciones por lote.</summary>
    public bool IncludeInBatch { get; init; }

    /// <summary>Cuándo se ejecutó por última vez; vacío si no ha corrido nunca.</summary>
    public DateTime? LastRunUtc { get; init; }

    /// <summary>Anotación libre del usuario sobre para qué sirve el proyecto.</summary>
    public string Notes { get; init; } = string.Empty;

    /// <summary>
    /// Crea un proyecto nuevo dándole ya un id. El resto de campos quedan en su valor por defecto y se rellenan con
    /// <see langword="with"/>.
    /// </summary>
    public static OmsProject Create(string name, ProjectKind kind)
        => new() { Id = Guid.NewGuid().ToString("n"), Name = name, Kind = kind };

    /// <summary>
    /// Copia del proyecto bajo otro id y otro nombre, para partir de uno existente con ajustes casi idénticos sin tener que rehacerlo.
    /// </summary>
    /// <param name="newName">Nombre de la copia: lo que se va a ver en la lista de proyectos.</param>
    /// <param name="newKind">Si se indica, la copia nace para otra operación. Si no, se conserva la del original.</param>
    /// <remarks>
    /// Copia todo lo demás: endpoints, opciones, filtros, asignaciones, guiones y eventos. Lo único que se resetea es el estado de
    /// ejecución: una copia no ha corrido nunca, aunque lo haya hecho el original, y no hereda el permiso de ejecución
    /// desatendida ni la inclusión en lote.
    /// </remarks>
    public OmsProject Duplicate(string newName, ProjectKind? newKind = null) => this with
    {
        Id = Guid.NewGuid().ToString("n"),
        Name = newName,
        Kind = newKind ?? Kind,
        LastRunUtc = null,
        LastRunOutcome = string.Empty,
        History = ProjectRunHistory.Empty,
        Unattended = UnattendedPermission.None,
        IncludeInBatch = false,
    };

    /// <summary>
    /// <see langword="true"/> cuando el proyecto ya dice con qué bases trabajar. Para <see cref="ProjectKind.SchemaView"/>
    /// basta con el origen.
    /// </summary>
    public bool IsConfigured
        => Kind == ProjectKind.SchemaView ? Source.IsConfigured : Source.IsConfigured && Target.IsConfigured;

    /// <summary>
    /// Nombre de fichero propuesto para guardarlo: el nombre del proyecto sin los caracteres que Windows no admite.
    /// </summary>
    public string SuggestedFileName => SanitizeFileName(Name) + FileExtension;

    /// <summary>
    /// Cosas que impiden abrir el proyecto tal cual está o que merece la pena avisar antes de guardarlo. Vacío si está completo.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Issues come out in the order of the checks below, so earlier problems are listed first.
        List<string> issues = [];

        if (string.IsNullOrWhiteSpace(Name))
        {
            issues.Add("El proyecto necesita un nombre.");
        }

        if (!Source.IsConfigured)
        {
            issues.Add("Falta configurar el origen.");
        }

        // Whether a target is required is decided by ProjectKindNames.Compares, not by a check
        // against SchemaView. This can differ from IsConfigured if the two disagree.
        if (ProjectKindNames.Compares(Kind) && !Target.IsConfigured)
        {
            issues.Add("Falta configurar el destino.");
        }

        // The snapshot check applies only to DataCompare. Other comparison kinds may still target
        // a snapshot.
        if (Target.IsSnapshot && Kind == ProjectKind.DataCompare)
        {
            issues.Add("Un snapshot no puede ser el destino de una comparación de datos: un snapshot guarda la estructura, no las filas.");
        }

        // Mappings and events are validated for every kind, including kinds that do not compare.
        issues.AddRange(DatabaseMappings.Validate());
        issues.AddRange(Events.Validate());

        if (Kind == ProjectKind.DataCompare)
        {
            // Data options are validated only for DataCompare.
            issues.AddRange(DataOptions.Validate());
        }

        // This message is added to the issues like any other. Events with SQL and no unattended
        // permission produce it even when the rest is complete.
        if (Events.HasSqlExecution && !Unattended.Allowed)
        {
            issues.Add("Hay eventos que ejecutan SQL pero el proyecto no tiene activada «Permitir ejecución desatendida»: esos eventos no correrán.");
        }

        return issues;
    }

    private static string SanitizeFileName(string name)
    {
        // A null or whitespace-only name gets the default name before any character handling.
        if (string.IsNullOrWhiteSpace(name))
        {
            return "proyecto";
        }

        // The set of invalid characters depends on the platform the code runs on. Outside Windows
        // it is much smaller, so fewer characters get replaced.
        char[] invalid = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(name.Length);
        // The name is trimmed first. Each invalid character becomes one '_', so "a/b" becomes
        // "a_b" and the length is kept.
        foreach (char @char in name.Trim())
        {
            builder.Append(Array.IndexOf(invalid, @char) >= 0 ? '_' : @char);
        }

        // un punto al final no lo admite Windows aunque en medio de un nombre no da problemas
        string result = builder.ToString().Trim('.', ' ');
        // Trimming dots and spaces can leave nothing, as with "...". In that case the default name
        // is used instead of an empty file name.
        return result.Length > 0 ? result : "proyecto";
    }
}
