namespace PelreLin.Desktop.Services;

/// <summary>
/// The user's settings, saved as %AppData%\PelreLin\config.json by <see cref="ConfigService"/>.
/// </summary>
public sealed class AppConfig
{
    public bool StartWithWindows { get; set; }
    public bool BallVisible { get; set; } = true;
    public double BallOpacity { get; set; } = 1.0;
    public string BallTheme { get; set; } = "default";
    public string BallFlag { get; set; } = "cn";
    public bool FlagSyncWallpaper { get; set; } = true;

    public bool NetTailEnabled { get; set; } = true;
    public bool HotkeyEnabled { get; set; } = true;
    public bool ReleaseOnClick { get; set; }
    public bool ReleaseOnDoubleClick { get; set; } = true;
    public bool ReleaseOnLongPress { get; set; }
    public bool DeepReleaseEnabled { get; set; }
    public bool SpeedIncludeUpload { get; set; }
    public bool HideOnFullscreen { get; set; } = true;
    public bool MousePassthrough { get; set; }
    public bool ShowPowerCost { get; set; }
    public double ElectricityYuanPerKwh { get; set; } = 0.6;
    public bool MusicReactiveBars { get; set; }
    public double MusicBeatHeightScale { get; set; } = 1.0;
    public double MusicBeatSensitivity { get; set; } = 1.0;

    public string HubTheme { get; set; } = "dark";
    public string HubTab { get; set; } = "overview";
    public double HubOpacity { get; set; } = 0.85;
    public string? HubSkin { get; set; } = "default";
    public string? HubSkinCustomAccent { get; set; }
    public string? HubAvatarPath { get; set; }

    public bool DesktopOrganizeWithOrb { get; set; }
    public bool DesktopShellOrganizeMenu { get; set; }
    public bool DesktopFenceGuideDismissed { get; set; }
    public double FenceOpacity { get; set; } = 0.85;

    public bool TempsPinned { get; set; }
    public double? TempsPinX { get; set; }
    public double? TempsPinY { get; set; }

    public bool CaptureHideOrbOnCapture { get; set; } = true;
    public bool CaptureHideOrbOnRecord { get; set; } = true;
    public bool CaptureSystemAudio { get; set; } = true;
    public bool CaptureMicrophone { get; set; }
    public string CaptureRecordFormat { get; set; } = "mp4";
    public string CaptureVideoCodec { get; set; } = "h264";
    public int CaptureBitrateMbps { get; set; } = 8;
    public int CaptureRecordFps { get; set; } = 30;
}
