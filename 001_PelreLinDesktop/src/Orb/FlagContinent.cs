using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using PelreLin.Core;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

namespace PelreLin.Desktop.Orb;

/// <summary>
/// Implicit numbering: Asia is zero, and inserting members shifts later ones.
/// </summary>
internal enum FlagContinent
{
    Asia,
    Europe,
    Africa,
    NorthAmerica,
    SouthAmerica,
    Oceania,
    Antarctica,
    Organization,
}
