using System.Windows.Threading;
using NAudio.Dsp;
using NAudio.Wave;

namespace PelreLin.Desktop.Services;

/// <summary>
/// What the PC plays (WASAPI loopback), turned into 8 band levels, low to high, 0..1 with automatic
/// gain, delivered to every subscriber on the UI thread. Capture runs from the first subscriber to
/// the last.
/// </summary>
public static class MusicBeatService
{
    public const int BandCount = 8;
    private const int FftSize = 2048;
    private const int FftPower = 11;
    private static readonly double[] BandEdgesHz = [20, 60, 150, 400, 1000, 2500, 5000, 10000, 20000];

    private static readonly List<Action<float[]>> Subscribers = [];
    private static readonly object Gate = new();
    private static readonly float[] Window = new float[FftSize];
    private static int _windowFill;
    private static int _sampleRate = 48000;
    private static float[]? _pendingRaw;
    private static readonly float[] Levels = new float[BandCount];
    private static float _peak;
    private static WasapiLoopbackCapture? _capture;
    private static DispatcherTimer? _timer;

    public static void Subscribe(Action<float[]> onLevels)
    {
        if (Subscribers.Contains(onLevels))
            return;
        Subscribers.Add(onLevels);
        if (Subscribers.Count == 1)
            Start();
    }

    public static void Unsubscribe(Action<float[]> onLevels)
    {
        if (!Subscribers.Remove(onLevels) || Subscribers.Count > 0)
            return;
        Stop();
    }

    private static void Start()
    {
        Array.Clear(Levels);
        _peak = 0;
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => Deliver();
        _timer.Start();
        try
        {
            _capture = new WasapiLoopbackCapture();
            _sampleRate = _capture.WaveFormat.SampleRate;
            _capture.DataAvailable += OnData;
            _capture.StartRecording();
        }
        catch
        {
            // No playback device: the levels simply stay at rest.
            _capture?.Dispose();
            _capture = null;
        }
    }

    private static void Stop()
    {
        _timer?.Stop();
        _timer = null;
        var capture = _capture;
        _capture = null;
        if (capture == null)
            return;
        capture.DataAvailable -= OnData;
        try { capture.StopRecording(); } catch { /* already stopped */ }
        capture.Dispose();
    }

    /// <summary>Capture thread: mixes to mono, keeps the newest FFT window, computes raw bands.</summary>
    private static void OnData(object? sender, WaveInEventArgs e)
    {
        if (sender is not WasapiLoopbackCapture capture)
            return;
        var format = capture.WaveFormat;
        var channels = Math.Max(1, format.Channels);
        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat || format.BitsPerSample == 32;
        var bytesPerSample = format.BitsPerSample / 8;
        var frameBytes = bytesPerSample * channels;
        if (frameBytes <= 0)
            return;
        for (var offset = 0; offset + frameBytes <= e.BytesRecorded; offset += frameBytes)
        {
            float sum = 0;
            for (var c = 0; c < channels; c++)
            {
                var at = offset + c * bytesPerSample;
                sum += isFloat
                    ? BitConverter.ToSingle(e.Buffer, at)
                    : BitConverter.ToInt16(e.Buffer, at) / 32768f;
            }
            Window[_windowFill++] = sum / channels;
            if (_windowFill == FftSize)
            {
                var raw = ComputeBands(Window, _sampleRate);
                lock (Gate) _pendingRaw = raw;
                // Half overlap keeps the frame rate up.
                Array.Copy(Window, FftSize / 2, Window, 0, FftSize / 2);
                _windowFill = FftSize / 2;
            }
        }
    }

    private static void Deliver()
    {
        float[]? raw;
        lock (Gate)
        {
            raw = _pendingRaw;
            _pendingRaw = null;
        }
        Step(Levels, raw, ref _peak);
        foreach (var subscriber in Subscribers.ToArray())
            subscriber((float[])Levels.Clone());
    }

    /// <summary>
    /// Magnitude per band (mean over the FFT bins in the band's frequency range, so a narrow bass
    /// band weighs as much as a wide treble one) of a mono frame whose length is a power of two.
    /// </summary>
    internal static float[] ComputeBands(float[] mono, int sampleRate)
    {
        var n = mono.Length;
        var m = (int)Math.Round(Math.Log2(n));
        var data = new Complex[n];
        for (var i = 0; i < n; i++)
        {
            data[i].X = (float)(mono[i] * FastFourierTransform.HannWindow(i, n));
            data[i].Y = 0;
        }
        FastFourierTransform.FFT(true, m, data);

        var bands = new float[BandCount];
        var bins = new int[BandCount];
        var binHz = sampleRate / (double)n;
        for (var bin = 1; bin < n / 2; bin++)
        {
            var hz = bin * binHz;
            var band = Array.FindIndex(BandEdgesHz, 1, edge => hz < edge) - 1;
            if (band < 0 || band >= BandCount)
                continue;
            bands[band] += MathF.Sqrt(data[bin].X * data[bin].X + data[bin].Y * data[bin].Y);
            bins[band]++;
        }
        for (var band = 0; band < BandCount; band++)
            bands[band] /= Math.Max(1, bins[band]);
        return bands;
    }

    /// <summary>
    /// One delivery step: raw bands scaled by a slowly falling running peak (automatic gain), rising
    /// at once and falling smoothly. No new frame (silence) lets every level fall towards 0.
    /// </summary>
    internal static void Step(float[] levels, float[]? raw, ref float peak)
    {
        peak *= 0.995f;
        if (raw != null)
        {
            foreach (var v in raw)
                peak = Math.Max(peak, v);
        }
        for (var i = 0; i < levels.Length; i++)
        {
            var target = raw == null || peak < 1e-4f ? 0f : Math.Clamp(raw[i] / peak, 0f, 1f);
            levels[i] = target >= levels[i] ? target : levels[i] * 0.82f + target * 0.18f;
            if (levels[i] < 0.002f)
                levels[i] = 0;
        }
    }
}
