using System.Windows;
using System.Windows.Media;
using PelreLin.Desktop.Hub;

namespace PelreLin.Desktop.Fences;

/// <summary>The right-click menu of a fence icon (or of the selected icons).</summary>
public partial class FenceIconMenuWindow : Window
{
    public FenceIconMenuWindow()
    {
        InitializeComponent();
        GlassMenu.Attach(this);
    }

    public void ShowFor(Point anchorDip, Action onOpen, Action onReveal, Action onCopyPath, Action onRemove, Action onDelete,
        string removeLabel, string deleteLabel, bool batch)
    {
        var items = new List<(string, Action, bool)>();
        if (!batch)
        {
            items.Add(("打开", onOpen, false));
            items.Add(("在资源管理器中显示", onReveal, false));
        }
        items.Add(("复制路径", onCopyPath, false));
        items.Add((removeLabel, onRemove, false));
        items.Add((deleteLabel, onDelete, true));
        GlassMenu.Show(this, Card, ItemsHost, anchorDip, items, light: false, Color.FromRgb(0x38, 0xBD, 0xF8));
    }
}
