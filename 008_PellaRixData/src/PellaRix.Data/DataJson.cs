using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PellaRix.Data;

/// <summary>
/// La forma JSON de los ficheros de la carpeta de datos: con sangría, enumerados por nombre y solo las
/// propiedades que se pueden volver a leer (lo calculado no se escribe).
/// </summary>
internal static class DataJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                static info =>
                {
                    foreach (var property in info.Properties.Where(p => p.Set is null && p.AssociatedParameter is null).ToArray())
                    {
                        info.Properties.Remove(property);
                    }
                },
            },
        },
    };

    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? throw new JsonException($"«{path}» está vacío.");

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
