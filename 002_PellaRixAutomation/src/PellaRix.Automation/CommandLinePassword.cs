using PellaRix.Platform;
using System.Text;

namespace PellaRix.Automation;

/// <summary>Protección de contraseñas pasadas por línea de comandos.</summary>
/// <remarks>
/// Una contraseña argv es visible en la línea de comandos del proceso, en listados de
/// procesos y suele acabar en logs. Este helper ofrece un protector reversible cuyo
/// resultado es reutilizable: define el prefijo '!' y elige el protector
/// (<see cref="DpapiSecretProtector"/> / <see cref="AesSecretProtector"/>) a partir de
/// la carpeta de datos de la aplicación.
/// </remarks>
public static class CommandLinePassword
{
    /// <summary>Prefijo que marca un valor cifrado por <see cref="Encrypt"/>.
    /// El carácter es ASCII imprimible poco habitual como prefijo de una contraseña.</summary>
    public const char EncryptedPrefix = '!';

    /// <summary>Cifra una contraseña en el almacenamiento reutilizable del propio binario.</summary>
    /// <remarks>
    /// En Windows el protector habitual es DPAPI (sólo el mismo usuario de Windows vuelve a
    /// leerla); en Unix es AES con una llave guardada en la carpeta de datos. El resultado es
    /// la cadena que el binario sabe revertir con <see cref="Decrypt"/>.
    /// </remarks>
    public static string Encrypt(ISecretProtector protector, string password)
    {
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentNullException.ThrowIfNull(password);
        byte[] bytes = protector.Protect(Encoding.UTF8.GetBytes(password));
        // Example: 32 protected bytes become 44 Base64 characters, so the result is 45 characters
        // long with the prefix.
        return EncryptedPrefix + Convert.ToBase64String(bytes);
    }

    /// <summary>Devuelve la contraseña original a partir de un valor con o sin cifrar.</summary>
    /// <remarks>
    /// Si <paramref name="value"/> no arranca por <see cref="EncryptedPrefix"/> se supone
    /// ya en texto plano y se devuelve tal cual. Si arranca pero no se puede
    /// descifrar (cadena manipulada, llave distinta) devuelve <c>null</c>: el consumidor
    /// debe tratar ese caso como credencial inválida y no como contraseña vacía.
    /// </remarks>
    public static string? Decrypt(ISecretProtector protector, string? value)
    {
        ArgumentNullException.ThrowIfNull(protector);
        // Null and empty come back unchanged, so an empty password stays empty and is not confused
        // with a decryption failure.
        if (string.IsNullOrEmpty(value))
            return value;
        if (value[0] != EncryptedPrefix)
            return value; // texto plano: contraseña sin cifrar
        string body = value.Substring(1);
        // A lone "!" is treated as an unreadable encrypted value, not as a plain password "!".
        if (body.Length == 0)
            return null;
        byte[]? cipher;
        // Bad Base64 gives null like a wrong key, so callers handle one failure case.
        try { cipher = Convert.FromBase64String(body); }
        catch (FormatException) { return null; }
        byte[]? plain = protector.Unprotect(cipher);
        // A null from Unprotect means the key could not decrypt the value.
        return plain == null ? null : Encoding.UTF8.GetString(plain);
    }

    public static bool IsEncrypted(string? value)
        => !string.IsNullOrEmpty(value) && value[0] == EncryptedPrefix;

    /// <summary>Elige el protector adecuado para la plataforma y el directorio de datos.</summary>
    /// <remarks>
    /// Windows: <see cref="DpapiSecretProtector"/> ignora la carpeta. Unix: AES con la llave
    /// en <c>&lt;DataFolder&gt;/secretos.llave</c>; si el fichero de llave se pierde,
    /// lo cifrado deja de leerse.
    /// </remarks>
    public static ISecretProtector ProtectorFor(IAppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // On Windows the data folder plays no part; only the Unix branch depends on the key file.
        if (OperatingSystem.IsWindows())
            return new DpapiSecretProtector();
        return new AesSecretProtector(Path.Combine(paths.DataFolder, "secretos.llave"));
    }
}
