using System.Text;
using System.Text.Json;

namespace PellaRix.Platform;

/// <summary>Almacén de secretos: contraseñas de conexiones y del correo.</summary>
public interface ISecretStore
{
    /// <summary>El secreto, o <c>null</c> si no hay o no se puede descifrar.</summary>
    string? Read(string key);

    void Write(string key, string value);

    void Delete(string key);
}

/// <summary>Las claves con las que se guardan los secretos.</summary>
public static class SecretKeys
{
    /// <summary>Contraseña de la conexión guardada <paramref name="connectionId"/>.</summary>
    public static string DatabasePassword(string connectionId) => "conexion." + connectionId;

    /// <summary>Contraseña del servidor SMTP de <paramref name="bucket"/>.</summary>
    public static string SmtpPassword(string bucket) => "smtp." + bucket;
}

/// <summary>
/// Secretos en <c>secretos.json</c> de la carpeta de datos: un objeto JSON clave → valor, cada valor cifrado
/// con el protector de la plataforma y escrito como <c>!</c> + Base64, la misma forma que imprime
/// <c>encrypt-password</c>.
/// </summary>
public sealed class FileSecretStore(string file, ISecretProtector protector) : ISecretStore
{
    private const char EncryptedPrefix = '!';
    private readonly Lock _gate = new();

    /// <summary>El almacén de la carpeta de datos con DPAPI en Windows y AES (<c>secretos.llave</c>) en el resto.</summary>
    public static FileSecretStore ForCurrentPlatform(IAppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ISecretProtector protector = OperatingSystem.IsWindows()
            ? new DpapiSecretProtector()
            : new AesSecretProtector(Path.Combine(paths.DataFolder, "secretos.llave"));
        return new FileSecretStore(Path.Combine(paths.DataFolder, "secretos.json"), protector);
    }

    public string? Read(string key)
    {
        lock (_gate)
        {
            if (!Load().TryGetValue(key, out var value) || value.Length < 2 || value[0] != EncryptedPrefix)
            {
                return null;
            }

            try
            {
                return protector.Unprotect(Convert.FromBase64String(value[1..])) is { } plain ? Encoding.UTF8.GetString(plain) : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    public void Write(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
            var all = Load();
            all[key] = EncryptedPrefix + Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(value)));
            Save(all);
        }
    }

    public void Delete(string key)
    {
        lock (_gate)
        {
            var all = Load();
            if (all.Remove(key))
            {
                Save(all);
            }
        }
    }

    private Dictionary<string, string> Load() =>
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? [] : [];

    private void Save(Dictionary<string, string> all) =>
        File.WriteAllText(file, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
}
