namespace PelreLin.Desktop.Orb;

/// <summary>Single source of truth for orb window + tail dimensions.</summary>
public static class OrbLayout
{
    /// <summary>
    /// Transparent margin around BoardRoot ink on all sides of the shell
    /// for shadow, halo, and edge-melt gradients.
    /// </summary>
    public const double RipplePad = 30;

    /// <summary>BoardRoot dimensions (ink area) before ripple padding.</summary>
    public const double ContentWidth  = 140;
    /// <summary>
    /// Top padding plus the disc, so 48 + 68 = 116. C# constants may refer to constants declared
    /// further down, so this ordering compiles.
    /// </summary>
    public const double ContentHeight = TopPadding + DiscSize;

    /// <summary>Window dimensions — BoardRoot + ripple padding on every side.</summary>
    public const double WindowWidth  = ContentWidth  + RipplePad * 2;
    /// <summary>
    /// With 30 px of padding on each side, the window is 140 + 60 = 200 wide and 116 + 60 = 176
    /// tall.
    /// </summary>
    public const double WindowHeight = ContentHeight + RipplePad * 2;

    /// <summary>
    /// Changing the disc size moves ContentHeight, the window size and both disc-center pairs
    /// together.
    /// </summary>
    public const double DiscSize      = 68;
    public const double DiscFaceSize  = 60;
    public const double TailWidth     = 98;
    public const double TailHeight    = 52;
    public const double TailLeading   = 36;

    public const double TopPadding    = 48;

    /// <summary>Absolute Left/Top within the window.</summary>
    public static double DiscCenterX => RipplePad + DiscSize / 2.0;
    /// <summary>
    /// Ripple padding plus top padding plus half the disc gives 30 + 48 + 34 = 112, which is the
    /// content-relative 82 shifted by RipplePad.
    /// </summary>
    public static double DiscCenterY => RipplePad + TopPadding + DiscSize / 2.0;

    /// <summary>
    /// Disc-center position relative to the <i>content</i> box (BoardRoot ink),
    /// not the window. <c>StatesOrb</c>, <c>OrbThinking</c>, <c>OrbTriangle</c>,
    /// and <c>LightSavingControl</c> all live inside BoardRoot and use this
    /// coord system for their local art; absolute window coords would put
    /// them 30 px too far down/right once BoardRoot sits inside the ripple
    /// padding. Subtract <see cref="RipplePad"/> from the absolute disc-center
    /// when positioning anything inside BoardRoot.
    /// </summary>
    public static double ContentDiscCenterX => DiscSize / 2.0;                 // 34
    public static double ContentDiscCenterY => TopPadding + DiscSize / 2.0;    // 82

    public const double SnapDistance  = 2;
    /// <summary>
    /// 34 equals half of DiscSize, so a snapped orb shows exactly half its disc.
    /// </summary>
    public const double PeekVisible   = 34;    // how many px of the icon remain on-screen when snapped

    /// <summary>
    /// Hover-peek UX. When cursor enters a snapped window, the window animates
    /// from "icon mostly off-screen" to "icon fully visible" for a visual peek.
    /// After hover leaves, wait <see cref="PeekLeaveDelayMs"/> without re-entering
    /// before retracting.
    /// </summary>
    public const int PeekLeaveDelayMs = 320;
    /// <summary>
    /// The 320 ms leave delay is longer than this 160 ms animation, so a brief exit never cancels a
    /// peek mid-slide.
    /// </summary>
    public const int PeekAnimMs = 160;

    /// <summary>
    /// Invisible WPF window used exclusively for hover detection. Shown when the
    /// main window is faded to near-zero; it occupies the screen strip where the
    /// icon peeks out, so MouseEnter fires reliably regardless of WebView2's
    /// native HWND intercepting mouse messages over the main window's area.
    /// </summary>
    public const double PeekWindowThickness = 98;
    public const double PeekWindowWidth = 128;
}
