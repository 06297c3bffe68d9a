/*
 * Records a monitor region or a titled window to MP4. ffmpeg captures the video with gdigrab,
 * while NAudio WASAPI writes the microphone and loopback audio to temporary WAV files. Targets,
 * Cameras and Microphones list the choices that go into Options. Start launches ffmpeg, and once
 * its stderr reports the first frame it starts audio capture, so audio and video share a start
 * point. StopAsync stops the audio and sends "q" to ffmpeg. It then moves the video to OutPath, or
 * runs a second ffmpeg pass that copies the video and adds the WAV tracks as AAC.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace VelbeVel.Media;

/// <summary>
/// Nativne nahravanie pracovnej plochy: ffmpeg zachyti obraz priamo (gdigrab),
/// mikrofon (WASAPI) a system (loopback) ide cez C# a po ukonceni sa v ffmpeg
/// spoja do MP4.
/// </summary>
public sealed class ScreenRecorder : IDisposable
{
    /// <summary>
    /// Kind is "screen" or "window" as set by Targets; X, Y, W and H are desktop pixels, and Title
    /// is used only for window capture by title.
    /// </summary>
    public sealed record Target(string Name, string Kind, int X, int Y, int W, int H, string? Title = null);
    /// <summary>
    /// Read by VideoArgs, Start and StartAudio. A null Camera means no overlay and a null MicId
    /// means no microphone. OutPath needs a directory part, since Start passes
    /// Path.GetDirectoryName of it to CreateDirectory.
    /// </summary>
    public sealed class Options
    {
        public Target Target = null!;
        public int Fps = 30;
        public string? Camera;
        public string? MicId;
        public bool SystemAudio;
        public bool DrawMouse = true;
        public string OutPath = "";
    }
    private readonly Options _o;
    private Process? _ff;
    private WasapiCapture? _mic;
    private WasapiLoopbackCapture? _sys;
    private WaveFileWriter? _micW, _sysW;
    /// <summary>
    /// Temporary paths set in Start from one random stem, then read by StopAsync and Cleanup.
    /// </summary>
    private string _videoTmp = "", _micTmp = "", _sysTmp = "";
    /// <summary>
    /// Collects ffmpeg stderr lines and audio errors; it is locked because these arrive on other
    /// threads, and ffmpeg lines stop being added once it reaches 20000 characters.
    /// </summary>
    private readonly StringBuilder _log = new();
    private DateTime _startedAt;
    /// <summary>
    /// Set on the stderr reader thread and read by Elapsed from the caller's thread.
    /// </summary>
    private volatile bool _videoStarted;

    /// <summary>Najvyssia hodnota mikrofonu - na detekciu chyby pri nulovom signali.</summary>
    public float MicPeak = 0f;
    public ScreenRecorder(Options o) => _o = o;

    /// <summary>Uplynuly cas nahravania. Pocita sa od prveho ulozeneho ramca.</summary>
    public TimeSpan Elapsed => _videoStarted ? DateTime.Now - _startedAt : TimeSpan.Zero;
    /// <summary>
    /// True only while an ffmpeg process was started and has not exited.
    /// </summary>
    public bool Running => _ff is { HasExited: false };
    public string Log => _log.ToString();

    // ---------------- ciele / zariadenia ----------------

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc cb, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint h, ref MONITORINFOEX mi);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc cb, nint l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] private static extern nint GetShellWindow();
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint h, int attr, out int v, int size);
    private delegate bool MonitorEnumProc(nint h, nint hdc, ref RECT r, nint data);
    private delegate bool WindowEnumProc(nint h, nint l);
    private struct RECT { public int L; public int T; public int R; public int B; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }

    /// <summary>
    /// Lists monitors first, numbered from 1 in enumeration order, then, when windows is true,
    /// visible top-level windows; every callback returns true so enumeration continues.
    /// </summary>
    public static List<Target> Targets(bool windows = true)
    {
        var list = new List<Target>();
        int i = 0;
        EnumDisplayMonitors(0, 0, (nint h, nint _, ref RECT r, nint _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            GetMonitorInfo(h, ref info);
            // Bit 1 of dwFlags marks the primary monitor.
            bool primary = (info.dwFlags & 1) != 0;
            var rc = info.rcMonitor;
            // Example: rcMonitor L=1920, T=0, R=3840, B=1080 gives the label "Obrazovka 2 - 1920 x
            // 1080" with X=1920, W=1920, H=1080.
            list.Add(new Target($"Obrazovka {++i}{(primary ? " (hlavna)" : "")} - {rc.R - rc.L} x {rc.B - rc.T}", "screen", rc.L, rc.T, rc.R - rc.L, rc.B - rc.T));
            return true;
        }, 0);
        if (!windows) return list;
        var shell = GetShellWindow();
        EnumWindows((h, _) =>
        {
            // Skips the shell window, hidden windows and minimized windows.
            if (h == shell || !IsWindowVisible(h) || IsIconic(h)) return true;
            // Skips windows for which the DWM attribute query succeeds and returns a nonzero
            // value.
            if (DwmGetWindowAttribute(h, 14, out int cloaked, 4) == 0 && cloaked != 0) return true;
            var sb = new StringBuilder(256);
            // The 256-character buffer limits titles to 255 characters.
            GetWindowText(h, sb, 256);
            string title = sb.ToString();
            if (string.IsNullOrWhiteSpace(title) || title == "Program Manager") return true;
            GetWindowRect(h, out var r);
            // Windows narrower than 200 or shorter than 150 pixels are skipped.
            if (r.R - r.L < 200 || r.B - r.T < 150) return true;
            // Only the label is cut to 60 characters plus "..."; the full title is kept, because
            // VideoArgs passes it to gdigrab as title=.
            list.Add(new Target("Okno: " + (title.Length > 60 ? title[..60] + "..." : title), "window", r.L, r.T, r.R - r.L, r.B - r.T, title));
            return true;
        }, 0);
        return list;
    }

    /// <summary>Mena kamier (DirectShow) cez ffmpeg - ten ich aj pouzije pri zazname.</summary>
    public static List<string> Cameras()
    {
        var cams = new List<string>();
        // Without ffmpeg the list is empty.
        if (FFmpeg.Path == null) return cams;
        try
        {
            // The dummy input makes ffmpeg print its DirectShow devices to stderr, and only that
            // stream is parsed.
            var psi = new ProcessStartInfo(FFmpeg.Path!, "-hide_banner -list_devices true -f dshow -i dummy")
            { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            string err = p.StandardError.ReadToEnd();
            // Waits at most 10 seconds after stderr has been read to the end.
            p.WaitForExit(10_000);
            foreach (var line in err.Split('\n'))
                if (line.Contains("(video)"))
                {
                    // Takes the text between the first two double quotes on a "(video)" line, for
                    // example a line with "USB Cam" (video) yields USB Cam.
                    int a = line.IndexOf('"'), b = line.IndexOf('"', a + 1);
                    if (a >= 0 && b > a) cams.Add(line[(a + 1)..b]);
                }
        }
        catch { }
        // On any exception, the names collected so far are returned.
        return cams;
    }

    /// <summary>Aktivne mikrofony cez WASAPI (nie dshow).</summary>
    public static List<(string id, string name)> Microphones()
    {
        // The ID of each entry is what StartAudio later passes to GetDevice as MicId.
        var mics = new List<(string, string)>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                mics.Add((d.ID, d.FriendlyName));
        }
        catch { }
        return mics;
    }

    // ---------------- start / stop ----------------

    /// <summary>Argumenty na nahravanie obrazu pre ffmpeg. Zachytava priamou
    /// cestou <c>gdigrab</c>.</summary>
    public static string VideoArgs(Options o, string outFile, bool nvenc)
    {
        var ci = CultureInfo.InvariantCulture;
        // The whole command writes one video-only file, outFile, from gdigrab, optionally overlaid
        // with a camera.
        var sb = new StringBuilder("-hide_banner -y -thread_queue_size 512 -f gdigrab ");
        sb.Append($"-framerate {o.Fps} -draw_mouse {(o.DrawMouse ? 1 : 0)} ");
        // gdigrab chce parne rozmery, inak do video streamu spravi cierny pruh.
        var t = o.Target;
        // Clearing the lowest bit rounds down to even, for example 1366x769 becomes 1366x768.
        int w = t.W & ~1, h = t.H & ~1;
        // Window targets are captured by title, so X, Y, W and H are not used; double quotes in
        // the title are escaped.
        if (t.Kind == "window" && t.Title != null)
            sb.Append($"-i \"title={t.Title.Replace("\"", "\\\"")}\" ");
        else
            sb.Append(string.Format(ci, "-offset_x {0} -offset_y {1} -video_size {2}x{3} -i desktop ", t.X, t.Y, w, h));
        if (o.Camera != null)
            sb.Append($"-thread_queue_size 512 -f dshow -i video=\"{o.Camera.Replace("\"", "\\\"")}\" ");
        // Rounds each dimension down to even, for example 801x601 becomes 800x600.
        string scale = "scale=trunc(iw/2)*2:trunc(ih/2)*2";
        // The camera is scaled to a quarter of its own width, so 1280 becomes 320, with an even
        // height that keeps its aspect. It is placed 24 pixels from the bottom-right corner.
        if (o.Camera != null)
            sb.Append($"-filter_complex \"[0:v]{scale}[s];[1:v]scale=trunc(iw*0.25/2)*2:-2[c];[s][c]overlay=W-w-24:H-h-24,format=yuv420p[v]\" -map \"[v]\" ");
        else
            sb.Append($"-vf \"{scale},format=yuv420p\" ");
        // Picks NVENC or libx264; both target quality level 23.
        sb.Append(nvenc ? "-c:v h264_nvenc -preset p4 -rc vbr -cq 23 " : "-c:v libx264 -preset ultrafast -crf 23 ");
        // -an keeps audio out of this file, because the audio is added later in StopAsync.
        sb.Append($"-r {o.Fps} -an \"{outFile}\"");
        return sb.ToString();
    }

    /// <summary>
    /// Returns once ffmpeg is launched; the audio starts later from the stderr handler.
    /// </summary>
    public void Start()
    {
        if (FFmpeg.Path == null) throw new InvalidOperationException("ffmpeg.exe sa nenasiel.");
        Directory.CreateDirectory(Path.GetDirectoryName(_o.OutPath)!);
        // The stem takes the first 8 hex characters of a new GUID, so the three temporary files
        // share it.
        string stem = Path.Combine(Path.GetTempPath(), "velbevel-rec-" + Guid.NewGuid().ToString("N")[..8]);
        _videoTmp = stem + "-v.mp4";
        _micTmp = stem + "-mic.wav";
        _sysTmp = stem + "-sys.wav";
        // stdin is redirected so that StopAsync can send "q".
        var psi = new ProcessStartInfo(FFmpeg.Path!, VideoArgs(_o, _videoTmp, Exporter.NvencAvailable()))
        { RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
        _ff = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg sa nespustil.");
        _ff.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            // Lines past the 20000-character limit are dropped but still checked for the first
            // frame below.
            lock (_log) if (_log.Length < 20000) _log.AppendLine(e.Data);
            // Audio startuje, ked sa ulozi prvy snimok obrazu, nie pevnym cakanim:
            // ffmpeg sa moze spustat niekolko sekund a tie by sa inak stratili.
            if (!_videoStarted && e.Data.StartsWith("frame="))
            {
                _startedAt = DateTime.Now;
                _videoStarted = true;
                StartAudio();
            }
        };
        _ff.BeginErrorReadLine();
    }

    /// <summary>
    /// Runs on the ffmpeg stderr callback thread. Exceptions are only logged, so a microphone that
    /// already started keeps running if the loopback setup then fails.
    /// </summary>
    private void StartAudio()
    {
        try
        {
            if (_o.MicId != null)
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = enumerator.GetDevice(_o.MicId);
                _mic = new WasapiCapture(device) { ShareMode = AudioClientShareMode.Shared };
                // The WAV is written in the capture's own format; no conversion is done here.
                _micW = new WaveFileWriter(_micTmp, _mic.WaveFormat);
                _mic.DataAvailable += (_, e) =>
                {
                    _micW?.Write(e.Buffer, 0, e.BytesRecorded);
                    // Peak tracking applies only to IEEE float. It reads one 4-byte float every 16
                    // bytes, which for 32-bit stereo is the first channel of every second frame.
                    if (_mic.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
                        for (int i = 0; i + 3 < e.BytesRecorded; i += 16)
                        {
                            float a = Math.Abs(BitConverter.ToSingle(e.Buffer, i));
                            if (a > MicPeak) MicPeak = a;
                        }
                };
                _mic.StartRecording();
            }
            if (_o.SystemAudio)
            {
                _sys = new WasapiLoopbackCapture();
                _sysW = new WaveFileWriter(_sysTmp, _sys.WaveFormat);
                // Loopback posiela vzorky len ked nieco hra; pocas ticha neprichadza nic.
                // Ticho sa doplna podla skutocne ubehnuteho casu minus co uz doslo,
                // cim sa zvuk udrzi v sulade so zvysnymi zdrojmi.
                var sysStart = DateTime.Now;
                // Counts every byte written, including inserted silence, so the next gap is
                // measured against it.
                long sysBytes = 0;
                _sys.DataAvailable += (_, e) =>
                {
                    if (_sysW == null) return;
                    var fmt = _sys.WaveFormat;
                    // Expected bytes from elapsed time. Example at 384000 B/s: after 2 s
                    // wall=768000, and with sysBytes=384000 and a 3840-byte packet,
                    // missing=380160, above 38400, so about 0.99 s of zeros goes in before the
                    // packet.
                    long wall = (long)((DateTime.Now - sysStart).TotalSeconds * fmt.AverageBytesPerSecond);
                    long missing = wall - e.BytesRecorded - sysBytes;
                    if (missing > fmt.AverageBytesPerSecond / 10) // > 100 ms = ticho
                    {
                        // Rounds down to whole frames so the channels stay aligned.
                        missing -= missing % fmt.BlockAlign;
                        // The zero buffer is at most 1 MiB and is reused for longer gaps.
                        var zero = new byte[Math.Min(missing, 1024 * 1024)];
                        while (missing > 0)
                        {
                            int n = (int)Math.Min(missing, zero.Length);
                            _sysW.Write(zero, 0, n);
                            sysBytes += n;
                            missing -= zero.Length;
                        }
                    }
                    _sysW.Write(e.Buffer, 0, e.BytesRecorded);
                    sysBytes += e.BytesRecorded;
                };
                _sys.StartRecording();
            }
        }
        catch (Exception ex) { lock (_log) _log.AppendLine("zvuk: " + ex.Message); }
    }

    /// <summary>Zastavi nahravanie, ulozi mp4 a vrati cestu. Pri vypnutom zvuku je vystup priamo video.</summary>
    public async Task<string> StopAsync()
    {
        // Zastavenie zvukoveho zachytu - okamzite, aby na konci bol konkretny pocet vzoriek.
        try { _mic?.StopRecording(); } catch { }
        try { _sys?.StopRecording(); } catch { }
        // Sending "q" asks ffmpeg to finish and write a complete MP4 instead of being killed.
        if (_ff is { HasExited: false })
        {
            try
            {
                await _ff.StandardInput.WriteAsync("q");
                await _ff.StandardInput.FlushAsync();
            }
            catch { }
            // Waits up to 15 seconds, then kills the process tree.
            await Task.WhenAny(_ff.WaitForExitAsync(), Task.Delay(15000));
            if (!_ff.HasExited) try { _ff.Kill(true); } catch { }
        }
        await Task.Delay(200); // nech sa zatvoria subory
        // The writers are disposed before the file sizes are checked, so the WAV files are
        // complete on disk.
        _micW?.Dispose(); _micW = null;
        _sysW?.Dispose(); _sysW = null;
        _mic?.Dispose(); _mic = null;
        _sys?.Dispose(); _sys = null;

        // A missing video, or one under 1000 bytes, counts as failure, and the message includes
        // the last 8 log lines.
        if (!File.Exists(_videoTmp) || new FileInfo(_videoTmp).Length < 1000)
            throw new InvalidOperationException("Nahravanie zlyhalo:\n" + Tail(Log));

        var audio = new List<string>();
        // A WAV over 4096 bytes counts as audio. The microphone is added first, so it becomes
        // input 1 and loopback input 2.
        if (File.Exists(_micTmp) && new FileInfo(_micTmp).Length > 4096) audio.Add(_micTmp);
        if (File.Exists(_sysTmp) && new FileInfo(_sysTmp).Length > 4096) audio.Add(_sysTmp);
        if (audio.Count == 0)
        {
            // With no audio, the video is moved over any existing OutPath.
            File.Move(_videoTmp, _o.OutPath, true);
            Cleanup();
            return _o.OutPath;
        }
        // Zvukove stopy su v PCM; audio sa spoji do AAC. Video ide copy (ziadne druhe prekodovanie).
        var args = new StringBuilder($"-hide_banner -y -i \"{_videoTmp}\" ");
        foreach (var a in audio) args.Append($"-i \"{a}\" ");
        // One track is mapped directly; two are mixed by amix with normalize=0 so their levels are
        // not scaled down.
        if (audio.Count == 1) args.Append("-map 0:v -map 1:a ");
        else args.Append("-filter_complex \"[1:a][2:a]amix=inputs=2:duration=longest:normalize=0[a]\" -map 0:v -map \"[a]\" ");
        // -shortest ends the output at the shorter of the video and mixed audio.
        args.Append($"-c:v copy -c:a aac -b:a 192k -shortest \"{_o.OutPath}\"");
        using var p = Process.Start(new ProcessStartInfo(FFmpeg.Path!, args.ToString())
        { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!;
        // stderr is read to the end before waiting, so a full pipe cannot stall ffmpeg.
        string err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // On failure this throws before Cleanup, so the temporary files stay.
        if (p.ExitCode != 0 || !File.Exists(_o.OutPath))
            throw new InvalidOperationException("Spojenie obrazu a zvuku zlyhalo:\n" + Tail(err));
        Cleanup();
        return _o.OutPath;
    }

    private static string Tail(string s)
    {
        var lines = s.Split('\n');
        return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 8)));
    }

    /// <summary>
    /// Deletion errors are ignored.
    /// </summary>
    private void Cleanup()
    {
        foreach (string f in new[] { _videoTmp, _micTmp, _sysTmp })
            try { if (File.Exists(f)) File.Delete(f); } catch { }
    }

    /// <summary>
    /// Kills a running ffmpeg and releases the capture objects; it does not delete the temporary
    /// files.
    /// </summary>
    public void Dispose()
    {
        try { if (_ff is { HasExited: false }) _ff.Kill(true); } catch { }
        _mic?.Dispose();
        _sys?.Dispose();
        _micW?.Dispose();
        _sysW?.Dispose();
        _ff?.Dispose();
    }
}
