namespace PelreLin.Desktop.Services;

public sealed class CodexAccount
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Email { get; set; } = "";
    public string? Note { get; set; }
}

public sealed class CodexPoolSettings
{
    public bool Connected { get; set; }
    public List<CodexAccount> Accounts { get; set; } = [];
    public int ProxyPort { get; set; } = 8317;
    public string StatusText { get; set; } = "未连接";
    public string? ActiveAccountId { get; set; }
}
