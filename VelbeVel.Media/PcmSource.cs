/*
 * Decodes an audio file once through an FFmpeg process into a raw 16-bit little-endian stereo 48
 * kHz cache file. For a tempo other than 1 it stretches that file with SoundTouch into a second
 * cache file, then memory-maps the result for random reads. Decoding runs on a pool task started
 * by the constructor. Ready and Frames are set only at the end, so Sample yields silence until
 * then and after any failure. Cache files are written under a .tmp name and moved into place, and
 * an existing non-empty file is reused.
 */
using System.Globalization;
using System.IO.MemoryMappedFiles;

namespace VelbeVel.Media;

/// PCM decoded once at 48kHz stereo 16-bit, memory-mapped.
/// Speed!=1 → offline SoundTouch high-quality stretch (pitch preserved; cached)
public sealed class PcmSource : IDisposable
{
    public const int Rate = 48000;
    public const int Channels = 2;
    MemoryMappedFile? _mmf;
    MemoryMappedViewAccessor? _view;
    readonly Task _decode;
    // One decode per cache file at a time: AudioMixer.Prepare starts tempo 1 and the stretched one of the same file together
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> DecodeLocks = new();
    public string Path { get; }
    public double Tempo { get; }
    public bool Ready { get; private set; }
    public long Frames { get; private set; }
    /// <summary>
    /// WhenReady also completes when decoding fails, since Decode catches everything, so callers
    /// must check Ready.
    /// </summary>
    public PcmSource(string path, double tempo = 1) { Path=path; Tempo=tempo; _decode = Task.Run(Decode); }
    public Task WhenReady => _decode;
    /// <summary>
    /// Converts s16le to floats scaled by 1/32768 and feeds SoundTouch chunk by chunk. Output is
    /// drained after every put, and Flush plus a final Drain recover the samples still buffered.
    /// </summary>
    static void Stretch(string src, string dst, double tempo)
    {
        var st = new SoundTouch.SoundTouchProcessor { SampleRate=Rate, Channels=Channels, Tempo=tempo };
        st.SetSetting(SoundTouch.SettingId.UseQuickSeek, 0);
        st.SetSetting(SoundTouch.SettingId.UseAntiAliasFilter, 1);
        using var fin = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1<<16);
        using var fout = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 1<<16);
        var outF = new float[1<<14];
        var outBytes = new byte[outF.Length*2];
        void Drain()
        {
            int m;
            // Counts are in frames: up to 8192 frames per call, m frames giving m·2 floats.
            while ((m = st.ReceiveSamples(outF.AsSpan(), outF.Length/2)) > 0)
            {
                int n = m*2;
                for (int i=0;i<n;i++)
                {
                    // Samples are clamped and split little-endian, e.g. -1 → -32767 = 0x8001 →
                    // bytes 0x01, 0x80.
                    int v = (int)Math.Round(Math.Clamp(outF[i],-1f,1f)*32767f);
                    outBytes[i*2]=(byte)v; outBytes[i*2+1]=(byte)(v>>8);
                }
                fout.Write(outBytes, 0, n*2);
            }
        }
        var inBytes = new byte[1<<14];
        var inF = new float[inBytes.Length/2];
        int rd;
        while ((rd = fin.Read(inBytes,0,inBytes.Length))>0)
        {
            // 4 bytes per stereo frame, so a full 16384-byte read is 4096 frames.
            int frames = rd/4;
            for (int i=0;i<frames*2;i++) inF[i] = (short)(inBytes[i*2]|inBytes[i*2+1]<<8)/32768f;
            st.PutSamples(inF.AsSpan(), frames);
            Drain();
        }
        st.Flush();
        Drain();
    }

    void Decode()
    {
        try
        {
            if (FFmpeg.Path == null || !File.Exists(Path)) { Ready=false; return; }
            Directory.CreateDirectory(Core.ProjectStore.CacheDir);
            var raw = System.IO.Path.Combine(Core.ProjectStore.CacheDir, FFmpeg.CacheKey(Path)+".pcm");
            lock (DecodeLocks.GetOrAdd(raw, _ => new object()))
            if (!File.Exists(raw) || new FileInfo(raw).Length==0)
            {
                var tmp = raw+".tmp";
                var psi = new System.Diagnostics.ProcessStartInfo(FFmpeg.Path)
                { UseShellExecute=false, CreateNoWindow=true, RedirectStandardError=true };
                // -vn and -sn drop video and subtitle streams; -ac, -ar and -f s16le produce
                // headerless PCM in this class's layout.
                foreach (var a in new[] { "-hide_banner", "-v", "error", "-nostdin", "-y", "-i", Path, "-vn", "-sn",
                    "-ac", Channels.ToString(CultureInfo.InvariantCulture), "-ar", Rate.ToString(CultureInfo.InvariantCulture), "-f", "s16le", tmp })
                    psi.ArgumentList.Add(a);
                // Stderr is read to the end before WaitForExit so a full pipe cannot stall the
                // process.
                using (var p = System.Diagnostics.Process.Start(psi)!) { p.StandardError.ReadToEnd(); p.WaitForExit();
                    if (p.ExitCode != 0 || !File.Exists(tmp)) { Ready=false; return; }
                    File.Move(tmp, raw, overwrite:true); }
            }
            // Скорость!=1 — предрасчёт time-stretch (тон сохраняется), кэш
            if (Math.Abs(Tempo-1.0) > 0.000001) {
                // Stretched copies get a suffix like "_t1.35.pcm", matching AudioMixer's tempo
                // keys.
                var cached = System.IO.Path.Combine(Core.ProjectStore.CacheDir,
                    FFmpeg.CacheKey(Path)+"_t"+Tempo.ToString("0.###", CultureInfo.InvariantCulture)+".pcm");
                if (!File.Exists(cached) || new FileInfo(cached).Length==0) {
                    var tmp = cached+".tmp"; Stretch(raw, tmp, Tempo); File.Move(tmp, cached, overwrite:true); }
                raw = cached;
            }
            long len = new FileInfo(raw).Length;
            // Fewer than 4 bytes holds no whole frame.
            if (len < 4) { Ready=false; return; }
            _mmf = MemoryMappedFile.CreateFromFile(raw, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            _view = _mmf.CreateViewAccessor(0, len, MemoryMappedFileAccess.Read);
            // One second of audio is 192000 bytes, giving 48000 frames.
            Frames = len/(Channels*2); // 16-bit stereo
            Ready = true;
        }
        catch { Ready = false; }
    }
    /// Stereo сэмпл (l,r) в кадре frame; 0,0 вне диапазона
    public (float l,float r) Sample(long frame)
    {
        // Reads past either end return silence, so source positions beyond the file mix as zero.
        if (!Ready || frame < 0 || frame >= Frames) return (0,0);
        long off = frame*4;
        float l = _view!.ReadInt16(off)/32768f, r = _view.ReadInt16(off+2)/32768f;
        return (l,r);
    }
    /// Дробный сэмпл — линейная интерполяция между соседними кадрами
    public (float l,float r) SampleAt(double frame)
    {
        // Frame 10.25 yields 0.75·s10 + 0.25·s11; at the last frame the right neighbour is silent.
        long i0 = (long)Math.Floor(frame); float f = (float)(frame - i0);
        var a = Sample(i0); var b = Sample(i0+1);
        return (a.l+(b.l-a.l)*f, a.r+(b.r-a.r)*f);
    }
    // A decode still running maps the file after this call, so the release waits for it.
    public void Dispose() => _decode.ContinueWith(_ => { _view?.Dispose(); _mmf?.Dispose(); }, TaskContinuationOptions.ExecuteSynchronously);
}
