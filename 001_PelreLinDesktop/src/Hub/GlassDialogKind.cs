/*
 * Three dialog kinds, Info, Confirm and Warning, with implicit values 0 to 2.
 */
namespace PelreLin.Desktop.Hub;

public enum GlassDialogKind
{
    Info,
    Confirm,
    Warning,
}
