/*
 * Plain data holder for update metadata: version, channel, download location, notes,
 * silent-install arguments and release time. Defaults are non-null: schema 1, channel "stable",
 * and empty strings elsewhere.
 */
namespace PelreLin.Desktop.Services;

/// <summary>与官网 /version.json 严格一一对应的更新清单。安装包 = PelreLin 原装 Setup.exe，零重打包。</summary>
public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public string DownloadUrl { get; set; } = "";
    public string Notes { get; set; } = "";
    public string SilentArgs { get; set; } = "";
    public string ReleasedAt { get; set; } = "";
}
