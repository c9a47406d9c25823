using System.Text.Json;

namespace ELTATOR.Core.Helpers;

/// <summary>Small JSON files in the data folder; a missing or unreadable file reads as a new value.</summary>
internal static class JsonFile
{
    public static T Read<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"{Path.GetFileName(path)} unreadable: {ex.Message}");
        }
        return new T();
    }

    public static void Write<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value));
}
