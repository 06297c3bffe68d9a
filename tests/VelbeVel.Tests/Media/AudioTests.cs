/*
 * Renders project audio through AudioMixer and measures the interleaved stereo output: Peak takes
 * the largest left-channel magnitude in a time window, and Hz counts upward zero crossings per
 * second. Each test builds a project from the TestMedia helpers, creates a mixer, awaits every
 * task from Prepare, and only then renders. Mix renders consecutive blocks, so one call acts as
 * continuous playback, while separate calls with a time gap act as a jump.
 */
using VelbeVel.Core;
using VelbeVel.Media;
using static VelbeVel.Tests.Media.TestMedia;

namespace VelbeVel.Tests.Media;

public class AudioTests
{
    /// <summary>
    /// The mixer's output rate. Every time-to-frame conversion here uses it.
    /// </summary>
    const int R = AudioMixer.Rate;

    /// <summary>
    /// Renders [fromUs, toUs) in chunks of at most 4096 frames. Each chunk starts at the time that
    /// follows the previous one, so the chunks join without gaps.
    /// </summary>
    static float[] Mix(AudioMixer m, long fromUs, long toUs)
    {
        var frames = (int)((toUs - fromUs) * R / S);
        var outp = new float[frames * 2];
        for (int f = 0; f < frames; f += 4096)
        {
            // The last chunk is shorter when the frame count is not a multiple of 4096.
            var n = Math.Min(4096, frames - f); var buf = new float[n * 2];
            m.Render(fromUs + f * S / R, n, buf);
            buf.CopyTo(outp, f * 2);
        }
        return outp;
    }

    // spicka lavego kanala v useku [a, b) sekund
    static double Peak(float[] x, double a, double b) =>
        Enumerable.Range((int)(a * R), (int)((b - a) * R)).Max(i => Math.Abs(x[i * 2]));

    /// <summary>
    /// Counts left samples that are not negative while the left sample one frame earlier was
    /// negative, then divides by the window length in seconds. The range starts one frame in so
    /// that an earlier frame exists.
    /// </summary>
    static double Hz(float[] x, double a, double b) =>
        Enumerable.Range((int)(a * R) + 1, (int)((b - a) * R) - 1).Count(i => x[i * 2 - 2] < 0 && x[i * 2] >= 0) / (b - a);

    [Fact]
    public async Task MixAppliesVolumeDuckingFadesAndReverb()
    {
        var p = NewProject();
        var tone = await Add(p, Tone);   // 440 Hz, spicka 0,2
        var a = p.Track("audio").Clips;
        var loud = Clip(tone, 0, S, "audio"); loud.Volume = 2;
        var fade = Clip(tone, S, S, "audio"); fade.FadeInUs = 500_000;
        var wet = Clip(tone, 2 * S, 1_500_000, "audio"); wet.Reverb = 0.8;   // zdroj konci po 1 s, dalej len dozvuk
        var duck = Clip(tone, 0, 500_000, "audio"); duck.Volume = 0; duck.Ducking = true;
        a.AddRange([loud, fade, wet, duck]);
        using var m = new AudioMixer(p);
        // All decoding tasks must finish before Render is called.
        await Task.WhenAll(m.Prepare());
        var x = Mix(m, 0, 3_700_000);
        // The loud clip runs 0 to 1 s at volume 2, so the 0.2 peak doubles to about 0.4.
        Assert.InRange(Peak(x, 0.7, 0.8), 0.39, 0.41);            // hlasitost 2
        // The ducking clip is silent itself, yet during its first 0.5 s the loud clip drops to 0.3
        // of its level: 0.4 × 0.3 = 0.12.
        Assert.InRange(Peak(x, 0.22, 0.28), 0.11, 0.13);          // stisene na 0,3 pocas ducking klipu
        // The fade clip starts at 1 s with a 0.5 s ramp, so its level is still low 50 to 100 ms
        // in.
        Assert.InRange(Peak(x, 1.05, 1.1), 0.015, 0.045);         // nabeh
        Assert.InRange(Peak(x, 1.6, 1.7), 0.19, 0.21);
        Assert.InRange(Peak(x, 3.05, 3.2), 0.005, 0.2);           // dozvuk po skonceni zdroja
        // The wet clip ends at 3.5 s, and nothing may follow it.
        Assert.Equal(0, Peak(x, 3.6, 3.69));                      // po konci klipu (a jeho bloku) ticho
    }

