/*
 * Holds one mail account's settings; Id defaults to the first eight hex characters of a new GUID.
 */
using System;

namespace PelreLin.Desktop.Services;

public sealed class MailAccount
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Email { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string Password { get; set; } = "";
}
