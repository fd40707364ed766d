namespace PelreLin.Desktop.Services;

/// <summary>One OpenAI-compatible gateway, with the results of its last test and quota refresh.</summary>
public sealed class RelayProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public bool LastTestOk { get; set; }
    public string LastTestMessage { get; set; } = "";
    /// <summary>HH:mm:ss of the last test.</summary>
    public string LastTestAt { get; set; } = "";
    public int LastModelCount { get; set; }
    public long LastLatencyMs { get; set; }
    public string QuotaAvailableText { get; set; } = "--";
    public string QuotaUsedText { get; set; } = "--";
    public string QuotaTotalText { get; set; } = "--";
    /// <summary>Remaining share, 0–100.</summary>
    public double QuotaPercent { get; set; }
    public string QuotaMessage { get; set; } = "";
    public bool QuotaOk { get; set; }
}
