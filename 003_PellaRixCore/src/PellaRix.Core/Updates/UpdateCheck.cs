using System.Globalization;

namespace PellaRix.Core.Updates;

/// <summary>
///     Lo que el servidor de actualizaciones dice que está publicado. El formato es un JSON plano
///     a propósito: cualquiera puede subir ese archivo a un bucket, a un servidor o a un CDN, y no
///     hace falta ninguna librería ni cuenta para mantenerlo.
/// </summary>
public sealed record UpdateInfo(
    string Version = "",
    string Notes = "",
    string Url = "",
    bool Mandatory = false);

/// <summary>
///     Qué respondió la comprobación. <c>Update</c> significa que hay algo publicado de verdad, así
///     que la ventana sí muestra «Actualizar». El resto son casos que no deben esconderse ni
///     disparar ese botón.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    UpdateInfo? Available = null,
    string Message = "")
{
    public static UpdateCheckResult Update(UpdateInfo info) => new(UpdateCheckStatus.UpdateAvailable, info);
    public static UpdateCheckResult UpToDate { get; } = new(UpdateCheckStatus.UpToDate);
    public static UpdateCheckResult Disabled { get; } = new(UpdateCheckStatus.Disabled);
    /// <summary>
    /// There is no separate failed status. A failure is Unknown with a message, and HasNews stays
    /// false, so the update button never appears.
    /// </summary>
    public static UpdateCheckResult Failed(string message) => new(UpdateCheckStatus.Unknown, Message: message);

    public bool HasNews => Status == UpdateCheckStatus.UpdateAvailable;
}

/// <summary>
///     Si se comprueba. Enabled se queda en true por defecto porque comprobar no toca los datos del
///     usuario: sin saber si hay algo nuevo, no hay forma de enterarse nunca.
/// </summary>
public sealed record UpdateSettings(
    bool Enabled = true,
    string Url = "",
    int TimeoutSeconds = 5)
{
    public static UpdateSettings Default { get; } = new();

    /// <summary>
    /// The default Url is empty, so Default is not configured and Decide returns Disabled without
    /// checking anything. Only absolute http or https URLs count.
    /// </summary>
    public bool IsConfigured =>
        Enabled && Uri.TryCreate(Url, UriKind.Absolute, out var u)
        && u.Scheme is "https" or "http";
}

/// <summary>
///     Decide si la versión instalada es menor que la publicada. Separado de la red a propósito:
///     comparar versiones es la parte que puede probarse sin internet y sin servidor.
/// </summary>
public static class UpdateComparer
{
    public static UpdateCheckResult Decide(
        UpdateSettings settings,
        string installedVersion,
        UpdateInfo? published)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!settings.IsConfigured)
        {
            return UpdateCheckResult.Disabled;
        }

        if (published is null || string.IsNullOrWhiteSpace(published.Version))
        {
            return UpdateCheckResult.Failed("El servidor de actualizaciones no devolvió ninguna versión.");
        }

        if (!TryParse(installedVersion, out var installed))
        {
            return UpdateCheckResult.Failed($"No se entiende la versión instalada «{installedVersion}».");
        }

        if (!TryParse(published.Version, out var available))
        {
            return UpdateCheckResult.Failed($"No se entiende la versión publicada «{published.Version}».");
        }

        // The comparison is strict. An equal version, or an installed one that is newer, is
        // UpToDate. System.Version treats a missing component as lower than 0, so 1.2 is older
        // than published 1.2.0.
        return available > installed
            ? UpdateCheckResult.Update(published)
            : UpdateCheckResult.UpToDate;
    }

    /// <summary>Texto que acompaña al aviso. Vacío cuando no hay nada que mostrar.</summary>
    public static string Describe(UpdateCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The null check is also needed for a result built directly with UpdateAvailable and no
        // info.
        if (!result.HasNews || result.Available is null)
        {
            return string.Empty;
        }

        var version = result.Available.Version;

        return result.Available.Mandatory
            ? $"Hay una actualización importante: {version}."
            : $"Hay una versión nueva: {version}.";
    }

    private static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Example: " v1.4.2 " parses as 1.4.2. A bare "2" fails, because Version.TryParse needs at
        // least major.minor.
        return Version.TryParse(text.Trim().TrimStart('v', 'V'), out version!);
    }

    /// <summary>
    ///     Muestra el número tal cual se escribe en las versiones publicadas: sin segmentos que no se
    ///     usan, así que «1.0.0.0» se lee «1.0.0».
    /// </summary>
    public static string Display(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);

        return version.Build < 0
            ? string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}")
            : string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{version.Build}");
    }
}
