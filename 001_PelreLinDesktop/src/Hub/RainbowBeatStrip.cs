/*
 * Animates a row of WPF Border bars inside a StackPanel as a level display driven by a float
 * array. The constructor hooks SizeChanged so Layout sizes or rebuilds the bars along with their
 * brushes and per-bar state arrays. Each ApplyLevels call then samples, blurs, envelopes and
 * slew-limits a value per bar, sets heights and opacity, repaints hues every third call and fades
 * the host. Reset zeroes the state arrays and idles the bars. Layout allocates every state array
 * with the same length as _bars.
 */
namespace PelreLin.Desktop.Hub;

/// <summary>Rainbow equalizer — bottom-aligned bars, neighbor blur, shifting hues, smooth physics.</summary>
public sealed class RainbowBeatStrip
{
    const double BarGap = 0.8;
    const double BarTargetWidth = 3.2;

    const float Attack = 0.42f;
    const float Release = 0.15f;
    const float PeakDecay = 0.88f;
    const float Gain = 1.42f;
    /// <summary>
    /// Largest change in a bar's displayed level per ApplyLevels call, before Sensitivity scaling;
    /// at Sensitivity 1 a bar rising from 0 toward 1 reaches only 0.18 after one call.
    /// </summary>
    const float MaxDeltaPerFrame = 0.18f;

    private readonly System.Windows.Controls.StackPanel _host;
    private System.Windows.Controls.Border[]? _bars;
    private System.Windows.Media.SolidColorBrush[]? _brushes;
    /// <summary>
    /// Per-bar state, indexed like _bars: _env is the attack/release envelope, _peak the decaying
    /// peak, _display the slew-limited value drawn, and _scratch and _blur hold the pre-blur and
    /// blurred samples of the current call.
    /// </summary>
    private float[]? _env;
    private float[]? _peak;
    private float[]? _display;
    private float[]? _scratch;
    private float[]? _blur;
    private double _rainbowShift;
    /// <summary>
    /// Counts ApplyLevels calls so brushes are repainted on every third one.
    /// </summary>
    private int _paintSkip;

    public float Sensitivity { get; set; } = 1.0f;

    /// <summary>
    /// Smoothed host opacity; Reset sets it to 0.22 but hides the host, which reappears as
    /// ApplyLevels eases toward its target.
    /// </summary>
    private float _hostOpacity = 0.22f;

    public RainbowBeatStrip(System.Windows.Controls.StackPanel host)
    {
        _host = host;
        _host.SizeChanged += (_, e) =>
        {
            // A width change forces a full rebuild, discarding envelope state, while a height-only
            // change just reapplies widths when the bar count is unchanged.
            if (e.WidthChanged || e.HeightChanged)
                Layout(e.WidthChanged);
        };
    }

    public void Ensure() => Layout(forceRebuild: false);

    public void Reset()
    {
        // Nothing exists to reset before the first successful Layout.
        if (_bars is null)
            return;

        if (_env is not null) Array.Clear(_env);
        if (_peak is not null) Array.Clear(_peak);
        if (_display is not null) Array.Clear(_display);

        foreach (var bar in _bars)
        {
            bar.Height = 2;
            bar.Opacity = 0.25;
        }

        _hostOpacity = 0.22f;
        _host.Opacity = 0;
    }

