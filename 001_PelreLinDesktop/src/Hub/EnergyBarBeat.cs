/*
 * Attached properties that turn a changing Strength value into visual outputs. Each write to
 * Strength runs OnStrengthChanged, which updates per-element state and writes FillOpacity,
 * GlowOpacity, GlowBlur, WaveAmplitude and the two tremble values. State is kept in a
 * ConditionalWeakTable keyed by the element, so it needs no registration. Reset and Rest put every
 * written output back to its rest value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// 用 spectral flux（前后帧差分）检测节拍，
/// 在 strength 进来时驱动两段式攻击释放包络：
///   - 能量在涨 + 近期 flux 高 → 更"陡"的上攻
///   - 能量在落 + 近期 flux 高 → 更"快"的回落
///   - 包络越高 → fill / glow / wave 越强
/// </summary>
public static class EnergyBarBeat
{
    /// <summary>
    /// Strength is the input; only its change callback computes the other properties. Equal writes
    /// raise no callback, so the envelope moves only while the value keeps changing.
    /// </summary>
    public static readonly DependencyProperty StrengthProperty =
        DependencyProperty.RegisterAttached(
            "Strength", typeof(double), typeof(EnergyBarBeat),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender,
                OnStrengthChanged));

    /// <summary>
    /// Defaults to 1.0, the same value Rest writes, so an element at rest is fully opaque.
    /// </summary>
    public static readonly DependencyProperty FillOpacityProperty =
        DependencyProperty.RegisterAttached(
            "FillOpacity", typeof(double), typeof(EnergyBarBeat),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GlowOpacityProperty =
        DependencyProperty.RegisterAttached(
            "GlowOpacity", typeof(double), typeof(EnergyBarBeat),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GlowBlurProperty =
        DependencyProperty.RegisterAttached(
            "GlowBlur", typeof(double), typeof(EnergyBarBeat),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty WaveAmplitudeProperty =
        DependencyProperty.RegisterAttached(
            "WaveAmplitude", typeof(double), typeof(EnergyBarBeat),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty WavePhaseProperty =
        DependencyProperty.RegisterAttached(
            "WavePhase", typeof(double), typeof(EnergyBarBeat),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrembleXProperty =
        DependencyProperty.RegisterAttached(
            "TrembleX", typeof(double), typeof(EnergyBarBeat),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrembleYProperty =
        DependencyProperty.RegisterAttached(
            "TrembleY", typeof(double), typeof(EnergyBarBeat),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Envelope is the smoothed level shown, LastRaw is the previous clamped strength, and Flux is
    /// the smoothed size of frame-to-frame change.
    /// </summary>
    private sealed class BeatState
    {
        public double Envelope;
        public double LastRaw;
        public double Flux;
        public double Climax;
    }

    /// <summary>
    /// A weak-keyed table: the state does not keep the element alive, and GetOrCreateValue creates
    /// zeroed state on first use.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, BeatState> States = new();

    public static double GetStrength(DependencyObject obj) => (double)obj.GetValue(StrengthProperty);
    public static void SetStrength(DependencyObject obj, double value) => obj.SetValue(StrengthProperty, value);

    public static double GetFillOpacity(DependencyObject obj) => (double)obj.GetValue(FillOpacityProperty);
    public static void SetFillOpacity(DependencyObject obj, double value) => obj.SetValue(FillOpacityProperty, value);

    public static double GetGlowOpacity(DependencyObject obj) => (double)obj.GetValue(GlowOpacityProperty);
    public static void SetGlowOpacity(DependencyObject obj, double value) => obj.SetValue(GlowOpacityProperty, value);

    public static double GetGlowBlur(DependencyObject obj) => (double)obj.GetValue(GlowBlurProperty);
    public static void SetGlowBlur(DependencyObject obj, double value) => obj.SetValue(GlowBlurProperty, value);

    public static double GetWaveAmplitude(DependencyObject obj) => (double)obj.GetValue(WaveAmplitudeProperty);
    public static void SetWaveAmplitude(DependencyObject obj, double value) => obj.SetValue(WaveAmplitudeProperty, value);

    public static double GetWavePhase(DependencyObject obj) => (double)obj.GetValue(WavePhaseProperty);
    public static void SetWavePhase(DependencyObject obj, double value) => obj.SetValue(WavePhaseProperty, value);

    public static double GetTrembleX(DependencyObject obj) => (double)obj.GetValue(TrembleXProperty);
    public static void SetTrembleX(DependencyObject obj, double value) => obj.SetValue(TrembleXProperty, value);

    public static double GetTrembleY(DependencyObject obj) => (double)obj.GetValue(TrembleYProperty);
    public static void SetTrembleY(DependencyObject obj, double value) => obj.SetValue(TrembleYProperty, value);

    /// <summary>
    /// An explicit stop: strength 0 and every output back at rest at once, since the envelope
    /// only moves while Strength keeps changing.
    /// </summary>
    public static void Reset(DependencyObject d)
    {
        // If Strength was non-zero, this write runs one envelope step, which may set outputs; the
        // lines that follow then clear the state and override those outputs.
        SetStrength(d, 0);
        var state = States.GetOrCreateValue(d);
        state.LastRaw = 0;
        state.Flux = 0;
        Rest(d, state);
    }

    private static void Rest(DependencyObject d, BeatState state)
    {
        state.Envelope = 0;
        state.Climax = 0;
        SetFillOpacity(d, 1.0);
        SetGlowOpacity(d, 0.0);
        SetGlowBlur(d, 0);
        SetWaveAmplitude(d, 0);
        SetTrembleX(d, 0);
        SetTrembleY(d, 0);
    }

    private static void OnStrengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Input outside 0..1 is clamped, so 1.5 is treated as 1.
        var raw = Math.Clamp((double)e.NewValue, 0.0, 1.0);
        var state = States.GetOrCreateValue(d);

        // 1. spectral-flux proxy：当前能量与上一帧能量的绝对差
        var flux = Math.Abs(raw - state.LastRaw);
        state.LastRaw = raw;
        // 指数平滑，避免单帧闪烁。
        state.Flux = state.Flux + (flux - state.Flux) * 0.18;
        var beat = Math.Clamp(state.Flux * 3.2, 0, 1);

        // 2. 自适应包络：beat 越强 → 上攻、回落越快；
        //    静音时保持 0.14 / 0.08 的慢速（保持呼吸感）。
        var riseAlpha = 0.14 + 0.18 * beat;   // 静音 0.14（慢）; 强 beat 0.32（快）
        var fallAlpha = 0.08 + 0.12 * beat;   // 静音 0.08（慢）; 强 beat 0.20（快）
        // Rise is used only while raw is above the envelope. With beat 0.288, riseAlpha is about
        // 0.192, so an envelope at 0 facing raw 0.5 moves to about 0.096.
        var alpha = raw > state.Envelope ? riseAlpha : fallAlpha;
        state.Envelope += (raw - state.Envelope) * alpha;

        var shown = state.Envelope;
        // A level below 0.01 snaps every output to rest, so the decay ends at exact zero.
        if (shown < 0.01)
        {
            Rest(d, state);
            return;
        }

        // 3. 按 beat 动态调整幂曲线：beat 越强指数越低。
        var expBase = 0.72 - 0.18 * beat;
        var powered = Math.Clamp(Math.Pow(shown, expBase), 0, 1);

        // fill opacity / wave 取幂曲线
        SetFillOpacity(d, 0.82 + 0.18 * powered);
        SetWaveAmplitude(d, powered);

        // 包络越强 → glow 越深、blur 越大
        SetGlowOpacity(d, 0.10 + 0.58 * powered);
        SetGlowBlur(d, 3.0 + 12.0 * powered);

        // Climax and both tremble outputs are zeroed on every step, so this path always leaves
        // them at 0.
        state.Climax = 0;
        SetTrembleX(d, 0);
        SetTrembleY(d, 0);
    }
}
