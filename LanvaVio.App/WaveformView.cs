/*
 * Draws audio as a WPF element: a time ruler in the top 22 pixels, a min/max waveform below it,
 * the selection, the edit cursor and the playhead. It also turns mouse input into selecting,
 * panning and zooming. Every mapping between frames and pixels uses x = (frame − ViewStart) /
 * FramesPerPixel. The public properties are plain setters that do not redraw, so a host that
 * changes them must call InvalidateVisual; Changed is raised after the cursor or selection moves.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LanvaVio.Core;

namespace LanvaVio.App;

/// <summary>Waveform view with cursor, selection, zooming and scrolling.</summary>
public sealed class WaveformView : FrameworkElement
{
    /// <summary>
    /// Cache key for _peak, which is recomputed only when Audio.Data is a different array or has a
    /// different length.
    /// </summary>
    private float[]? _peakFor; private int _peakLen;
    private bool _drag; private int _anchor;
    private Point _panFrom; private double _panStart;
    public AudioBuffer? Audio { get; set; }
    public int Cursor { get; set; }
    public int SelStart { get; set; }
    public int SelEnd { get; set; }
    public int Playhead { get; set; } = -1;

    public double ViewStart { get; set; }          // first visible frame
    public double FramesPerPixel { get; set; } = 1000;  // zoom
    public bool AutoHeight { get; set; } = true;
    public event Action? Changed;

    private float _peak = 1;

    public WaveformView()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    public bool HasSelection => SelEnd > SelStart;

    /// <summary>Selection, or the whole audio when nothing is selected.</summary>
    public (int From, int To) SelectionOrAll =>
        HasSelection ? (SelStart, SelEnd) : (0, Audio?.Frames ?? 0);

    /// <summary>Fit the whole audio to the view.</summary>
    public void FitAll()
    {
        if (Audio == null || ActualWidth < 10) return;
        ViewStart = 0;
        // Keeps at least one frame per pixel; 480000 frames in an 800-pixel view give 600 frames
        // per pixel, while a 300-frame clip stays at 1.
        FramesPerPixel = Math.Max(1, Audio.Frames / ActualWidth);
        InvalidateVisual();
    }

    public bool IsFrameVisible(int frame) { double x = XOf(frame); return x >= 0 && x <= ActualWidth; }

    private int FrameAt(double x) =>
        Audio == null ? 0 : (int)Math.Clamp(ViewStart + x * FramesPerPixel, 0, Audio.Frames);
    private double XOf(int frame) => (frame - ViewStart) / FramesPerPixel;

    private static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(16, 19, 26));
    private static readonly Brush Wave = new SolidColorBrush(Color.FromRgb(76, 141, 255));
    private static readonly Brush WaveSel = new SolidColorBrush(Color.FromRgb(255, 213, 74));
    private static readonly Brush SelBg = new SolidColorBrush(Color.FromArgb(50, 255, 213, 74));
    private static readonly Pen CursorPen = new(Brushes.White, 1);
    private static readonly Pen PlayPen = new(new SolidColorBrush(Color.FromRgb(62, 213, 152)), 2);
    private static readonly Pen GridPen = new(new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), 1);
    private static readonly Typeface Face = new("Segoe UI");

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Bg, null, new Rect(0, 0, w, h));
        if (Audio == null || Audio.Frames == 0)
        {
            dc.DrawText(new FormattedText("Otvor zvuk (Ctrl+O), pretiahni subor sem alebo nahraj z mikrofonu",
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 14,
                Brushes.Gray, 1), new Point(20, h / 2 - 10));
            return;
        }
        // The top 22 pixels hold the ruler; mid is the centre of the rest, and half is the
        // amplitude scale, leaving a 6-pixel margin.
        double mid = 22 + (h - 22) / 2, half = (h - 22) / 2 - 6;
        if (AutoHeight)
        {
            if (_peakFor != Audio.Data || _peakLen != Audio.Data.Length)
            { _peakFor = Audio.Data; _peakLen = Audio.Data.Length; _peak = Ops.Peak(Audio, 0, Audio.Frames); }
            // Quiet audio is magnified so its peak reaches about 90% of the height: a peak of 0.3
            // gives a factor of 3, a peak of 1 gives 0.9, which is raised to 1, and the factor
            // never exceeds 16.
            half *= Math.Clamp(0.9 / Math.Max(_peak, 1e-4f), 1, 16);
        }

        // time ruler – interval adapted to zoom
        double secPerPx = FramesPerPixel / Audio.Rate;
        // Picks the smallest interval whose ticks are at least 90 pixels apart, or 600 s
        // otherwise; at 1000 frames per pixel and 48000 Hz, 1 s spans 48 pixels and 2 s spans 96,
        // so the step is 2 s.
        double step = new[] { 0.01, 0.05, 0.1, 0.5, 1, 2, 5, 10, 30, 60, 120, 300, 600 }
            .FirstOrDefault(s => s / secPerPx >= 90, 600);
        // Starts at the step boundary at or before the left edge so that labels fall on round
        // times; ticks left of the view are skipped.
        double t0 = Math.Floor(ViewStart / Audio.Rate / step) * step;
        for (double t = t0; XOf((int)(t * Audio.Rate)) < w; t += step)
        {
            double x = XOf((int)(t * Audio.Rate));
            if (x < 0) continue;
            dc.DrawLine(GridPen, new Point(x, 22), new Point(x, h));
            // Times of a minute or more are shown as minutes:seconds, so 90 s becomes "1:30";
            // steps under one second show two decimals.
            string lab = t >= 60 ? $"{(int)(t / 60)}:{t % 60:00.##}" : step < 1 ? $"{t:0.00} s" : $"{t:0} s";
            dc.DrawText(new FormattedText(lab, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 10, Brushes.Gray, 1), new Point(x + 3, 4));
        }
        // selection
        if (HasSelection)
        {
            double x1 = Math.Max(0, XOf(SelStart)), x2 = Math.Min(w, XOf(SelEnd));
            if (x2 > x1) dc.DrawRectangle(SelBg, null, new Rect(x1, 22, x2 - x1, h - 22));
        }
        // waveform – only the visible part
        int pxw = (int)Math.Ceiling(w);
        int v0 = (int)Math.Max(0, ViewStart), v1 = (int)Math.Min(Audio.Frames, ViewStart + w * FramesPerPixel);
        if (v1 > v0)
        {
            // About one peak column per pixel of the visible range; each column is drawn as a bar
            // from its max down to its min, with positive samples upward.
            int cols = Math.Max(1, (int)((v1 - v0) / FramesPerPixel));
            var pk = Ops.Peaks(Audio, v0, v1, cols);
            double xc = XOf(v0);
            for (int c = 0; c < pk.Length; c++)
            {
                double x = xc + c * (v1 - v0) / FramesPerPixel / pk.Length;
                int f = v0 + (int)((double)c / pk.Length * (v1 - v0));
                var br = HasSelection && f >= SelStart && f < SelEnd ? WaveSel : Wave;
                double top = mid - pk[c].max * half, bot = mid - pk[c].min * half;
                dc.DrawRectangle(br, null, new Rect(x, top, Math.Max(1, w / pxw), Math.Max(1, bot - top)));
            }
        }
        dc.DrawLine(GridPen, new Point(0, mid), new Point(w, mid));
        double cx2 = XOf(Cursor);
        if (cx2 >= 0 && cx2 <= w) dc.DrawLine(CursorPen, new Point(cx2, 22), new Point(cx2, h));
        if (Playhead >= 0)
        {
            double px = XOf(Playhead);
            if (px >= 0 && px <= w) dc.DrawLine(PlayPen, new Point(px, 0), new Point(px, h));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        if (Audio == null) return;
        int f = FrameAt(e.GetPosition(this).X);
        // Shift-click extends a selection from the current cursor; a plain click moves the cursor
        // and collapses the selection to an empty one at that point.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        { _anchor = Cursor; SelStart = Math.Min(_anchor, f); SelEnd = Math.Max(_anchor, f); }
        else
        { _anchor = f; Cursor = f; SelStart = SelEnd = f; }
        // Capturing the mouse keeps move and button-up events arriving while the drag goes outside
        // the element.
        _drag = true; CaptureMouse(); Changed?.Invoke(); InvalidateVisual();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (Audio == null) return;
        var p = e.GetPosition(this);
        if (e.MiddleButton == MouseButtonState.Pressed)   // pan
        {
            // Middle-button panning offsets the ViewStart saved at button-down; dragging right
            // shows earlier audio and never scrolls before frame 0.
            ViewStart = Math.Max(0, _panStart - (p.X - _panFrom.X) * FramesPerPixel);
            InvalidateVisual(); return;
        }
        if (!_drag) return;
        int f = FrameAt(p.X);
        SelStart = Math.Min(_anchor, f); SelEnd = Math.Max(_anchor, f); Cursor = SelStart;
        // autoscroll at the edges
        if (p.X > ActualWidth - 10) ViewStart += FramesPerPixel * 20;
        if (p.X < 10) ViewStart = Math.Max(0, ViewStart - FramesPerPixel * 20);
        Changed?.Invoke(); InvalidateVisual();
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { _drag = false; ReleaseMouseCapture(); }
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.ChangedButton == MouseButton.Middle)
        { _panFrom = e.GetPosition(this); _panStart = ViewStart; }
    }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Audio == null) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))   // horizontal scroll
            ViewStart = Math.Max(0, ViewStart - e.Delta / 120.0 * 80 * FramesPerPixel);
        else                                                   // zoom at mouse position
        {
            double mx = e.GetPosition(this).X;
            int f = FrameAt(mx);
            double z = e.Delta > 0 ? 0.8 : 1.25;
            // Each notch zooms by 0.8 or 1.25, limited to between 1 frame per pixel and 1.2 times
            // the fit-all zoom.
            FramesPerPixel = Math.Clamp(FramesPerPixel * z, 1,
                Math.Max(1, Audio.Frames / Math.Max(1, ActualWidth)) * 1.2);
            // Keeps the frame under the pointer at the same x: with f = 50000, mx = 200 and 100
            // frames per pixel, ViewStart becomes 30000.
            ViewStart = Math.Max(0, f - mx * FramesPerPixel);
        }
        InvalidateVisual(); e.Handled = true;
    }
}
