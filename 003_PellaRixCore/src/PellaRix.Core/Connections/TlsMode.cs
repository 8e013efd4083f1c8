namespace PellaRix.Core.Connections;

//--------------------------------------------------------------------------------------------------

/// <summary>
/// Modo de cifrado de la conexión.
/// </summary>
public enum TlsMode
{
    /// <summary>Sin cifrado.</summary>
    None,

    /// <summary>Cifra si el servidor lo ofrece, sin exigirlo.</summary>
    Preferred,

    /// <summary>Exige cifrado, sin verificar el certificado.</summary>
    Required,

    /// <summary>Exige cifrado y verifica contra la autoridad certificadora.</summary>
    VerifyCa,

    /// <summary>Exige cifrado, verifica la autoridad y el nombre de la máquina.</summary>
    VerifyFull,
}
