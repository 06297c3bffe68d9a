/*
 * Mixes the project's audible clips into a float stereo interleaved buffer at 48 kHz, one Render
 * call per block of frames. Prepare hands back decode tasks for each audio-bearing source and,
 * with PreservePitch, for tempo-keyed stretched copies. Render reads from whichever PcmSource is
 * already ready and falls back to the unstretched one, so playback never waits on a stretch.
 * Sources are cached in _pcm by path and tempo and disposed together. Reverb state lives per clip
 * id and is reset whenever a Render call does not continue from the previous one's end.
 */
using VelbeVel.Core;

namespace VelbeVel.Media;

/// Real-time mixer: сумма аудио-клипов (кроме muted).
/// vol → ducking → fade → reverb; speed через offline time-stretch (PreservePitch) или ресемпл,
/// таймлайн остаётся 1:1. Выход: float stereo interleaved @48k.
public sealed class AudioMixer : IDisposable
{
    public const int Rate = 48000;
    public Project Project { get; set; } = null!;
    readonly Dictionary<string, PcmSource> _pcm = new(); // по пути файла (+tempo при PreservePitch)
    public static bool PreservePitch = true; // тон без изменения
    /// <summary>
    /// Speeds within 0.02 of 1 map to 1.0; others snap to 0.05 steps to limit stretched cache
    /// files, e.g. 1.37 → 27.4 → 27 → 1.35.
    /// </summary>
    public static double TempoKey(double speed) {
        if (Math.Abs(speed-1.0) < 0.02) return 1.0;
        return Math.Round(speed*20)/20; // round to 0.05 steps (cache)
    }
    /// <summary>
    /// Returns null if the path cannot be resolved or the file is missing. The key gets an
    /// invariant-culture tempo suffix such as "a.wav|1.35". The first request creates the
    /// PcmSource, which starts decoding at once, and later calls share it.
    /// </summary>
    PcmSource? Pcm(MediaSource src, double tempo = 1.0) {
        var path = ProjectStore.LocalPath(src.Uri); if (path == null || !File.Exists(path)) return null;
        var key = tempo==1.0 ? path : path+"|"+tempo.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        if (!_pcm.TryGetValue(key, out var p)) { p = new PcmSource(path, tempo); _pcm[key] = p; }
        return p;
    }
    public AudioMixer(Project p) { Project = p; }
    /// Задачи готовности всех аудио (ожидаются до старта воспроизведения)
    public IEnumerable<Task> Prepare()
    {
        // Sources are created as the sequence is enumerated, so callers must iterate it to start
        // the decodes.
        foreach (var s in Project.Sources.Values)
            if (s.HasAudio || s.Kind == "audio") { var pc = Pcm(s); if (pc != null) yield return pc.WhenReady; }
        // предстретч: при PreservePitch аудио-звучащие клипы со speed≠1 (кэш готовим заранее)
        if (PreservePitch) foreach (var (clip, _, src) in AudibleClips())
            if (TempoKey(clip.SpeedOr1) != 1.0) { var pc = Pcm(src, TempoKey(clip.SpeedOr1)); if (pc != null) yield return pc.WhenReady; }
    }
    /// <summary>
    /// Muted clips and clips with unknown sources are skipped here, but track mute is not, so
    /// Prepare also readies clips on muted tracks.
    /// </summary>
    IEnumerable<(Clip clip, Track track, MediaSource src)> AudibleClips()
    {
        foreach (var tr in Project.Tracks)
        {
            if (tr.Kind is not ("video" or "audio" or "overlay")) continue;
            foreach (var c in tr.Clips)
            {
                if (c.SourceId == null || c.IsMuted) continue;
                if (!Project.Sources.TryGetValue(c.SourceId, out var src)) continue;
                if (src.HasAudio || src.Kind=="audio") yield return (c, tr, src);
            }
        }
    }

