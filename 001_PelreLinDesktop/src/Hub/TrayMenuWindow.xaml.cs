using System.Windows;
using System.Windows.Media;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Hub;

/// <summary>The tray icon's menu: opens the hub or quits. App reuses it; it hides when it loses focus.</summary>
public partial class TrayMenuWindow : Window
{
    private bool _light;
    private Color _accent = HubSkinTheme.Resolve(null).Accent;

    public TrayMenuWindow()
    {
        InitializeComponent();
        GlassMenu.Attach(this);
    }

    public Func<AppConfig?>? ResolveConfig { get; set; }

    public event Action? OpenHubRequested;
    public event Action? QuitRequested;

    public void ApplyChrome(AppConfig? config)
    {
        _light = string.Equals(config?.HubTheme, "light", StringComparison.OrdinalIgnoreCase);
        _accent = HubSkinTheme.FromConfig(config).Accent;
    }

    /// <summary>At the cursor, kept inside the work area, topmost and activated.</summary>
    public void ShowNearCursor()
    {
        ApplyChrome(ResolveConfig?.Invoke());
        var cursor = System.Windows.Forms.Cursor.Position;
        new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        var dpi = VisualTreeHelper.GetDpi(this);
        GlassMenu.Show(this, Card, ItemsHost, new Point(cursor.X / dpi.DpiScaleX, cursor.Y / dpi.DpiScaleY),
        [
            ("打开控制中心", () => OpenHubRequested?.Invoke(), false),
            ("退出", () => QuitRequested?.Invoke(), true),
        ], _light, _accent);
    }
}