    [Fact]
    public async Task SpeedKeepsPitchOnlyWithPreservePitch()
    {
        var p = NewProject();
        var tone = await Add(p, Tone);
        // At speed 1.5 the 1 s source plays in about 0.67 s, so the window from 0.72 s on must be
        // near silent.
        var c = Clip(tone, 0, S, "audio"); c.Speed = 1.5;   // 1 s zdroja zaznie za 0,67 s
        p.Track("audio").Clips.Add(c);
        // With pitch preservation the tone stays at 440 Hz. Without it the tone rises by the speed
        // factor, 440 × 1.5 = 660 Hz.
        foreach (var (keep, hz) in new[] { (true, 440), (false, 660) })
        {
            AudioMixer.PreservePitch = keep;
            using var m = new AudioMixer(p);
            await Task.WhenAll(m.Prepare());
            var x = Mix(m, 0, S);
            Assert.InRange(Hz(x, 0.1, 0.6), hz - 8, hz + 8);
            Assert.True(Peak(x, 0.1, 0.6) > 0.1);
            Assert.True(Peak(x, 0.72, 0.95) < 0.01);
        }
        // PreservePitch is a static setting, so it is set back to true for the rest of the tests
        // in the process.
        AudioMixer.PreservePitch = true;
    }

    [Fact]
    public async Task SpeedKeepsPitchOnFilesFirstUse()
    {
        for (int i = 0; i < 6; i++)   // kazda kopia je nova v cache: Prepare dekoduje tempo 1 aj 1,5 naraz
        {
            var p = NewProject();
            var copy = Temp($"first-use-{Guid.NewGuid():N}.wav");
            File.Copy(Tone, copy);
            var c = Clip(await Add(p, copy), 0, S, "audio"); c.Speed = 1.5;
            p.Track("audio").Clips.Add(c);
            using var m = new AudioMixer(p);
            await Task.WhenAll(m.Prepare());
            // With pitch kept, 440 ± 8 Hz is expected even on the first use of each file.
            Assert.InRange(Hz(Mix(m, 0, S), 0.1, 0.6), 432, 448);
        }
    }

    [Fact]
    public async Task ReverbTailCarriesOnOnlyInContinuousPlayback()
    {
        var p = NewProject();
        var tone = await Add(p, Tone);
        var c = Clip(tone, 0, 2 * S, "audio"); c.Reverb = 0.5;
        p.Track("audio").Clips.Add(c);
        async Task<AudioMixer> New() { var m = new AudioMixer(p); await Task.WhenAll(m.Prepare()); return m; }
        using var fresh = await New();
        using var played = await New();
        // A fresh mixer's first render of 0.8 to 0.9 s has no earlier reverb in it.
        var clean = Mix(fresh, 800_000, 900_000);
        Mix(played, 300_000, 500_000);
        // The played mixer last rendered up to 0.5 s, so starting at 0.8 s is a jump, and the
        // output must match the fresh render exactly.
        Assert.Equal(clean, Mix(played, 800_000, 900_000));        // skok: dozvuk sa zmaze
        Mix(played, 700_000, 800_000);
        // Rendering 0.7 to 0.8 s first makes the next block contiguous, so the reverb tail carries
        // in and the output differs.
        Assert.NotEqual(clean, Mix(played, 800_000, 900_000));     // plynule: dozvuk pokracuje
    }
}
