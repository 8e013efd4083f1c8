namespace PellaRix.Automation;

/// <summary>Cómo se cifra la conexión con el servidor SMTP.</summary>
public enum SmtpSecurity
{
    /// <summary>Sin cifrado.</summary>
    None,

    /// <summary>Conexión en claro que pasa a TLS con STARTTLS (puerto 587).</summary>
    StartTls,

    /// <summary>TLS desde el primer byte (puerto 465).</summary>
    SslOnConnect,
}