    readonly Dictionary<string,(ReverbChannel l, ReverbChannel r)> _reverb = new();
    /// <summary>
    /// _tmp only grows; _lastToUs is the previous block's end, and MinValue means nothing has been
    /// rendered yet.
    /// </summary>
    float[] _tmp = Array.Empty<float>(); long _lastToUs = long.MinValue;
    /// Микширует frames кадров с отметки fromUs в dst (float stereo interleaved).
    public void Render(long fromUs, int frames, float[] dst)
    {
        Array.Clear(dst, 0, frames*2);
        // For 1024 frames: 1024·1e6/48000 = 21333.3, giving 21333 µs.
        long toUs = fromUs + (long)Math.Round(frames*1_000_000.0/Rate);
        // A block counts as continuous when it starts within 2 ms of the last block's end;
        // otherwise reverb tails are reset.
        bool cont = _lastToUs != long.MinValue && Math.Abs(fromUs - _lastToUs) < 2_000;
        _lastToUs = toUs;
        if (_tmp.Length < frames*2) _tmp = new float[frames*2];
        foreach (var (clip, track, src) in AudibleClips())
        {
            if (track.Muted) continue;
            // Half-open overlap test: a clip ending exactly at fromUs contributes nothing.
            if (clip.EndUs <= fromUs || clip.StartUs >= toUs) continue;
            double spd = clip.SpeedOr1;
            double tempo = (PreservePitch && Math.Abs(spd-1.0) > 1e-6) ? TempoKey(spd) : 1.0;
            var pcm = tempo!=1.0 ? Pcm(src, tempo) : null;
            // If the stretched copy is still decoding, the original is used at full speed via spd,
            // so playback proceeds with shifted pitch.
            if (pcm == null || !pcm.Ready) { pcm = Pcm(src, 1.0); tempo = 1.0; }
            if (pcm == null || !pcm.Ready) continue;
            // Speed 1.37 with tempo 1.35 gives 1.0148: the stretched file already runs 1.35×
            // faster, so reads advance 1.0148 frames per output frame.
            double catchUp = spd/tempo;      // остаток скорости после offline stretch
            double baseVol = clip.VolumeOr1;
            // Reverb: клип микшируется в _tmp, затем через ReverbChannel в dst
            double reverb = Math.Clamp(clip.Reverb ?? 0, 0, 1);
            var dstClip = reverb > 0.001 ? _tmp : dst;
            if (reverb > 0.001) Array.Clear(_tmp, 0, frames*2);
            // Gain and source position are computed once per 64-frame block, and a block is
            // skipped whole if its first frame is outside the clip, so clip edges snap to about
            // 1.33 ms.
            for (int f = 0; f < frames; f += 64)
            {
                int n = Math.Min(64, frames-f);
                long frameUs = fromUs + (long)Math.Round(f*1_000_000.0/Rate);
                if (frameUs < clip.StartUs || frameUs >= clip.EndUs) continue;
                long internalUs = frameUs - clip.StartUs;
                double g = baseVol * Editing.DuckGainAt(Project, clip.Id, frameUs);
                g *= Editing.FadeGain(clip, internalUs);
                if (g <= 0) continue;
                // clip.In is in source microseconds, and the stretched file's timeline is source
                // time divided by tempo, e.g. In=2,000,000 at tempo 2 starts at frame 48000.
                double srcFrame = tempo!=1.0
                    ? (clip.In/tempo + internalUs*catchUp) / 1e6 * Rate   // stretched pcm
                    : (clip.In + internalUs*spd) / 1e6 * Rate;            // оригинальный pcm
                for (int i = 0; i < n; i++)
                {
                    float l, r;
                    // At catchUp 1 the nearest frame is read; otherwise SampleAt interpolates
                    // fractional positions.
                    if (Math.Abs(catchUp-1) < 1e-9) { var s = pcm.Sample((long)Math.Round(srcFrame + i)); l=s.l; r=s.r; }
                    else { var s = pcm.SampleAt(srcFrame + i*catchUp); l=s.l; r=s.r; }
                    dstClip[(f+i)*2]   += (float)(l*g);
                    dstClip[(f+i)*2+1] += (float)(r*g);
                }
            }
            // Состояние reverb по клипу; сброс при разрыве воспроизведения
            if (reverb > 0.001) {
                // The first use creates the left/right pair; after a seek, stale tail energy is
                // cleared.
                if (!_reverb.TryGetValue(clip.Id, out var rv)) _reverb[clip.Id] = rv = (new ReverbChannel(Rate), new ReverbChannel(Rate));
                else if (!cont) { rv.l.Reset(); rv.r.Reset(); }
                for (int i = 0; i < frames; i++) {
                    dst[i*2]   += (float)rv.l.Process(_tmp[i*2],   reverb);
                    dst[i*2+1] += (float)rv.r.Process(_tmp[i*2+1], reverb);
                }
            }
        }
        // жесткий клиппинг
        for (int i = 0; i < frames*2; i++) { float v = dst[i]; if (v > 1f) dst[i]=1f; else if (v < -1f) dst[i]=-1f; }
    }
    /// <summary>
    /// Each PcmSource postpones its unmapping until its decode finishes.
    /// </summary>
    public void Dispose() { foreach (var p in _pcm.Values) p.Dispose(); _pcm.Clear(); }
}
