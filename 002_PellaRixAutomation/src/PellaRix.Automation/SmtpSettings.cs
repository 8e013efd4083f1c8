using System.Text.Json;

using PellaRix.Platform;

namespace PellaRix.Automation;

/// <summary>Configuración del servidor SMTP para envíos automáticos. Inmutable; la persistencia es explícita.</summary>
public sealed record SmtpSettings(
    string Host = "",
    int Port = 587,
    SmtpSecurity Security = SmtpSecurity.StartTls,
    string User = "",
    string From = "",
    string FromName = "Dravonix MySQL Studio",
    string To = "",
    int TimeoutSeconds = 30)
{
    /// <summary>Clave JSON de Preferencias.</summary>
    public const string PreferenceKey = "correo.smtp";

    /// <summary>Clave del almacén seguro para la contraseña SMTP (bucket principal).</summary>
    public static string SecretKey { get; } = SecretKeys.SmtpPassword("principal");

    /// <summary>Valores iniciales.</summary>
    public static SmtpSettings Empty { get; } = new();

    /// <summary>Hay suficiente como para intentar un envío.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host) &&
        !string.IsNullOrWhiteSpace(From) &&
        !string.IsNullOrWhiteSpace(To);

    /// <summary>Destinatarios separados por punto y coma o coma, trimmed. Puede quedar vacío.</summary>
    public IEnumerable<string> Recipients =>
        To.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Todas las reglas de validación en una sola pasada — el consumidor decide cuándo mostrarlas.</summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(Host)) errors.Add("Falta el servidor SMTP.");
        if (Port is < 1 or > 65535) errors.Add("El puerto del servidor SMTP no es válido.");
        if (string.IsNullOrWhiteSpace(From)) errors.Add("Falta la dirección del remitente.");
        // Recipients splits To on ';' or ',' and drops blank entries, so a To such as " ; , "
        // passes IsConfigured but still fails here.
        if (!Recipients.Any()) errors.Add("Falta al menos un destinatario.");
        return errors;
    }

    /// <summary>Carga desde Preferencias; devuelve <see cref="Empty"/> si la clave no existe o no parsea.</summary>
    public static SmtpSettings Load(IPreferenceStore preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        var raw = preferences.Read(PreferenceKey);
        // A null or blank value counts as absent and returns Empty before parsing, because
        // deserializing an empty string would throw.
        if (string.IsNullOrWhiteSpace(raw)) return Empty;
        try
        {
            // The stored JSON literal null deserializes to null, which also falls back to Empty.
            return JsonSerializer.Deserialize<SmtpSettings>(raw, SmtpJson.Default.SmtpSettings) ?? Empty;
        }
        catch (JsonException)
        {
            // Only malformed JSON is swallowed; any other exception still reaches the caller.
            return Empty;
        }
    }

    /// <summary>Persiste en Preferencias bajo <see cref="PreferenceKey"/>.</summary>
    public void Save(IPreferenceStore preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // The record has no password, so none is written here; it belongs under SecretKey.
        preferences.Write(PreferenceKey, JsonSerializer.Serialize(this, SmtpJson.Default.SmtpSettings));
    }
}
