using System;
using System.Collections.Immutable;

namespace PellaRix.Core.Help;

/// <summary>
/// What each screen is for, written for the person sitting in front of it rather
/// than for the developer who built it.
/// </summary>
public static class HelpTopics
{
    /// <summary>The help for each screen, keyed by the screen's key.</summary>
    /// <remarks>
    /// Lives here so that a screen, its menu entry and its help all name the
    /// same one.
    /// </remarks>
    public static ImmutableArray<HelpTopic> All { get; } =
    [
        new HelpTopic("Conexiones", "Conexiones",
            "Guarde aquí cada servidor. La contraseña nunca se escribe en el archivo de conexiones: " +
            "va cifrada en el almacén del sistema. Marque PRODUCCIÓN cualquier base que no se pueda " +
            "romper.",
            "3-conexiones"),

        new HelpTopic("Explorador", "Explorador",
            "El árbol se carga rama a rama según la abre, de modo que una base con mil tablas no " +
            "tarda en aparecer. Clic derecho sobre un objeto para ver su DDL o sus primeras mil filas.",
            "4-explorador"),

        new HelpTopic("Proyectos", "Proyectos",
            "Un proyecto guarda los dos lados y todas las opciones, de modo que la comparación de " +
            "cada día es un clic. Desde la lista se pueden ejecutar varios a la vez, y los favoritos " +
            "salen arriba.",
            "11-proyectos"),

        new HelpTopic("CompararEsquema", "Comparar esquema",
            "Si salen diferencias que a usted no le parecen diferencias, la respuesta está en " +
            "Herramientas › Opciones de comparación: el contador AUTO_INCREMENT, el DEFINER y los " +
            "anchos de enteros ya se ignoran de fábrica.",
            "5-comparar-esquema"),

        new HelpTopic("CompararDatos", "Comparar datos",
            "Las tolerancias —espacios al final, mayúsculas, NULL igual a cadena vacía— son lo que " +
            "evita que una base migrada llene la pantalla de diferencias falsas. El script escribe " +
            "siempre los valores originales, no los normalizados.",
            "6-comparar-datos"),

        new HelpTopic("MultiTenant", "Multi-tenant",
            "Una base maestra contra muchas a la vez, por lista o por patrón como «erp_%». " +
            "La matriz pone delante las que fallaron y las desfasadas.",
            "8-multi-tenant"),

        new HelpTopic("EditorSql", "Editor SQL",
            "F5 ejecuta todo y Ctrl+F5 solo lo seleccionado. En conexiones PRODUCCIÓN las " +
            "sentencias que modifican están bloqueadas.",
            "9-editor-sql"),

        new HelpTopic("Snapshots", "Snapshots",
            "Un snapshot es el esquema guardado en un archivo. Sirve como origen o como destino de " +
            "una comparación, y para volver a un estado anterior. Guarde uno antes de aplicar " +
            "cambios de estructura: no se pueden deshacer.",
            "10-snapshots"),

        new HelpTopic("Licencia", "Licencia",
            "Licencia perpetua para dos equipos; un teléfono cuenta como equipo. Al vencer la prueba " +
            "el producto pasa a solo lectura: se puede explorar y comparar, pero no generar ni " +
            "aplicar scripts.",
            "15-licencia"),
    ];

    /// <summary>The manual file every help window points at.</summary>
    public const string ManualFile = "docs/manual/README.md";

    /// <summary>
    /// The topic for a screen key, or <see cref="General"/> when the key is unknown.
    /// </summary>
    /// <remarks>
    /// A general fallback rather than an exception, because asking for help is the one
    /// action that may happen on a screen nothing here describes yet.
    /// </remarks>
    public static HelpTopic For(string screen)
    {
        if (!string.IsNullOrWhiteSpace(screen))
        {
            foreach (var topic in All)
            {
                if (string.Equals(topic.Key, screen, StringComparison.OrdinalIgnoreCase))
                {
                    return topic;
                }
            }
        }

        return General;
    }

    /// <summary>
    /// The link to open for a topic: the manual, jumped to the section it describes.
    /// </summary>
    /// <remarks>
    /// This is the only place the file-and-anchor pair is joined, so that a topic with
    /// no anchor falls back to the contents page rather than to a chapter the reader
    /// did not ask for.
    /// </remarks>
    public static string ManualLink(HelpTopic topic)
    {
        ArgumentNullException.ThrowIfNull(topic);

        return string.IsNullOrEmpty(topic.Anchor)
            ? ManualFile
            : $"{ManualFile}#{topic.Anchor}";
    }

    /// <summary>What the tool is, for the window that nothing else claims.</summary>
    public static HelpTopic General { get; } = new(
        "General", "Dravonix MySQL Studio",
        "Compare dos bases, revise las diferencias y aplique el script con la confirmación " +
        "delante. Nada se ejecuta contra un destino sin que usted lo vea antes.",
        "1-qué-hace-y-qué-no-hace");
}
