/*
 * Main window of a sound editor. The constructor builds the toolbar, the effects menu, the status
 * bar and the waveform view, and wires keys, drag-and-drop, the playback timer and window closing.
 * Every in-place change to the loaded buffer goes through Edit, which stops playback, pushes an
 * undo snapshot, runs the operation and then calls Changed to clamp the cursor, selection and view
 * and mark the document dirty. Filters, export and loading run asynchronously through AudioIO.
 * Microphone recording writes to a temporary WAV file that is inserted at the cursor when
 * recording stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VelbeVel.Services;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PhotoCore.Editor;
using LanvaVio.Core;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Style = System.Windows.Style;

namespace LanvaVio.App;

/// <summary>
/// Editor zvuku: vlnovka, výber, kurzor, prehrávanie s pohyblivou pozíciou,
/// otvorenie zvuku aj z video súboru, export do viacerých formátov,
/// nahrávanie z mikrofónu.
/// </summary>
public sealed class MainWindow : Window {
    /// <summary>
    /// _audio is the buffer being edited; Ops methods change it in place. _clipboard is filled by
    /// CopySel (Slice) and CutSel (Ops.Cut), is read by Paste, and is kept when another file is
    /// opened.
    /// </summary>
    AudioBuffer? _audio, _clipboard;
    /// <summary>
    /// _path is the last opened file, or null for new silence or a recording into an empty editor.
    /// Export reads it for the default file name and format, but never changes it.
    /// </summary>
    string? _path;
    /// <summary>
    /// _dirty is set by Changed, NewSilence and a recording into an empty editor. It is cleared
    /// only by opening a file or exporting the whole sound, and it is checked before opening and on
    /// close.
    /// </summary>
    bool _dirty;

    readonly WaveformView _wave = new();
    readonly TextBlock _status = new() { Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    readonly TextBlock _info = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), FontFamily = new System.Windows.Media.FontFamily("Consolas") };
    readonly Player _player = new();
    readonly History _hist = new();
    /// <summary>
    /// Timer that moves the playhead while playing. TogglePlay starts it, and it stops itself once
    /// the player reports it is no longer playing.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// These buttons get empty actions here; their real Click handlers are attached in the
    /// constructor, and their Content is swapped between play/stop and record/stop labels.
    /// </summary>
    readonly Button _playBtn = Ui.Btn("Prehrať (medzerník)", () => { }), _recBtn = Ui.Btn("Nahrať", () => { });
    /// <summary>
    /// A non-null _cap means recording is in progress, and ToggleRecord decides between start and
    /// stop on that alone.
    /// </summary>
    WasapiCapture? _cap;
    WaveFileWriter? _capW;
    string? _capFile;

    public MainWindow() {
        Title = "LanvaVio"; Width = 1280; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Brush("Bg"); Foreground = Ui.Brush("Text");

        DockPanel root = new();
        WrapPanel bar = new() { Margin = new Thickness(10, 8, 10, 8) };
        // Local helper that creates a toolbar button with uniform spacing and appends it to the
        // bar in call order.
        void Add(string t, Action a, string? tip = null, bool primary = false) {
            Button b = Ui.Btn(t, a, primary, tip);
            b.Margin = new Thickness(0, 0, 6, 6);
            bar.Children.Add(b);
        }
        Add("Otvoriť…", Open, "Ctrl+O — zvuk alebo zvuk z videa");
        Add("Nový (ticho)…", NewSilence);
        // The task is discarded; ExportAsync catches its own failures and reports them in the
        // status text.
        Add("Exportovať…", () => _ = ExportAsync(false), "Ctrl+S — WAV, MP3, M4A, FLAC, OGG", primary: true);
        Add("Exportovať výber…", () => _ = ExportAsync(true));
        bar.Children.Add(Sep());
        _playBtn.Click += (_, _) => TogglePlay();
        _playBtn.Margin = new Thickness(0, 0, 6, 6);
        bar.Children.Add(_playBtn);
        _recBtn.Click += (_, _) => ToggleRecord();
        _recBtn.Margin = new Thickness(0, 0, 6, 6);
        bar.Children.Add(_recBtn);
        bar.Children.Add(Sep());
        // Changed runs only when History reports that something was undone. The Ctrl+Z and Ctrl+Y
        // keys use the same test.
        Add("Späť", () => { if (_audio is not null && _hist.Undo(_audio)) Changed("Späť"); }, "Ctrl+Z");
        Add("Znova", () => { if (_audio is not null && _hist.Redo(_audio)) Changed("Znova"); }, "Ctrl+Y");
        Add("Vystrihnúť", CutSel, "Ctrl+X");
        Add("Kopírovať", CopySel, "Ctrl+C");
        Add("Vložiť", Paste, "Ctrl+V — na kurzor");
        // Sel() returns the waveform's SelectionOrAll range. The Delete key handler in OnKey
        // instead requires a selection and uses SelStart/SelEnd directly.
        Add("Zmazať", () => Edit("Zmazať", a => { var (x, y) = Sel(); Ops.Delete(a, x, y); _wave.SelEnd = _wave.SelStart; }), "Delete");
        // After trimming, the old frame offsets no longer match the shorter buffer, so the cursor
        // and selection are reset to 0.
        Add("Orezať na výber", () => { if (_wave.HasSelection) Edit("Orezať", a => { Ops.Trim(a, _wave.SelStart, _wave.SelEnd); _wave.SelEnd = _wave.SelStart = _wave.Cursor = 0; }); });
        bar.Children.Add(Sep());

        Button fx = new() { Content = "Úpravy a efekty…", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 6) };
        ContextMenu menu = new();
        void MenuItem(string t, Action a) {
            MenuItem m = new() { Header = t };
            m.Click += (_, _) => a();
            menu.Items.Add(m);
        }
        void FilterItem(string t, string filter) => MenuItem(t, () => _ = FilterAsync(t, filter));
        // Each menu operation goes through Edit, so it can be undone and the player is stopped
        // before the buffer changes.
        MenuItem("Normalizovať (-1 dB)", () => Edit("Normalizovať", a => { var (x, y) = Sel(); Ops.Normalize(a, x, y); }));
        MenuItem("Hlasitosť +3 dB", () => Edit("+3 dB", a => { var (x, y) = Sel(); Ops.Gain(a, x, y, 3); }));
        MenuItem("Hlasitosť −3 dB", () => Edit("-3 dB", a => { var (x, y) = Sel(); Ops.Gain(a, x, y, -3); }));
        MenuItem("Nábeh (fade in)", () => Edit("Nábeh", a => { var (x, y) = SelOr(1); Ops.Fade(a, x, y, true); }));
        // Without a selection this fades the last 2 seconds: with Frames = 480000 and ToFrame(2) =
        // 96000, the range is 384000–480000.
        MenuItem("Dobeh (fade out)", () => Edit("Dobeh", a => { var (x, y) = SelOrEnd(2); Ops.Fade(a, x, y, false); }));
        // The closure copies the result of RemoveSilence into removed, because Edit runs the
        // operation synchronously. The status line is written after Changed, so it replaces
        // Changed's length message. If no audio is loaded it reports 0.0 s.
        MenuItem("Odstrániť ticho (pauzy nad 0,6 s)", () => { double removed = 0; Edit("Odstrániť ticho", a => removed = Ops.RemoveSilence(a)); _status.Text = $"Ubudlo {removed:0.0} s ticha."; });
        // Inserts a.Rate frames of silence at the cursor.
        MenuItem("Vložiť ticho 1 s na kurzor", () => Edit("Ticho", a => Ops.InsertSilence(a, _wave.Cursor, a.Rate)));
        MenuItem("Obrátiť (reverse)", () => Edit("Obrátiť", a => { var (x, y) = Sel(); Ops.Reverse(a, x, y); }));
        MenuItem("Stereo na mono", () => Edit("Mono", a => { var (x, y) = Sel(); Ops.ToMono(a, x, y); }));
        menu.Items.Add(new Separator());
        // Each filter string is passed unchanged to AudioIO.FilterAsync, which processes the
        // selection or the whole sound.
        FilterItem("Odšumenie (šum pozadia)", "afftdn=nr=14:nf=-40");
        FilterItem("Hlas pre podcast (filter + kompresor + hlasitosť)",
            "highpass=f=80,acompressor=threshold=-20dB:ratio=3:attack=10:release=200:makeup=3,loudnorm=I=-16:TP=-1.5:LRA=11");
        FilterItem("Hlasitosť podľa normy (-16 LUFS)", "loudnorm=I=-16:TP=-1.5:LRA=11");
        FilterItem("Kompresor (vyrovnať hlasitosť)", "acompressor=threshold=-18dB:ratio=4:attack=5:release=150:makeup=4");
        FilterItem("Basy +6 dB", "bass=g=6");
        FilterItem("Výšky +4 dB", "treble=g=4");
        FilterItem("Zrýchliť 1,25× (bez zmeny výšky)", "atempo=1.25");
        FilterItem("Spomaliť 0,8× (bez zmeny výšky)", "atempo=0.8");
        // The rate factor and the tempo factor are reciprocals (1.12246 × 0.89090 ≈ 1.0000), so
        // pitch changes while duration stays about the same. The next item swaps the two factors.
        FilterItem("Výška tónu +2 poltóny", "asetrate=48000*1.12246,aresample=48000,atempo=0.89090");
        FilterItem("Výška tónu −2 poltóny", "asetrate=48000*0.89090,aresample=48000,atempo=1.12246");
        FilterItem("Ozvena", "aecho=0.8:0.8:80:0.35");
        FilterItem("Telefón (úzke pásmo)", "highpass=f=300,lowpass=f=3400");
        // The context menu is opened under the button by a left click instead of a right click.
        fx.Click += (_, _) => { menu.PlacementTarget = fx; menu.IsOpen = true; };
        bar.Children.Add(fx);
        bar.Children.Add(Sep());
        Add("Celé", _wave.FitAll, "Zobraziť celý zvuk");
        Add("Výška vlnovky", () => {
            _wave.AutoHeight = !_wave.AutoHeight;
            _wave.InvalidateVisual();
            _status.Text = _wave.AutoHeight
                ? "Vlnovka sa prispôsobuje najhlasnejšiemu miestu"
                : "Vlnovka v skutočnej mierke (0 dB = plná výška)";
        }, "Prepnúť automatickú výšku / skutočnú mierku");

        // Opens the model window modally with this window as owner.
        Add("Offline AI modely", () => new ModelsWindow(this).ShowDialog(), "Offline modely SolveDor (spoločné s VelbeVel / PhotoCore)");

        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        DockPanel bottom = new() { Background = Ui.Brush("Surface"), Height = 30 };
        DockPanel.SetDock(_info, Dock.Right);
        bottom.Children.Add(_info);
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // The waveform is added last, so the DockPanel gives it all the space left between the top
        // bar and the bottom bar.
        root.Children.Add(new Border { Child = _wave, Margin = new Thickness(10, 0, 10, 10), CornerRadius = new CornerRadius(6), ClipToBounds = true });
        Content = root;
        _status.Text = "LanvaVio " + App.Version + " — otvor zvuk (Ctrl+O) alebo ho pretiahni sem";
        // Any change the view reports (cursor, selection) refreshes the info text on the right.
        _wave.Changed += UpdateInfo;

        // Each tick shows the playhead only while playing (-1 hides it). When the playhead leaves
        // the visible range, the view jumps so that it sits 50 pixels from the left edge. Example:
        // pos 100000 with FramesPerPixel 200 gives ViewStart 90000.
        _tick.Tick += (_, _) => {
            if (_audio is null) return;
            int pos = _player.PositionFrames(_audio);
            _wave.Playhead = _player.Playing ? pos : -1;
            if (_player.Playing && pos >= 0 && !_wave.IsFrameVisible(pos))
                _wave.ViewStart = Math.Max(0, pos - 50 * _wave.FramesPerPixel);
            _wave.InvalidateVisual();
            if (!_player.Playing) {
                _tick.Stop();
                _playBtn.Content = "Prehrať (medzerník)";
            }
        };

        AllowDrop = true;
        // Only the first dropped file is opened.
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) _ = OpenAsync(f[0]); };
        PreviewKeyDown += OnKey;
        // If there are unsaved changes, closing is cancelled unless the user confirms. On close
        // the player is disposed and any recording is stopped without being inserted.
        Closing += (_, e) => {
            if (_dirty && MessageBox.Show(this, "Zvuk má neuložené zmeny. Zavrieť bez exportu?", "LanvaVio", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                e.Cancel = true;
            else { _player.Dispose(); StopRecord(insert: false); }
        };
        // Refits when the window widens so much that the visible span exceeds 1.3× the sound.
        // Example: 100 frames per pixel × 1000 px = 100000 frames, which is more than 70000 × 1.3
        // = 91000, so FitAll runs.
        SizeChanged += (_, _) => {
            if (_audio is not null && _wave.FramesPerPixel * _wave.ActualWidth > _audio.Frames * 1.3) _wave.FitAll();
        };
    }

    /// <summary>
    /// Modal text input. It returns the edited text when OK or Enter closes it with DialogResult
    /// true, and null when the window is closed any other way.
    /// </summary>
    string? Prompt(string title, string value) {
        Window w = new() { Title = title, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, Background = Ui.Brush("Surface"), ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        StackPanel panel = new() { Margin = new Thickness(14) };
        TextBox box = new() { Text = value };
        Button ok = Ui.Btn("OK", () => w.DialogResult = true, primary: true);
        ok.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 10, 0, 0);
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) w.DialogResult = true; };
        panel.Children.Add(new TextBlock { Text = title, Style = Ui.Style("Dim"), Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(box);
        panel.Children.Add(ok);
        w.Content = panel;
        box.SelectAll();
        box.Focus();
        return w.ShowDialog() == true ? box.Text : null;
    }

    /// <summary>
    /// Thin vertical divider used between groups of toolbar buttons.
    /// </summary>
    static Border Sep() => new() { Width = 1, Height = 24, Background = Ui.Brush("Border"), Margin = new Thickness(4, 0, 10, 6) };

    (int a, int b) Sel() => _wave.SelectionOrAll;
    (int a, int b) SelOr(double sec) => _wave.HasSelection ? (_wave.SelStart, _wave.SelEnd) : (0, _audio!.ToFrame(sec));
    (int a, int b) SelOrEnd(double sec) => _wave.HasSelection ? (_wave.SelStart, _wave.SelEnd) : (_audio!.Frames - _audio.ToFrame(sec), _audio.Frames);

    /// <summary>
    /// The window's PreviewKeyDown sees keys before the focused control. Setting Handled keeps
    /// Space from also pressing a focused button. Keys that match no branch reach the final return
    /// and stay unhandled.
    /// </summary>
    void OnKey(object sender, KeyEventArgs e) {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (e.Key == Key.Space) { TogglePlay(); e.Handled = true; }
        else if (ctrl && e.Key == Key.O) Open();
        else if (ctrl && e.Key == Key.S) _ = ExportAsync(false);
        else if (ctrl && e.Key == Key.Z) { if (_audio is not null && _hist.Undo(_audio)) Changed("Späť"); }
        else if (ctrl && e.Key == Key.Y) { if (_audio is not null && _hist.Redo(_audio)) Changed("Znova"); }
        else if (ctrl && e.Key == Key.X) CutSel();
        else if (ctrl && e.Key == Key.C) CopySel();
        else if (ctrl && e.Key == Key.V) Paste();
        else if (ctrl && e.Key == Key.A && _audio is not null) { _wave.SelStart = 0; _wave.SelEnd = _audio.Frames; UpdateInfo(); _wave.InvalidateVisual(); }
        else if (e.Key == Key.Delete && _audio is not null && _wave.HasSelection)
            Edit("Zmazať", a => { Ops.Delete(a, _wave.SelStart, _wave.SelEnd); _wave.SelEnd = _wave.SelStart; });
        else if (e.Key == Key.Home && _audio is not null) { _wave.Cursor = 0; _wave.ViewStart = 0; _wave.InvalidateVisual(); UpdateInfo(); }
        else if (e.Key == Key.End && _audio is not null) { _wave.Cursor = _audio.Frames; UpdateInfo(); _wave.InvalidateVisual(); }
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// The file dialog allows audio and video types; loading and extracting the sound is left to
    /// AudioIO.LoadAsync.
    /// </summary>
    void Open() {
        OpenFileDialog d = new() { Filter = "Zvuk a video|*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg;*.opus;*.wma;*.mp4;*.mov;*.mkv;*.webm;*.avi|Všetky súbory|*.*" };
        if (d.ShowDialog(this) == true) _ = OpenAsync(d.FileName);
    }

    /// <summary>
    /// If loading throws, the assignments after the await never run, so the previous buffer, path,
    /// history and view stay as they were and only the status shows the error.
    /// </summary>
    public async Task OpenAsync(string path) {
        if (_dirty && MessageBox.Show(this, "Zahodiť neuložené zmeny?", "LanvaVio", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        _status.Text = "Načítavam " + Path.GetFileName(path) + "…";
        try {
            // Playback is stopped before _audio is replaced, so the player no longer plays the old
            // buffer.
            _player.Stop();
            _audio = await AudioIO.LoadAsync(path);
            _path = path; _dirty = false; _hist.Clear();
            _wave.Audio = _audio;
            _wave.SelStart = _wave.SelEnd = _wave.Cursor = 0;
            _wave.FitAll();
            Title = "LanvaVio — " + Path.GetFileName(path);
            // The status shows the length and the peak level of the whole buffer, converted to dB.
            _status.Text = $"{Path.GetFileName(path)} — {Fmt(_audio.Seconds)}, špička {Ops.ToDb(Ops.Peak(_audio, 0, _audio.Frames)):0.0} dB";
            UpdateInfo();
            Log.Info("sound", "otvorené", new { sek = _audio.Seconds });
        } catch (Exception ex) { _status.Text = "Otvorenie zlyhalo: " + ex.Message; }
    }

    void NewSilence() {
        string? val = Prompt("Dĺžka nového zvuku v sekundách", "10");
        // A decimal comma is accepted by turning it into a dot. Empty, unparsable, zero or
        // negative input does nothing, and lengths are capped at 3600 seconds in the next line.
        if (val is null || !double.TryParse(val.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double sec) || sec <= 0) return;
        // The new silent buffer has 2 channels at AudioBuffer.DefaultRate and starts dirty with no
        // path.
        _audio = AudioBuffer.Silence(Math.Min(sec, 3600), 2, AudioBuffer.DefaultRate);
        _path = null; _dirty = true; _hist.Clear();
        _wave.Audio = _audio;
        _wave.FitAll();
        Title = "LanvaVio — nový";
        UpdateInfo();
    }

    /// <summary>
    /// The order matters. The player stops because op changes the buffer in place, and the snapshot
    /// is pushed before op runs so Undo restores the state before the edit.
    /// </summary>
    void Edit(string label, Action<AudioBuffer> op) {
        if (_audio is null) return;
        _player.Stop();
        _hist.Push(_audio, label);
        op(_audio);
        Changed(label);
    }

    /// <summary>
    /// Edits can shorten the buffer, so the cursor, the selection bounds and the view start are
    /// pulled back into range. Example: Cursor 500000 after a delete that leaves 300000 frames
    /// becomes 300000.
    /// </summary>
    void Changed(string label) {
        _dirty = true;
        _wave.Cursor = Math.Min(_wave.Cursor, _audio!.Frames);
        _wave.SelStart = Math.Min(_wave.SelStart, _audio.Frames);
        _wave.SelEnd = Math.Min(_wave.SelEnd, _audio.Frames);
        if (_wave.ViewStart > _audio.Frames) _wave.ViewStart = 0;
        _wave.InvalidateVisual();
        UpdateInfo();
        _status.Text = label + " — dĺžka " + Fmt(_audio.Seconds);
        // The asterisk is appended only once, however many edits follow.
        if (!Title.EndsWith("*")) Title += " *";
    }

    void CutSel() {
        if (_audio is null || !_wave.HasSelection) return;
        // The cut range goes to the clipboard, and the selection collapses to its start.
        Edit("Vystrihnúť", a => { _clipboard = Ops.Cut(a, _wave.SelStart, _wave.SelEnd); _wave.SelEnd = _wave.SelStart; });
    }

    void CopySel() {
        if (_audio is null || !_wave.HasSelection) return;
        _clipboard = _audio.Slice(_wave.SelStart, _wave.SelEnd);
        _status.Text = "Skopírované " + Fmt(_clipboard.Seconds);
    }

    void Paste() {
        if (_audio is null || _clipboard is null) return;
        // The clipboard is read into a local before Edit, so the lambda uses this clip.
        AudioBuffer clip = _clipboard;
        // After pasting, the selection covers the inserted part, from the cursor to cursor +
        // clip.Frames.
        Edit("Vložiť", a => { Ops.Insert(a, _wave.Cursor, clip); _wave.SelStart = _wave.Cursor; _wave.SelEnd = _wave.Cursor + clip.Frames; });
    }

    async Task FilterAsync(string label, string filter) {
        if (_audio is null) return;
        // The range and its length check are taken before the await; ranges under 100 frames are
        // refused.
        var (s, e) = Sel();
        if (e - s < 100) { _status.Text = "Výber je príliš krátky."; return; }
        _status.Text = label + "…";
        // The window is disabled during the await, so no other edit can change the buffer and
        // invalidate s and e.
        IsEnabled = false;
        try {
            AudioBuffer done = await AudioIO.FilterAsync(_audio.Slice(s, e), filter);
            // The result can differ in length (the tempo filters do), so the range is deleted and
            // the result inserted. The undo snapshot is pushed only now, after the filter has
            // succeeded, so a failed filter leaves no history entry.
            Edit(label, a => { Ops.Delete(a, s, e); Ops.Insert(a, s, done); if (_wave.HasSelection) { _wave.SelStart = s; _wave.SelEnd = s + done.Frames; } });
        } catch (Exception ex) { _status.Text = label + " zlyhalo: " + ex.Message; }
        finally { IsEnabled = true; }
    }

    async Task ExportAsync(bool selection) {
        if (_audio is null) return;
        if (selection && !_wave.HasSelection) { _status.Text = "Najprv označ úsek (ťahaním po vlnovke)."; return; }
        SaveFileDialog d = new() {
            Filter = string.Join("|", AudioIO.Formats.Select(f => f.Label + "|*." + f.Ext)),
            FileName = (_path is not null ? Path.GetFileNameWithoutExtension(_path) : "zvuk") + (selection ? "-výber" : ""),
            FilterIndex = _path is not null && Path.GetExtension(_path).Equals(".mp3", StringComparison.OrdinalIgnoreCase) ? 2 : 1
        };
        if (d.ShowDialog(this) != true) return;
        // FilterIndex is 1-based, so 1 is subtracted to get the Formats index, with a floor of 0.
        var fmt = AudioIO.Formats[Math.Max(0, d.FilterIndex - 1)];
        // The extension is replaced with the one for the chosen format, whatever the user typed.
        string outPath = Path.ChangeExtension(d.FileName, fmt.Ext);
        _status.Text = "Exportujem…";
        try {
            AudioBuffer src = selection ? _audio.Slice(_wave.SelStart, _wave.SelEnd) : _audio;
            await AudioIO.SaveAsync(src, outPath, fmt.Ext);
            // Only exporting the whole sound clears the dirty flag and retitles the window;
            // exporting a selection leaves both unchanged.
            if (!selection) { _dirty = false; Title = "LanvaVio — " + Path.GetFileName(outPath); }
            // The size is shown in whole kilobytes, using integer division by 1024.
            _status.Text = $"Uložené: {outPath} ({new FileInfo(outPath).Length / 1024} kB)";
            Log.Info("sound", "export", new { format = fmt.Ext, sek = src.Seconds });
        } catch (Exception ex) { _status.Text = "Export zlyhal: " + ex.Message; }
    }

    void TogglePlay() {
        if (_audio is null) return;
        if (_player.Playing) { _player.Stop(); return; }
        // Plays the selection if there is one, otherwise from the cursor to the end.
        int from = _wave.HasSelection ? _wave.SelStart : _wave.Cursor,
            to = _wave.HasSelection ? _wave.SelEnd : _audio.Frames;
        _player.Play(_audio, from, to);
        _playBtn.Content = "Zastaviť (medzerník)";
        _tick.Start();
    }

    void ToggleRecord() {
        if (_cap is null) StartRecord();
        else StopRecord(insert: true);
    }

    void StartRecord() {
        try {
            using MMDeviceEnumerator en = new();
            // Records from the default capture device for the communications role, in shared mode.
            MMDevice? dev = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            _cap = new WasapiCapture(dev) { ShareMode = AudioClientShareMode.Shared };
            // Each recording gets a temp WAV file named with the first 8 hex characters of a new
            // GUID.
            _capFile = Path.Combine(Path.GetTempPath(), "lanvavio-rec-" + Guid.NewGuid().ToString("N")[..8] + ".wav");
            _capW = new WaveFileWriter(_capFile, _cap.WaveFormat);
            // Captured bytes are written as they arrive, in the device's own wave format. The
            // writer is checked for null because StopRecord clears it.
            _cap.DataAvailable += (_, e) => _capW?.Write(e.Buffer, 0, e.BytesRecorded);
            _cap.StartRecording();
            _recBtn.Content = "Zastaviť nahrávanie";
            _status.Text = "Nahrávam z " + dev.FriendlyName + " — vloží sa na kurzor";
        } catch (Exception ex) {
            _status.Text = "Mikrofón nejde: " + ex.Message;
            // On failure _cap is reset, so the next click tries StartRecord again instead of
            // stopping; the capture, the writer and its temp file are released.
            _cap?.Dispose();
            _cap = null;
            _capW?.Dispose();
            _capW = null;
            if (_capFile is not null) try { File.Delete(_capFile); } catch { }
        }
    }

    /// <summary>
    /// Called by the record toggle with insert true and on window close with insert false.
    /// Disposing the writer before loading finishes the WAV file so it can be read back.
    /// </summary>
    async void StopRecord(bool insert) {
        if (_cap is null) return;
        try { _cap.StopRecording(); } catch { }
        _cap.Dispose();
        _cap = null;
        _capW?.Dispose();
        _capW = null;
        _recBtn.Content = "Nahrať";
        // The recording is inserted only when asked and when the temp file exists. Otherwise the
        // method returns after cleanup, deleting the temp file it does not insert.
        if (_capFile is null || !File.Exists(_capFile)) return;
        if (!insert) { try { File.Delete(_capFile); } catch { } return; }
        try {
            AudioBuffer rec = await AudioIO.LoadRecordingAsync(_capFile);
            // With nothing loaded, the recording becomes the whole document, with no history entry
            // and marked as unsaved.
            if (_audio is null) {
                _audio = rec;
                _wave.Audio = _audio;
                _hist.Clear();
                _dirty = true;
                _wave.FitAll();
                UpdateInfo();
                _status.Text = "Nahrávka " + Fmt(rec.Seconds);
            } else {
                // With audio loaded, the recording is inserted through Edit, so it can be undone,
                // and the selection covers the inserted part.
                Edit("Nahrávka " + Fmt(rec.Seconds), a => { Ops.Insert(a, _wave.Cursor, rec); _wave.SelStart = _wave.Cursor; _wave.SelEnd = _wave.Cursor + rec.Frames; });
            }
        } catch (Exception ex) { _status.Text = "Nahrávka sa nevložila: " + ex.Message; }
        finally { try { File.Delete(_capFile); } catch { } }
    }

    /// <summary>
    /// The right side of the status bar shows either the selection (start, end, length and peak in
    /// dB) or the cursor time, then the total length and a fixed format label.
    /// </summary>
    void UpdateInfo() {
        if (_audio is null) { _info.Text = ""; return; }
        string selPart = _wave.HasSelection
            ? $"výber {Fmt(_audio.ToSeconds(_wave.SelStart))} – {Fmt(_audio.ToSeconds(_wave.SelEnd))} ({Fmt(_audio.ToSeconds(_wave.SelEnd - _wave.SelStart))}, špička {Ops.ToDb(Ops.Peak(_audio, _wave.SelStart, _wave.SelEnd)):0.0} dB)"
            : "kurzor " + Fmt(_audio.ToSeconds(_wave.Cursor));
        _info.Text = selPart + "   |   spolu " + Fmt(_audio.Seconds) + "   48 kHz stereo";
    }

    /// <summary>
    /// Times of an hour or more include an hours field. Example: 75.5 s gives "1:15.50", and 3725 s
    /// gives "1:02:05.00".
    /// </summary>
    static string Fmt(double sec) => sec >= 3600 ? TimeSpan.FromSeconds(sec).ToString(@"h\:mm\:ss\.ff") : TimeSpan.FromSeconds(sec).ToString(@"m\:ss\.ff");
}
