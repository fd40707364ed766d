/*
 * Keeps a per-path open count and a list of pinned paths, saves both to a JSON file in the user's
 * application data folder, and builds a ranked list from them. Each public member takes one lock
 * around the in-memory model, and every change rewrites the whole file at once. Paths are
 * normalized through ShellDesktopItems and compared without regard to case. GetFrequentPaths first
 * drops paths that no longer exist, then returns pins followed by the most-opened entries. Load
 * and save swallow every exception, so an unreadable or corrupt file gives an empty model.
 */
using System.Text.Json;

namespace PelreLin.Desktop.Services;

/// <summary>
/// Tracks launch frequency of opened items — auto-ranked MRU plus manual pins.
/// </summary>
public sealed class AppUsageStore
{
    /// <summary>
    /// Its property names set the JSON shape, so renaming them orphans counts already saved.
    /// </summary>
    private sealed class UsageEntry
    {
        public string Path { get; set; } = "";
        public int OpenCount { get; set; }
        public DateTime LastUsedUtc { get; set; }
    }

    private sealed class UsageModel
    {
        public List<UsageEntry> Entries { get; set; } = new();
        public List<string> Pinned { get; set; } = new();
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly object _gate = new();
    /// <summary>
    /// PruneMissingUnlocked swaps in new lists, so read and write this only while holding _gate.
    /// </summary>
    private UsageModel _model;

    public AppUsageStore()
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelreLin");
        Directory.CreateDirectory(appData);
        _filePath = Path.Combine(appData, "app-usage.json");
        _model = Load();
    }

    public void RecordOpen(string path)
    {
        // Paths that cannot be normalized or do not exist are never recorded.
        if (!ShellDesktopItems.TryNormalize(path, out path) || !ShellDesktopItems.Exists(path))
            return;

        lock (_gate)
        {
            var entry = _model.Entries.FirstOrDefault(e =>
                string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                entry = new UsageEntry { Path = path };
                _model.Entries.Add(entry);
            }

            // Math.Max makes a negative count loaded from the file restart at 1.
            entry.OpenCount = Math.Max(0, entry.OpenCount) + 1;
            entry.LastUsedUtc = DateTime.UtcNow;
            // Saving inside the lock keeps concurrent writes to the file in order.
            SaveUnlocked();
        }
    }

    public void Pin(string path)
    {
        if (!TryNormalize(path, out path))
            return;

        lock (_gate)
        {
            // An existing pin in any letter case makes this a no-op, with no save.
            if (_model.Pinned.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                return;
            _model.Pinned.Add(path);
            SaveUnlocked();
        }
    }

    public void Unpin(string path)
    {
        if (!TryNormalize(path, out path))
            return;

        lock (_gate)
        {
            // RemoveAll drops every case variant, and the file is rewritten only if something was
            // removed.
            if (_model.Pinned.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) > 0)
                SaveUnlocked();
        }
    }

    public bool IsPinned(string path)
    {
        if (!TryNormalize(path, out path))
            return false;

        lock (_gate)
            return _model.Pinned.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<string> GetFrequentPaths(int maxAuto = 12, int maxTotal = 20)
    {
        lock (_gate)
        {
            // Pruning changes only memory; the file keeps missing paths until the next save.
            PruneMissingUnlocked();

            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Pins come first, in insertion order, and are not capped, so 25 pins with maxTotal 20
            // return all 25 and no ranked entries.
            foreach (var p in _model.Pinned)
            {
                if (seen.Add(p) && Exists(p))
                    result.Add(p);
            }

            var autoCount = 0;
            // Higher counts rank first, and ties go to the most recent open.
            foreach (var e in _model.Entries
                         .Where(e => Exists(e.Path) && e.OpenCount > 0)
                         .OrderByDescending(e => e.OpenCount)
                         .ThenByDescending(e => e.LastUsedUtc)
                         .Select(e => e.Path))
            {
                // maxTotal includes pins: with 15 pins, maxTotal 20 and maxAuto 12, at most 5
                // ranked entries are added.
                if (result.Count >= maxTotal)
                    break;
                if (autoCount >= maxAuto)
                    break;
                // A path that is already pinned is skipped and does not count toward maxAuto.
                if (seen.Add(e))
                {
                    result.Add(e);
                    autoCount++;
                }
            }

            return result;
        }
    }

    public int TrackedCount
    {
        // This count does not prune first, unlike GetFrequentPaths.
        get { lock (_gate) return _model.Entries.Count(e => e.OpenCount > 0 && Exists(e.Path)); }
    }

    private void PruneMissingUnlocked()
    {
        _model.Pinned = _model.Pinned
            .Where(Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Entries for the same path in different letter case collapse to the one with the highest
        // count, keeping that entry's LastUsedUtc.
        _model.Entries = _model.Entries
            .Where(e => Exists(e.Path))
            .GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.OpenCount).First())
            .ToList();
    }

    private UsageModel Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return new UsageModel();
            var json = File.ReadAllText(_filePath);
            // A file holding JSON null deserializes to null, which falls back to an empty model.
            return JsonSerializer.Deserialize<UsageModel>(json, JsonOptions) ?? new UsageModel();
        }
        catch
        {
            return new UsageModel();
        }
    }

    private void SaveUnlocked()
    {
        try
        {
            var json = JsonSerializer.Serialize(_model, JsonOptions);
            // A failed write is ignored, so memory stays ahead of the file until a later save
            // succeeds.
            File.WriteAllText(_filePath, json);
        }
        catch
        {
        }
    }

    private static bool TryNormalize(string? path, out string full)
        => ShellDesktopItems.TryNormalize(path, out full);

    private static bool Exists(string path) => ShellDesktopItems.Exists(path);
}
