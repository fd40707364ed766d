namespace PelreLin.Desktop.Services;

/// <summary>
/// Appends timestamped lines to %LocalAppData%\PelreLin\logs\pelrelin-yyyyMMdd.log. Safe to call
/// from any thread; a failed write is dropped, never thrown.
/// </summary>
public sealed class LoggingService
{
    private readonly object _gate = new();
    private readonly string _logDir;

    public LoggingService()
    {
        _logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelreLin",
            "logs");
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        // One timestamp names both the line and the day's file, so a line written at midnight
        // cannot land in the other day's file.
        var now = DateTime.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        // The lock keeps appends from several threads from interleaving or colliding on the same
        // file.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_logDir);
                File.AppendAllText(Path.Combine(_logDir, $"pelrelin-{now:yyyyMMdd}.log"), line);
            }
            catch { /* logging never throws */ }
        }
    }
}
