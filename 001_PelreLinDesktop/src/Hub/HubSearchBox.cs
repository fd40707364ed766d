using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelreLin.Desktop.Hub;

/// <summary>A TextBox with the hub's search look: a magnifier, and a hint while it is empty.</summary>
public sealed class HubSearchBox : TextBox
{
    public HubSearchBox()
    {
        SetResourceReference(ForegroundProperty, "HubFgStrong");
        SetResourceReference(BackgroundProperty, "HubInputBg");
        SetResourceReference(BorderBrushProperty, "HubCardBorder");
        SetResourceReference(CaretBrushProperty, "HubFgStrong");
        BorderThickness = new Thickness(1);
        FontSize = 12;
        Template = BuildTemplate();
    }

    private static ControlTemplate BuildTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));

        var grid = new FrameworkElementFactory(typeof(Grid));
        border.AppendChild(grid);

        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetValue(TextBlock.TextProperty, "\uE721");
        glyph.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 12.0);
        glyph.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "HubFgMuted");
        grid.AppendChild(glyph);

        var hint = new FrameworkElementFactory(typeof(TextBlock));
        hint.SetValue(TextBlock.TextProperty, "搜索模块");
        hint.SetValue(FrameworkElement.MarginProperty, new Thickness(30, 0, 0, 0));
        hint.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        hint.SetValue(UIElement.IsHitTestVisibleProperty, false);
        hint.SetResourceReference(TextBlock.ForegroundProperty, "HubFgMuted");
        hint.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(Text))
        {
            RelativeSource = RelativeSource.TemplatedParent,
            Converter = new EmptyToVisible(),
        });
        grid.AppendChild(hint);

        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(FrameworkElement.MarginProperty, new Thickness(26, 6, 8, 6));
        host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(host);

        return new ControlTemplate(typeof(TextBox)) { VisualTree = border };
    }

    private sealed class EmptyToVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
