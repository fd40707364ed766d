using System.Windows;
using PelreLin.Desktop.Hub;

namespace PelreLin.Desktop.Fences;

/// <summary>The right-click menu of a fence's title bar, themed like the hub.</summary>
public partial class FenceChromeMenuWindow : Window
{
    public FenceChromeMenuWindow()
    {
        InitializeComponent();
        GlassMenu.Attach(this);
    }

    public void ShowFor(Point anchorDip, bool light, HubSkinTheme.Skin accent, Action onRename, Action onSync, Action onEmpty, Action onClose)
    {
        GlassMenu.Show(this, Card, ItemsHost, anchorDip,
        [
            ("重命名", onRename, false),
            ("同步此分区", onSync, false),
            ("清空分区", onEmpty, false),
            ("关闭分区", onClose, true),
        ], light, accent.Accent);
    }
}
