namespace PelreLin.Desktop.Services;

/// <summary>The signed-in session AccountService keeps in account.json.</summary>
public sealed class AccountSession
{
    public string AccessToken { get; set; } = "";
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public int UserId { get; set; }
    public string? ApiBaseUrl { get; set; }
}
