using System.Collections.Immutable;
using PellaRix.Core.Schema;

namespace PellaRix.Core.Projects;

/// <summary>
/// Perfil de comparación nombrado y guardable: la combinación de opciones de
/// esquema y de datos con la que se compara y, llegado el caso, se sincroniza
/// un proyecto.
///
/// <para>
/// Sirve de base lo que ya consumían las comparaciones: <see cref="SchemaCompareOptions"/>
/// y <see cref="DataCompareOptions"/>. El perfil solo añade el nombre y si
/// viene de fábrica con la herramienta.
/// </para>
/// </summary>
public sealed record OptionProfile(
    string Name,
    SchemaCompareOptions Schema,
    DataCompareOptions Data,
    bool IsBuiltIn = false)
{
    /// <summary>
    /// Perfiles que vienen con la herramienta: los valores de fábrica, la
    /// comparación entre motores MySQL↔MariaDB y una comparación de datos
    /// tolerante para datos migrados.
    /// </summary>
    public static ImmutableArray<OptionProfile> BuiltIn { get; } =
    [
        new OptionProfile("Valores de fábrica", SchemaCompareOptions.Default,
            DataCompareOptions.Default, IsBuiltIn: true),
        new OptionProfile("Entre motores (MySQL ↔ MariaDB)", SchemaCompareOptions.CrossEngine,
            DataCompareOptions.Default, IsBuiltIn: true),
        new OptionProfile("Datos migrados (tolerante)",
            SchemaCompareOptions.Default,
            DataCompareOptions.Default with
            {
                Tolerances = new DataTolerances
                {
                    IgnoreCase = true,
                    TrimTrailing = true,
                    NullEqualsEmpty = true,
                    NormalizeLineEndings = true,
                    IgnoreFractionalSeconds = true,
                },
            },
            IsBuiltIn: true),
    ];

    /// <summary>
    /// Los problemas que impiden usar el perfil: el nombre vacío y lo que
    /// rechacen las opciones de datos. Vacío si el perfil es válido.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> problems = [];
        if (string.IsNullOrWhiteSpace(Name))
        {
            problems.Add("El perfil necesita un nombre.");
        }

        problems.AddRange(Data.Validate());
        return problems;
    }
}
