// Stand-in for Easy Save 3 (ES3), not Easy Save itself: a small working replacement that keeps
// keyed values in a JSON file at the path given.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

public static class ES3
{
    private static Dictionary<string, JsonElement> Read(string filePath)
    {
        return File.Exists(filePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(filePath))
            : new Dictionary<string, JsonElement>();
    }

    public static bool KeyExists(string key, string filePath) { return Read(filePath).ContainsKey(key); }

    public static T Load<T>(string key, string filePath)
    {
        if (!Read(filePath).TryGetValue(key, out JsonElement value)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in " + filePath);
        return value.Deserialize<T>();
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, JsonElement> values = Read(filePath);
        values[key] = JsonSerializer.SerializeToElement(value);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        File.WriteAllText(filePath, JsonSerializer.Serialize(values));
    }
}
