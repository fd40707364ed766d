using System.Text.Json;

namespace PelreLin.Desktop.Services;

/// <summary>
/// Loads and saves <see cref="AppConfig"/> as JSON at %AppData%\PelreLin\config.json.
/// </summary>
public sealed class ConfigService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly LoggingService _log;
    private readonly string _path;

    public ConfigService(LoggingService log)
    {
        _log = log;
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelreLin",
            "config.json");
    }

    /// <summary>The saved config, or defaults when the file is missing or unreadable.</summary>
    public AppConfig Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path), JsonOpts) ?? new AppConfig();
            _log.Warn($"Config not found, using defaults: {_path}");
        }
        catch (Exception ex)
        {
            _log.Warn($"Config unreadable, using defaults: {ex.Message}");
        }
        return new AppConfig();
    }

    /// <summary>Writes a temporary file and moves it over the config; failures are logged.</summary>
    public void Save(AppConfig config)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(config, JsonOpts));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            _log.Error($"Config save failed: {ex.Message}");
        }
    }
}
