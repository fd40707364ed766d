/*
 * Persists the fence layout as indented JSON in fences.json under the roaming app-data PelreLin
 * folder. Load never throws: a missing file, a JSON null, or any read or parse error returns a
 * fresh FenceLayoutModel, and errors are logged as warnings. Save lets write failures reach its
 * caller.
 */
using System.IO;
using System.Text.Json;

namespace PelreLin.Desktop.Services;

/// <summary>围栏布局持久化。</summary>
public sealed class FenceLayoutModel
{
    /// <summary>
    /// A fresh model leaves Preset, EnabledGroups and Fences null and FencesVisible false, so code
    /// that uses Load must allow for null lists.
    /// </summary>
    public string Preset { get; set; }
    public bool FencesVisible { get; set; }
    public List<string> EnabledGroups { get; set; }
    public List<FenceRectModel> Fences { get; set; }
}

public sealed class FenceRectModel
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "apps";
    public string Title { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// The initializers supply defaults for fences whose saved JSON lacks a field. For example, a
    /// fence with no saved size comes back as a 280 by 320 pinned fence.
    /// </summary>
    public double Width { get; set; } = 280;
    public double Height { get; set; } = 320;
    public bool Pinned { get; set; } = true;
    public bool Collapsed { get; set; }
    public List<string> ItemPaths { get; set; } = new();
}

public sealed class FenceLayoutStore
{
    /// <summary>
    /// No case-insensitive matching is set, so property names on load must keep the PascalCase that
    /// Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    private readonly LoggingService _log;

    public FenceLayoutStore(LoggingService log)
    {
        _log = log;
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelreLin");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "fences.json");
    }

    public string FilePath => _filePath;

    public FenceLayoutModel Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return new FenceLayoutModel();
            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<FenceLayoutModel>(json, JsonOptions) ?? new FenceLayoutModel();
        }
        catch (Exception ex)
        {
            _log.Warn("Fence layout load failed: " + ex.Message);
            return new FenceLayoutModel();
        }
    }

    public void Save(FenceLayoutModel model)
    {
        var json = JsonSerializer.Serialize(model, JsonOptions);
        File.WriteAllText(_filePath, json);
        _log.Info("Fence layout saved: " + _filePath);
    }
}
