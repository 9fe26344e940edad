using System.Text.Json;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.TranslationServices;

/// <summary>
/// The translations shipped with the server: one JSON file of keys and texts per language,
/// named by its culture code. The server's own texts are English; a missing key stays the key.
/// </summary>
public class TranslationService(string translationsFolder) : ITranslation
{
    private const string DefaultLanguage = "en";

    private readonly Lazy<Dictionary<string, string>> _texts = new(() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(translationsFolder, DefaultLanguage + ".json")))!);

    public string[] GetLanguages()
    {
        return Directory.GetFiles(translationsFolder, "*.json").Select(Path.GetFileNameWithoutExtension).Order().ToArray()!;
    }

    public string Translate(string key)
    {
        return _texts.Value.GetValueOrDefault(key, key);
    }
}
