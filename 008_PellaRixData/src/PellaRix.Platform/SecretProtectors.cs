using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace PellaRix.Platform;

/// <summary>Cifra y descifra secretos ligados a este usuario en este equipo.</summary>
public interface ISecretProtector
{
    /// <summary>Qué protección es, para decírselo al usuario.</summary>
    string Description { get; }

    byte[] Protect(byte[] plain);

    /// <summary>El texto original, o <c>null</c> si no se puede descifrar (manipulado u otra llave).</summary>
    byte[]? Unprotect(byte[] cipher);
}

/// <summary>
/// AES-256-GCM con una llave propia guardada en un fichero que solo puede leer su dueño. La llave se crea
/// la primera vez; si se pierde, lo cifrado con ella deja de leerse.
/// </summary>
public sealed class AesSecretProtector(string keyFile) : ISecretProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public string Description => $"AES-256 con la llave «{keyFile}», legible solo por esta cuenta";

    public byte[] Protect(byte[] plain)
    {
        ArgumentNullException.ThrowIfNull(plain);
        var result = new byte[NonceSize + TagSize + plain.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        return result;
    }

    public byte[]? Unprotect(byte[] cipher)
    {
        ArgumentNullException.ThrowIfNull(cipher);
        if (cipher.Length < NonceSize + TagSize)
        {
            return null;
        }

        var plain = new byte[cipher.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(Key(), TagSize);
            aes.Decrypt(cipher.AsSpan(0, NonceSize), cipher.AsSpan(NonceSize + TagSize), cipher.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private byte[] Key()
    {
        if (File.Exists(keyFile))
        {
            return File.ReadAllBytes(keyFile);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFile))!);
        var key = RandomNumberGenerator.GetBytes(32);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var stream = new FileStream(keyFile, options))
        {
            stream.Write(key);
        }

        return key;
    }
}

/// <summary>DPAPI de Windows: solo este usuario de Windows vuelve a leer lo cifrado.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    public string Description => "DPAPI de Windows, ligada a este usuario";

    public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    public byte[]? Unprotect(byte[] cipher)
    {
        try
        {
            return ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
