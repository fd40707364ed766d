/*
 * Dock edges with explicit values: None is 0, and the four edges are 1 to 4.
 */
namespace PelreLin.Desktop.Orb;

public enum OrbDockEdge
{
    None = 0,
    Left = 1,
    Right = 2,
    Top = 3,
    Bottom = 4,
}
