using PellaRix.Core.Skins;

namespace PellaRix.Reports;

/// <summary>
/// Qué tan hondo llega el informe.
///
/// <para>
/// El orden no es arbitrario: cada nivel agrega, nunca quita, a lo que
/// muestra el anterior.
/// </para>
/// </summary>
public enum ReportDetail
{
    /// <summary>
    /// Solo los totales. Alcanza para decir cuántos objetos hay y en qué
    /// estado están, sin enumerarlos.
    /// </summary>
    Summary = 0,

    /// <summary>
    /// Totales y una fila por objeto; sin el detalle de cada uno.
    /// </summary>
    List = 1,

    /// <summary>
    /// Totales y una fila por objeto con su resumen.
    /// </summary>
    ListWithDetail = 2,

    /// <summary>
    /// Lo de <see cref="ListWithDetail"/> más la lista de cambios de cada
    /// objeto.
    /// </summary>
    WithConclusion = 3,

    /// <summary>
    /// El informe completo: todo lo anterior más las definiciones de
    /// cada uno, dentro de un detalle plegado para que el informe se pueda
    /// recorrer sin perderse.
    /// </summary>
    Full = 4,
}

/// <summary>
/// Las opciones que comparten los informes.
///
/// <para>
/// Un solo tipo para todos, para no cambiar la firma de cada informe cada
/// vez que se agrega algo que ya estaba en los demás. Las propiedades que
/// en un informe no aplican llevan su valor por omisión y no se miran.
/// </para>
/// </summary>
/// <param name="Skin">
/// El tema del informe; si se da como en blanco, la paleta del programa.
/// </param>
/// <param name="ForPrinting">
/// Si el informe se prepara para imprimirlo en papel.
/// </param>
/// <param name="Detail">
/// Qué tan hondo llega el informe; por omisión, una fila por objeto con
/// su resumen.
/// </param>
/// <param name="GeneratedUtc">
/// La hora del pie; por omisión, ahora.
/// </param>
/// <param name="Title">
/// Un rótulo corto y libre para el informe.
/// </param>
public sealed record ReportOptions(
    SkinDefinition? Skin = null,
    bool ForPrinting = false,
    ReportDetail Detail = ReportDetail.ListWithDetail,
    DateTime? GeneratedUtc = null,
    string Title = "")
{
    /// <summary>
    /// Las omisiones: con la paleta del programa y una fila por objeto con
    /// su resumen.
    /// </summary>
    public static ReportOptions Default { get; } = new();

    /// <summary>
    /// El tema que gana: el que llegó, o la paleta del programa si se dio
    /// como en blanco.
    /// </summary>
    public SkinDefinition EffectiveSkin => Skin ?? SkinCatalog.Default;

    /// <summary>
    /// La hora del pie: por omisión, la de ahora.
    /// </summary>
    public DateTime EffectiveTimestamp => GeneratedUtc ?? DateTime.UtcNow;

    /// <summary>
    /// Un nivel por su rango: lo mismo que pide un informe cuando le
    /// pasan un número en vez del nombre. Lo que no llega a 2 se entiende
    /// como <see cref="ReportDetail.Summary"/> y lo que pasa de 3 como
    /// <see cref="ReportDetail.Full"/>.
    /// </summary>
    public static ReportDetail DetailFrom(int level) => level switch
    {
        <= 1 => ReportDetail.Summary,
        2 => ReportDetail.List,
        3 => ReportDetail.ListWithDetail,
        _ => ReportDetail.Full,
    };
}
