/*
 * Two helpers shared by the hub services. Notify delivers a Changed event on a captured
 * SynchronizationContext. JsonFile reads and writes whole objects as JSON under the roaming
 * application-data folder.
 */
using System.Text.Json;

namespace PelreLin.Desktop.Services;

/// <summary>Raises a service's Changed event on the context it was created on (the UI thread).</summary>
internal static class Notify
{
    public static void Raise(SynchronizationContext? context, Action? handler)
    {
        if (handler == null)
            return;
        // Runs inline when there is no context or the caller is already on it. Otherwise Post
        // queues the call and returns without waiting.
        if (context == null || context == SynchronizationContext.Current)
            handler();
        else
            context.Post(_ => handler(), null);
    }
}

/// <summary>The JSON files the hub services keep in %AppData%\PelreLin; failures are logged, not thrown.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string PathOf(string fileName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelreLin", fileName);

    /// <summary>
    /// A missing file, a null deserialization or a read error all yield new T(); only read errors
    /// are logged.
    /// </summary>
    public static T Load<T>(string path, LoggingService log) where T : new()
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOpts) ?? new T();
        }
        catch (Exception ex)
        {
            log.Warn($"{Path.GetFileName(path)} unreadable: {ex.Message}");
        }
        return new T();
    }

    public static void Save<T>(string path, T value, LoggingService log)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Overwrites the file directly, replacing the whole previous content.
            File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOpts));
        }
        catch (Exception ex)
        {
            log.Error($"{Path.GetFileName(path)} save failed: {ex.Message}");
        }
    }
}
