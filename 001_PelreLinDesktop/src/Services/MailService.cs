namespace PelreLin.Desktop.Services;

/// <summary>The mail module's service; the module is not released yet, so it holds only the log.</summary>
public class MailService
{
    private readonly LoggingService _log;

    public MailService(LoggingService log)
    {
        _log = log;
    }
}
