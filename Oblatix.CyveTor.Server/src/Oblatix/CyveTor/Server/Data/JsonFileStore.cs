using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Server.Data;

/// <summary>
/// The data folder: one JSON file per store, each read and written whole under one lock.
/// </summary>
public class JsonFileStore
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _lock = new();

    public JsonFileStore(string directory)
    {
        Directory = System.IO.Directory.CreateDirectory(directory).FullName;
    }

    public string Directory { get; }

    public T Read<T>(string name) where T : new()
    {
        lock (_lock)
            return ReadFile<T>(name);
    }

    public void Write<T>(string name, T value)
    {
        lock (_lock)
            WriteFile(name, value);
    }

    /// <summary>
    /// Reads the store, lets the change work on it and writes it back, with no other access in
    /// between.
    /// </summary>
    public TResult Update<T, TResult>(string name, Func<T, TResult> change) where T : new()
    {
        lock (_lock)
        {
            var value = ReadFile<T>(name);
            var result = change(value);
            WriteFile(name, value);
            return result;
        }
    }

    private string GetPath(string name) => Path.Combine(Directory, name + ".json");

    private T ReadFile<T>(string name) where T : new()
    {
        var path = GetPath(name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T() : new T();
    }

    private void WriteFile<T>(string name, T value)
    {
        var path = GetPath(name);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Options));
        File.Move(path + ".tmp", path, true);
    }
}