    public void ApplyLevels(float[] levels)
    {
        if (levels.Length == 0)
        {
            Reset();
            return;
        }

        Ensure();
        // Layout returns without allocating when the host is narrower than 8 px, so the frame is
        // skipped.
        if (_bars is null || _brushes is null || _env is null || _peak is null
            || _display is null || _scratch is null || _blur is null)
            return;

        var maxH = Math.Max(8.0, _host.ActualHeight);
        int n = _bars.Length;

        // 1) Spectrum → smooth curve (blur across neighbors)
        for (int i = 0; i < n; i++)
        {
            float raw = BeatRainbow.SampleSpectrum(levels, i, n);
            // Sensitivity is clamped, so the effective gain ranges from 0.71 to 3.55.
            float gain = Gain * Math.Clamp(Sensitivity, 0.5f, 2.5f);
            float v = Math.Clamp(raw * gain, 0f, 1f);
            // An exponent below 1 lifts quiet values: 0.25 becomes about 0.339.
            v = (float)Math.Pow(v, 0.78); // gentle dynamic range
            _scratch[i] = v;
        }

        for (int i = 0; i < n; i++)
        {
            // Edge bars reuse themselves for the missing neighbor; weights sum to 1, so a flat
            // input stays flat.
            float left = _scratch[Math.Max(0, i - 1)];
            float mid = _scratch[i];
            float right = _scratch[Math.Min(n - 1, i + 1)];
            _blur[i] = 0.18f * left + 0.64f * mid + 0.18f * right;
        }

        // 2) Attack / release envelope + peak caps
        float totalEnergy = 0f;
        for (int i = 0; i < n; i++)
        {
            float target = _blur[i];
            float e = _env[i];

            // The envelope closes 42% of the gap when rising and 15% when falling: from 0 toward 1
            // it reaches 0.42 in one call.
            if (target > e)
                e += (target - e) * Attack;
            else
                e += (target - e) * Release;

            // Snaps tiny tails to zero instead of decaying forever.
            if (e < 0.002f) e = 0f;
            _env[i] = e;

            float p = _peak[i];
            if (e > p)
                p = e;
            else
                p *= PeakDecay;
            _peak[i] = p;

            // Combine envelope with soft peak memory for musical bounce
            float blend = e * 0.82f + p * 0.18f;
            float target2 = Math.Clamp(blend, 0f, 1f);

            // Per-bar slew (limits sudden jumps)
            float d = _display[i];
            float dDelta = target2 - d;
            // Per-call step ranges from 0.153 to 0.297 across the clamped Sensitivity range.
            float maxStep = MaxDeltaPerFrame * Math.Clamp(Sensitivity, 0.85f, 1.65f);
            if (dDelta > maxStep) target2 = d + maxStep;
            else if (dDelta < -maxStep) target2 = d - maxStep;
            _display[i] = target2;

            float v = target2;
            // Tracks the loudest bar, not a sum, for hue speed and host fade.
            if (v > totalEnergy) totalEnergy = v;

            // At v=0 a bar is 2.6 px; at v=1 with a 40 px host it is 2.6+37.4*0.92, about 37 px.
            _bars[i].Height = Math.Clamp(2.6 + (v * (maxH - 2.6) * 0.92), 2.6, maxH);
            _bars[i].Opacity = 0.40 + (v * 0.55);
        }

        // The hue drifts 0.0018 per call when silent, up to 0.0098 at full level.
        _rainbowShift += 0.0018 + (totalEnergy * 0.008);

        // Repaint brushes only every few frames — they don't change
        // shape, just hue.
        if (++_paintSkip >= 3)
        {
            _paintSkip = 0;
            for (int i = 0; i < n; i++)
            {
                // Spreads t evenly from 0 at the first bar to 1 at the last.
                double t = n <= 1 ? 0d : i / (double)(n - 1);
                BeatRainbow.Paint(_brushes[i], t, _rainbowShift, 230);
            }
        }

        // Container fade: softer at idle, full when playing
        float hostTarget = totalEnergy < 0.012f ? 0.14f : 0.90f;
        // Host opacity moves 18% of the way to its target per call.
        _hostOpacity += (hostTarget - _hostOpacity) * 0.18f;
        _host.Opacity = _hostOpacity;
    }

    private void Layout(bool forceRebuild)
    {
        double width = _host.ActualWidth;
        if (width < 8) return;

        // Filled across the full container width — no inner inset, no end padding.
        int target = (int)Math.Round((width + BarGap) / (BarTargetWidth + BarGap));
        target = Math.Clamp(target, 18, 72);

        double barW = Math.Max(2, (width - BarGap * (target - 1)) / target);
        if (!forceRebuild && _bars is not null && _bars.Length == target)
        {
            foreach (var bar in _bars)
                bar.Width = barW;
            return;
        }

        // Rebuilding replaces all state arrays, so levels restart from zero.
        _host.Children.Clear();
        _bars = new System.Windows.Controls.Border[target];
        _brushes = new System.Windows.Media.SolidColorBrush[target];
        _env = new float[target];
        _peak = new float[target];
        _display = new float[target];
        _scratch = new float[target];
        _blur = new float[target];

        // Bar corners are tiny so the strip reads as placed directly on the
        // container's bottom edge.
        double r = Math.Min(2.2, barW * 0.45);
        // Only bars after the first get a left gap, so widths plus gaps equal the host width.
        for (int i = 0; i < target; i++)
        {
            double t = target <= 1 ? 0d : i / (double)(target - 1);
            var brush = BeatRainbow.CreateBrush(t, _rainbowShift, 230);
            _brushes[i] = brush;

            // Bars sit flush at the host's bottom edge so the equalizer reads
            // as element of the container, not floating above it.
            var bar = new System.Windows.Controls.Border
            {
                Width = barW,
                Height = 2,
                CornerRadius = new System.Windows.CornerRadius(r),
                Margin = new System.Windows.Thickness(i == 0 ? 0 : BarGap, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Background = brush,
                Opacity = 0.35
            };

            _bars[i] = bar;
            _host.Children.Add(bar);
        }
    }
}
