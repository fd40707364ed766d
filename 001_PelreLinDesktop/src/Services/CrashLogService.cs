/*
 * Writes one text crash report per exception into the local app-data PelreLin\crashes folder,
 * which the constructor creates up front, and logs the written file path.
 */
using System.IO;

namespace PelreLin.Desktop.Services;

public sealed class CrashLogService
{
    private readonly string _crashDir;
    private readonly LoggingService _log;

    public CrashLogService(LoggingService log)
    {
        _log = log;
        _crashDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelreLin",
            "crashes");
        Directory.CreateDirectory(_crashDir);
    }

    public string CrashDirectory => _crashDir;

    public string Write(Exception ex, string source)
    {
        // The report holds the local time, the source tag, the version from UpdateCheckService and
        // ex.ToString(), which includes inner exceptions and the stack trace; the path is returned
        // to the caller.
        var file = Path.Combine(_crashDir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
        var text = new System.Text.StringBuilder();
        text.AppendLine($"Time: {DateTime.Now:O}");
        text.AppendLine($"Source: {source}");
        text.AppendLine($"Version: {UpdateCheckService.GetCurrentVersion()}");
        text.AppendLine(ex.ToString());
        File.WriteAllText(file, text.ToString());
        _log.Error("Crash written: " + file);
        return file;
    }
}
