/*
 * Checks how MusicBeatService splits a pure sine into bands and smooths the resulting levels.
 */
using PelreLin.Desktop.Services;
using Xunit;

namespace PelreLin.Tests;

public class MusicBeatTests
{
    /// <summary>
    /// 2048 samples of a 0.5-amplitude sine at the given frequency and a 48 kHz sample rate.
    /// </summary>
    private static float[] Sine(double hz, int rate = 48000, int n = 2048)
        => Enumerable.Range(0, n).Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

    [Fact]
    public void Bands_PutATone_InItsBand()
    {
        var raw = MusicBeatService.ComputeBands(Sine(100), 48000);
        Assert.Equal(MusicBeatService.BandCount, raw.Length);
        // A 100 Hz tone is strongest in band 1.
        Assert.Equal(1, Array.IndexOf(raw, raw.Max()));
    }

    [Fact]
    public void Levels_AreGainNormalised_AndFallToZeroInSilence()
    {
        var levels = new float[MusicBeatService.BandCount];
        float peak = 0;
        // peak is passed by reference, so the gain it holds carries from one Step to the next.
        MusicBeatService.Step(levels, MusicBeatService.ComputeBands(Sine(100), 48000), ref peak);
        Assert.Equal(1f, levels[1]);
        Assert.All(levels, v => Assert.InRange(v, 0f, 1f));

        // A null frame acts as silence: one step leaves band 1 partly decayed, and after 60 more
        // every level is exactly zero.
        MusicBeatService.Step(levels, null, ref peak);
        Assert.InRange(levels[1], 0.01f, 0.99f);
        for (var i = 0; i < 60; i++)
            MusicBeatService.Step(levels, null, ref peak);
        Assert.All(levels, v => Assert.Equal(0f, v));
    }
}
