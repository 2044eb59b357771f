/*
 * Reads and writes small JSON files with web naming and enums written as names; a missing or
 * unreadable file reads as a fresh default object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalriTo.Core.Persistence;

internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static T Read<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new T();
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        // The temp file is written first and then moved over the target, so the old content stays
        // whole if writing fails midway.
        File.Move(temp, path, overwrite: true);
    }
}
