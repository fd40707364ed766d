/*
 * WPF user control whose constructor builds its layout from the XAML markup.
 */
using System.Windows.Controls;

namespace PelreLin.Desktop.Hub;

public partial class RegPanel : UserControl
{
    public RegPanel() => InitializeComponent();
}
