using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// The popup behaviour the fence menus and the tray menu share: glass rows, placement at an anchor
/// inside the work area, hiding on Deactivated and Esc, and running an item's action after hiding.
/// </summary>
internal static class GlassMenu
{
    public static void Attach(Window menu)
    {
        menu.Deactivated += (_, _) => menu.Hide();
        menu.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { menu.Hide(); e.Handled = true; }
        };
    }

    /// <summary>Fills the menu and shows it at <paramref name="anchorDip"/>, kept inside the monitor's work area.</summary>
    public static void Show(Window menu, Border card, StackPanel host, Point anchorDip,
        IEnumerable<(string Text, Action Action, bool Danger)> items, bool light, Color accent)
    {
        card.Background = Brush(light ? "#F5F8FAFC" : "#F21C1C20");
        card.BorderBrush = Brush(light ? "#1A0F172A" : "#33FFFFFF");
        host.Children.Clear();
        foreach (var (text, action, danger) in items)
            host.Children.Add(Row(menu, text, action, danger, light, accent));

        menu.Left = anchorDip.X;
        menu.Top = anchorDip.Y;
        menu.Show();
        menu.UpdateLayout();
        var area = GlassChrome.WorkAreaOf(menu);
        menu.Left = Math.Max(area.Left, Math.Min(anchorDip.X, area.Right - menu.ActualWidth));
        menu.Top = Math.Max(area.Top, Math.Min(anchorDip.Y, area.Bottom - menu.ActualHeight));
        menu.Activate();
    }

    private static Button Row(Window menu, string text, Action action, bool danger, bool light, Color accent)
    {
        var hover = new SolidColorBrush(Color.FromArgb(0x2E, accent.R, accent.G, accent.B));
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.PaddingProperty, new Thickness(12, 7, 16, 7));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Bd"));
        template.Triggers.Add(trigger);

        var button = new Button
        {
            Content = text,
            Template = template,
            FontSize = 13,
            MinWidth = 150,
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Foreground = Brush(danger ? "#EF4444" : light ? "#0F172A" : "#F4F4F5"),
        };
        button.Click += (_, _) =>
        {
            menu.Hide();
            action();
        };
        return button;
    }

    private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
