using System.Text.Json;

namespace PellaRix.Platform;

/// <summary>Preferencias del usuario: textos por clave.</summary>
public interface IPreferenceStore
{
    /// <summary>El valor, o <c>null</c> si no hay.</summary>
    string? Read(string key);

    void Write(string key, string value);
}

/// <summary>Preferencias en <c>preferencias.json</c> de la carpeta de datos: un objeto JSON clave → texto.</summary>
public sealed class PreferenceStore(IAppPaths paths) : IPreferenceStore
{
    private readonly string _file = Path.Combine(paths.DataFolder, "preferencias.json");

    public string? Read(string key) => Load().GetValueOrDefault(key);

    public void Write(string key, string value)
    {
        var all = Load();
        all[key] = value;
        File.WriteAllText(_file, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
    }

    private Dictionary<string, string> Load() =>
        File.Exists(_file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)) ?? [] : [];
}
