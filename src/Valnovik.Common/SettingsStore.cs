using System.Text.Json;

namespace Valnovik.Common;

/// <summary>A product's settings, kept as JSON in the user's application-data folder.</summary>
public sealed class SettingsStore<T> where T : new()
{
    readonly string _path;

    SettingsStore(string path) => _path = path;

    public static SettingsStore<T> For(ProductInfo product) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), product.SettingsFolder, "settings.json"));

    /// <summary>The saved settings, or the defaults when there are none or they can't be read.</summary>
    public T Load()
    {
        // A file holding JSON null also gives the defaults. A missing file or folder throws an
        // IOException subclass, which is caught.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(_path)) ?? new T(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new T(); }
    }

    public void Save(T settings)
    {
        // The product folder is created on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
