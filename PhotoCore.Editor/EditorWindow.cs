/*
 * Main editing window: a Viewbox scales a stage the size of the document, holding the rendered
 * image with a transparent Canvas on top whose mouse coordinates are document pixels. Down, Move
 * and Up dispatch on the current tool letter, and document changes go through Change (one history
 * step plus a full Refresh), DragEdit (one step spread over a whole drag) or PixelEdit (loads a
 * layer bitmap, paints it and saves it as a new file). Refresh re-renders the image, rebuilds the
 * side panel and redraws the overlay; DrawOverlay alone redraws the selection, pen, stroke
 * previews, grid and rulers. The toolbar and panel are rebuilt from ToolOptions and the document
 * on every change.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PhotoCore.Core;
using SkiaSharp;
using VelbeVel.Media;
using VelbeVel.Services;

namespace PhotoCore.Editor;

/// <summary>Editor dokumentu: vrstvy a ich vlastnosti, nastroje z ToolOptions, pravitka a mriezka; kazda zmena ide cez Session.Edit
/// (Ctrl+Z / Ctrl+Y), pixelove upravy cez Pixels a Session.SetLayerBitmap. Ctrl+S ulozi, ulozi aj pri zatvoreni, F1 pomoc.</summary>
public sealed class EditorWindow : Window
{
    /// <summary>
    /// Each key letter is both the keyboard shortcut and the tool id tested throughout; the order
    /// sets the toolbar and help order.
    /// </summary>
    private static readonly (char Key, string Name, string Hint)[] Tools =
    [
        ('V', "Posun", "klik vyberie vrstvu pod mysou, tahanim ju posunies (Prichytit = stred na mriezku)"),
        ('B', "Stetec", "maluje farbou na vybranu bitmapovu vrstvu (bez nej na novu)"),
        ('U', "Tvar", "tahanim pridas tvar"),
        ('T', "Text", "klik prida text na to miesto"),
        ('G', "Prechod", "tahanim vyplnis vybranu bitmapovu vrstvu (bez nej novu) prechodom"),
        ('W', "Palicka", "klik vyberie podobne px vybranej bitmapovej vrstvy; Delete ich vymaze, Esc zrusi vyber"),
        ('S', "Klon", "Alt+klik nastavi zdroj, potom malovanie kopiruje zo zdroja"),
        ('A', "Pero", "klik = rohovy uzol, tah = hladky uzol, Enter alebo klik na prvy uzol ukonci cestu; tah uzla vybranej cesty ju upravi"),
    ];
    private static readonly string Help = string.Join("\n", Tools.Select(t => $"{t.Key} - {t.Name}: {t.Hint}")) +
        "\n\nCtrl+Z - spat, Ctrl+Y - znova\nDelete - vymazat vybrane px, Esc - zrusit vyber\nEnter - ukoncit cestu pera" +
        "\nCtrl+S - ulozit dokument\nDokument sa ulozi aj pri zatvoreni okna (hub sa potom znova ukaze).\nF1 - tato pomoc";
    /// <summary>
    /// Only these blend names are offered; a layer whose Blend is not listed shows an empty picker.
    /// </summary>
    private static readonly string[] Blends = ["normal", "multiply", "screen", "overlay"];
    private readonly Session _s;
    private readonly ToolOptions _o = new();
    private readonly Renderer _r = new();
    /// <summary>
    /// The render can be narrower than the document (at most 2048 px), so it is stretched to the
    /// stage size.
    /// </summary>
    private readonly Image _view = new() { Stretch = Stretch.Fill };
    /// <summary>
    /// The transparent background makes the whole canvas hit-testable, ClipToBounds hides previews
    /// past the document edge, and Focusable lets a click pull keyboard focus away from text
    /// fields.
    /// </summary>
    private readonly Canvas _over = new() { Background = Brushes.Transparent, ClipToBounds = true, Focusable = true };
    private readonly Viewbox _box;
    private readonly WrapPanel _bar = new() { Margin = new Thickness(8, 4, 8, 4) };
    private readonly StackPanel _panel = new() { Margin = new Thickness(12, 0, 12, 12) };
    private readonly TextBlock _status = new() { Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
    private char _tool = 'V';
    private string? _sel;                       // Id vybranej vrstvy
    /// <summary>
    /// One weight from 0 to 1 per bitmap pixel, row by row, so its length must equal width * height
    /// of that layer's bitmap.
    /// </summary>
    private float[]? _mask;                     // vyber palicky v px bitmapy vrstvy _maskLayer
    private string? _maskLayer;
    private BitmapSource? _tint;                // vyber palicky na zobrazenie
    private PenPath? _pen;                      // rozkreslena cesta pera
    private int _node = -1;                     // tahany uzol vybranej cesty
    private Point? _cloneSrc;
    /// <summary>
    /// Offset in document pixels from stroke start to clone source, kept between strokes for
    /// aligned cloning.
    /// </summary>
    private Vector? _cloneOff;
    private List<SKPoint3>? _stroke;            // tah stetca / klonu v px dokumentu (Z = tlak)
    private Point _start, _cur;
    private double _ox, _oy;
    /// <summary>
    /// _down marks a press in progress; _step marks that this drag has already opened its history
    /// step.
    /// </summary>
    private bool _down, _step;

    public EditorWindow(Session session)
    {
        _s = session;
        Width = 1280; Height = 800;
        Background = Ui.Brush("Bg"); WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Sizing the stage in document pixels is what makes canvas coordinates equal document
        // coordinates.
        var stage = new Grid { Width = _s.Doc.Width, Height = _s.Doc.Height };
        stage.Children.Add(_view);
        stage.Children.Add(_over);
        _box = new Viewbox { Child = stage, Margin = new Thickness(16) };
        // Overlay line widths depend on zoom, so every size change redraws it.
        _box.SizeChanged += (_, _) => DrawOverlay();
        var root = new DockPanel();
        var top = new Border { Background = Ui.Brush("Surface"), Child = _bar };
        DockPanel.SetDock(top, Dock.Top);
        var footer = new DockPanel { Background = Ui.Brush("Surface"), Height = 30 };
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        var side = new ScrollViewer { Content = _panel, Width = 320, Background = Ui.Brush("Surface"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(top);
        root.Children.Add(footer);
        root.Children.Add(side);
        root.Children.Add(_box);
        Content = root;
        _over.MouseLeftButtonDown += (_, e) => Down(e);
        _over.MouseMove += (_, e) => Move(e);
        _over.MouseLeftButtonUp += (_, e) => Up(e);
        KeyDown += (_, e) => OnKey(e);
        // A text field that still has focus commits first, so its edit is included in the save.
        Closing += (_, _) => { CommitFocused(); _s.SaveQuiet(); };
        Closed += (_, _) => _r.Dispose();
        BuildBar();
        Refresh();
    }

    private Layer? Sel => _sel == null ? null : _s.Doc.Find(_sel);
    /// <summary>
    /// Screen pixels per document pixel in the uniformly scaled Viewbox; the 1e-3 floor keeps 1 /
    /// Zoom finite before layout.
    /// </summary>
    private double Zoom => Math.Max(1e-3, Math.Min(_box.ActualWidth / _s.Doc.Width, _box.ActualHeight / _s.Doc.Height));

    private void OnKey(KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Ctrl+S and F1 work anywhere; the other shortcuts are skipped while a TextBox has focus
        // so typing neither undoes nor switches tools, and a letter without Ctrl selects a tool
        // only if listed, e.g. Key.B gives 'B'.
        if (e.Key == Key.S && ctrl) { CommitFocused(); _status.Text = _s.SaveQuiet() ? "Ulozene: " + _s.Doc.Name : "Ulozenie zlyhalo."; }
        else if (e.Key == Key.F1) MessageBox.Show(this, Help, "PhotoCore - pomoc");
        else if (Keyboard.FocusedElement is TextBox) return;
        else if (e.Key == Key.Z && ctrl) { _s.Undo(); Refresh(); }
        else if (e.Key == Key.Y && ctrl) { _s.Redo(); Refresh(); }
        else if (e.Key == Key.Delete) ClearSelected();
        else if (e.Key == Key.Escape) { _mask = null; DrawOverlay(); }
        else if (e.Key == Key.Enter) FinishPen();
        else if (!ctrl && e.Key is >= Key.A and <= Key.Z
                 && Tools.Any(t => t.Key == 'A' + (e.Key - Key.A))) SetTool((char)('A' + (e.Key - Key.A)));
    }

    private void SetTool(char t)
    {
        _tool = t;
        BuildBar();
        Refresh();
    }

    // ---- mys na platne (pozicia v Canvas = px dokumentu) ----

    private SKPoint3 Pt(Point p, MouseEventArgs e) => new((float)p.X, (float)p.Y,
        _o.PenPressure && e.StylusDevice?.GetStylusPoints(_over) is { Count: > 0 } sp ? sp[^1].PressureFactor : 1);

    private void Down(MouseButtonEventArgs e)
    {
        var p = _start = _cur = e.GetPosition(_over);
        _over.Focus();
        // Capturing the mouse keeps Move and Up arriving when the pointer leaves the canvas.
        _over.CaptureMouse();
        // Each press starts with no history step opened, so every drag becomes its own undo entry.
        _down = true; _step = false;
        switch (_tool)
        {
            case 'V':
                // Clicking empty canvas clears the selection; the chosen layer's position is kept
                // for the drag.
                _sel = Editing.LayerAt(_s.Doc, p.X, p.Y)?.Id;
                if (Sel is { } l) (_ox, _oy) = (l.X, l.Y);
                Refresh();
                break;
            // Cases are tried in order: Alt+click sets the source and clears the stored offset, a
            // clone click without a source only shows a hint, and otherwise the stroke starts.
            case 'S' when Keyboard.Modifiers.HasFlag(ModifierKeys.Alt):
                (_cloneSrc, _cloneOff) = (p, null);
                DrawOverlay();
                break;
            case 'S' when _cloneSrc == null: _status.Text = "Najprv Alt+klik nastavi zdroj klonovania."; break;
            case 'B' or 'S': _stroke = [Pt(p, e)]; break;
            case 'T':
                // The text layer is added at the click point and selected within the same history
                // step.
                Change("Text", d =>
                {
                    var t = Editing.AddTextLayer(d, "Text", 64);
                    (t.X, t.Y, _sel) = (p.X, p.Y, t.Id);
                });
                break;
            case 'W': Wand(p); break;
            case 'A': PenDown(p); break;
        }
    }

    private void Move(MouseEventArgs e)
    {
        if (!_down) return;
        var p = _cur = e.GetPosition(_over);
        // Snapping rounds to the nearest grid line, e.g. step 50 turns 137 into 150; steps below 1
        // disable it.
        double Snap(double v) => _o.Snap && _o.GridStep >= 1 ? Math.Round(v / _o.GridStep) * _o.GridStep : v;
        if (_tool == 'V' && Sel is { } l)
        {
            // New position is the press-time position plus the mouse delta, so the layer keeps its
            // offset from the pointer.
            double x = Snap(_ox + p.X - _start.X), y = Snap(_oy + p.Y - _start.Y);
            DragEdit("Posun", d => (d.Find(l.Id)!.X, d.Find(l.Id)!.Y) = (x, y));
        }
        else if (_tool == 'A' && _node >= 0 && Sel is { } pl) DragEdit("Uzol cesty", d => PenPaths.MoveNode(d, d.Find(pl.Id)!, _node, p.X, p.Y));
        else if (_tool == 'A' && _pen is { Nodes.Count: > 0 }) { _pen.Nodes[^1].SetSmooth(p.X, p.Y); DrawOverlay(); }
        else
        {
            // Brush and clone points accumulate here and are applied only on release.
            _stroke?.Add(Pt(p, e));
            DrawOverlay();
        }
    }

    private void Up(MouseButtonEventArgs e)
    {
        if (!_down) return;
        _down = false;
        _over.ReleaseMouseCapture();
        var p = e.GetPosition(_over);
        // Drag size lets shape and gradient tools ignore clicks that barely moved.
        double w = Math.Abs(p.X - _start.X), h = Math.Abs(p.Y - _start.Y);
        // Brush size is in document pixels; Pixels.Scale converts it to the layer bitmap's pixels.
        if (_stroke != null && _tool == 'B')
            PixelEdit("Stetec", true, (l, b) => Pixels.Brush(b, Local(l, b), _o.BrushSize * Pixels.Scale(l, b), _o.BrushSoftness, _o.BrushOpacity,
                MediaAssets.Color(_o.Color, SKColors.Black)));
        else if (_stroke != null && _tool == 'S')
        {
            // Aligned mode reuses the previous offset; otherwise it is source minus this stroke's
            // start, e.g. source (100, 100) and start (300, 120) give (-200, -20).
            var off = _o.CloneAligned && _cloneOff is { } o ? o : _cloneSrc!.Value - _start;
            _cloneOff = off;
            // The offset becomes a layer-pixel delta as the difference of two mapped points, so
            // the layer's rotation and scale apply to it.
            PixelEdit("Klon", false, (l, b) => Pixels.Clone(b, Local(l, b),
                Pixels.ToLayer(l, b, _start.X + off.X, _start.Y + off.Y) - Pixels.ToLayer(l, b, _start.X, _start.Y),
                _o.BrushSize * Pixels.Scale(l, b), _o.BrushSoftness, _o.BrushOpacity));
        }
        else if (_tool == 'U' && w > 2 && h > 2)
            Change("Tvar", d =>
            {
                // The shape is centered on the midpoint of the drag and sized by the drag box.
                var l = Editing.AddShapeLayer(d, _o.ShapeKind, w, h, _o.ShapeFill, _o.ShapeStroke);
                (l.X, l.Y, l.Shape!.StrokeWidth, _sel) = ((p.X + _start.X) / 2, (p.Y + _start.Y) / 2, _o.ShapeStrokeWidth, l.Id);
            });
        else if (_tool == 'G' && w + h > 2)
            PixelEdit("Prechod", true, (l, b) =>
            {
                // With "to transparent" the end colour is the start colour at alpha 0, so only
                // opacity fades.
                var from = MediaAssets.Color(_o.GradientFrom, SKColors.Black);
                Pixels.Gradient(b, Pixels.ToLayer(l, b, _start.X, _start.Y), Pixels.ToLayer(l, b, p.X, p.Y), _o.GradientKind == "radial",
                    from, _o.GradientToTransparent ? from.WithAlpha(0) : MediaAssets.Color(_o.GradientTo, SKColors.White));
            });
        _stroke = null;
        _node = -1;
        // A drag that edited the document needs a full Refresh to update the panel; otherwise only
        // the overlay changes.
        if (_step) Refresh(); else DrawOverlay();
    }

    /// Tah v px bitmapy vrstvy.
    private List<SKPoint3> Local(Layer l, SKBitmap b) =>
        _stroke!.Select(q => { var m = Pixels.ToLayer(l, b, q.X, q.Y); return new SKPoint3(m.X, m.Y, q.Z); }).ToList();

    private void Wand(Point p)
    {
        // The wand works only on the selected layer's bitmap; the loaded copy is disposed when
        // this method returns.
        using var b = Sel is { } l ? Pixels.Load(_s.Doc, l) : null;
        if (b == null) { _status.Text = "Palicka pracuje na vybranej bitmapovej vrstve."; return; }
        // Outside the bitmap the click leaves no selection; inside, the wand result is feathered
        // by a radius scaled to layer pixels.
        var q = Pixels.ToLayer(Sel!, b, p.X, p.Y);
        _mask = q.X < 0 || q.Y < 0 || q.X >= b.Width || q.Y >= b.Height ? null
            : Pixels.Feather(Pixels.Wand(b, (int)q.X, (int)q.Y, _o.WandTolerance, _o.WandContiguous), b.Width, _o.Feather * Pixels.Scale(Sel!, b));
        // The owner is recorded even when the mask is null, so Refresh and Delete can check it.
        _maskLayer = _sel;
        if (_mask != null)
        {
            var px = new byte[_mask.Length * 4];
            // Each tint pixel takes its alpha from the mask weight, up to 120 of 255, so the image
            // stays visible underneath.
            for (int i = 0; i < _mask.Length; i++) (px[i * 4], px[i * 4 + 1], px[i * 4 + 3]) = (255, 140, (byte)(_mask[i] * 120));
            _tint = BitmapSource.Create(b.Width, b.Height, 96, 96, PixelFormats.Bgra32, null, px, b.Width * 4);
        }
        DrawOverlay();
    }

    private void ClearSelected()
    {
        // Delete needs a mask whose layer still exists.
        if (_mask == null || _maskLayer == null || _s.Doc.Find(_maskLayer) is not { } l) return;
        using var b = Pixels.Load(_s.Doc, l);
        // If the layer's bitmap changed size since the selection, the mask no longer lines up and
        // nothing is cleared.
        if (b == null || b.Width * b.Height != _mask.Length) return;
        Pixels.Clear(b, _mask);
        _s.SetLayerBitmap("Vymazat vyber", l.Id, b);
        Refresh();
    }

    private void PenDown(Point p)
    {
        // Hit radius is 8 screen pixels converted through zoom, so it feels the same at any zoom.
        bool Near(PathNode n) => Math.Abs(n.X - p.X) * Zoom < 8 && Math.Abs(n.Y - p.Y) * Zoom < 8;
        // With no path in progress, a click near a node of the selected path layer starts dragging
        // that node (the assignment sets _node) instead of beginning a new path.
        if (_pen == null && Sel is { Shape.Path: not null } l && (_node = PenPaths.DocPath(l).Nodes.FindIndex(Near)) >= 0) return;
        _pen ??= PenPaths.Create("Cesta " + (_s.Doc.Paths.Count + 1));
        // Clicking the first node of a path with at least two nodes closes and finishes it.
        if (_pen.Nodes.Count > 1 && Near(_pen.Nodes[0])) { _pen.Closed = true; FinishPen(); return; }
        _pen.Nodes.Add(PathNode.Corner(p.X, p.Y));
        DrawOverlay();
    }

    /// Cesta ide do Document.Paths a ako tvarova vrstva navrch (otvorena bez vyplne).
    private void FinishPen()
    {
        var path = _pen;
        _pen = null;
        // A path with fewer than two nodes is dropped without a history step.
        if (path is not { Nodes.Count: > 1 }) { DrawOverlay(); return; }
        Change("Cesta pera", d =>
        {
            d.Paths.Add(path);
            // Closed paths get fill and stroke; open ones get no fill and use the stroke colour,
            // or the fill colour when no stroke is set, so they stay visible.
            var l = PenPaths.ToShapeLayer(path, path.Closed ? _o.ShapeFill : null, path.Closed ? _o.ShapeStroke : _o.ShapeStroke ?? _o.ShapeFill, _o.ShapeStrokeWidth);
            d.Layers.Add(l);
            _sel = l.Id;
        });
    }

    // ---- zmeny dokumentu ----

    private void Change(string label, Action<Document> a)
    {
        _s.Edit(label, a);
        Refresh();
    }

    /// Tah mysou je jeden krok historie: prva zmena ho otvori cez Session.Edit, dalsie ho doplnia.
    private void DragEdit(string label, Action<Document> a)
    {
        // Only the first call snapshots through Session.Edit; later ones mutate the same document,
        // so one undo returns to the state before the drag. Render instead of Refresh keeps
        // dragging light.
        if (_step) a(_s.Doc); else _s.Edit(label, a);
        _step = true;
        Render();
        DrawOverlay();
    }

    /// Pixelova uprava vybranej bitmapovej vrstvy, inak (ked smie) novej priehladnej cez cele platno; jeden krok historie.
    private void PixelEdit(string label, bool mayAdd, Action<Layer, SKBitmap> paint)
    {
        var d = _s.Doc;
        // Only a selected bitmap layer is painted in place.
        var l = Sel is { Kind: "bitmap" } s ? s : null;
        using var b = l != null ? Pixels.Load(d, l) : mayAdd ? Pixels.Blank(d.Width, d.Height) : null;
        if (b == null) { _status.Text = "Vyber bitmapovu vrstvu (subor vrstvy sa neda nacitat)."; return; }
        // For a new layer, a layer covering the canvas at its center makes layer pixels equal
        // document pixels.
        paint(l ?? new Layer { X = d.Width / 2.0, Y = d.Height / 2.0, Width = d.Width, Height = d.Height }, b);
        // An existing layer gets a new file through SetLayerBitmap; otherwise the result becomes a
        // new unscaled layer, which is then selected.
        if (l != null) _s.SetLayerBitmap(label, l.Id, b); else _sel = _s.AddBitmapLayer(b, label, false).Id;
        Refresh();
    }

    private void Shift(int dir)
    {
        // Swaps with the neighbour in the layer list; list order is paint order, so +1 moves a
        // layer up. Moves past either end are ignored.
        int i = _s.Doc.Layers.FindIndex(l => l.Id == _sel), j = i + dir;
        if (i >= 0 && j >= 0 && j < _s.Doc.Layers.Count) Change("Poradie vrstiev", d => (d.Layers[i], d.Layers[j]) = (d.Layers[j], d.Layers[i]));
    }

    // ---- zobrazenie ----

    private void Refresh()
    {
        // After undo, redo or deletion the selected id may no longer exist.
        if (Sel == null) _sel = null;
        if (_maskLayer != null && _s.Doc.Find(_maskLayer) == null) _mask = null;
        Title = "PhotoCore - " + _s.Doc.Name;
        var t = Tools.First(x => x.Key == _tool);
        _status.Text = $"{t.Name} ({t.Key}): {t.Hint}  |  {_s.Doc.Width} x {_s.Doc.Height} px - {_s.Doc.Layers.Count} vrstiev - Ctrl+Z spat - Ctrl+S ulozit - F1 pomoc";
        Render();
        BuildPanel();
        DrawOverlay();
    }

    private void Render()
    {
        try
        {
            // Renders at most 2048 px wide with height from the aspect ratio, e.g. 4000 x 3000
            // gives 2048 x 1536; the Image stretches it back to document size.
            using var bmp = _r.RenderBitmap(_s.Doc, Math.Min(_s.Doc.Width, 2048));
            _view.Source = Ui.ToBitmapSource(bmp);
        }
        catch (Exception ex) { _status.Text = "Dokument sa nepodarilo vykreslit: " + ex.Message; }
    }

    private static SolidColorBrush Hex(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// Skia maps points with column vectors and WPF with row vectors, so SkewY goes to M12 and
    /// SkewX to M21.
    /// </summary>
    private static MatrixTransform Mt(SKMatrix m) => new(m.ScaleX, m.SkewY, m.SkewX, m.ScaleY, m.TransX, m.TransY);

    /// Nad obrazom: vyber palicky, obrys vybranej vrstvy, uzly pera, nahlady tahov, mriezka a pravitka (hrubky v px obrazovky).
    private void DrawOverlay()
    {
        _over.Children.Clear();
        // Before layout the Viewbox has no size, so there is no zoom to draw with.
        if (_box.ActualWidth <= 0) return;
        var d = _s.Doc;
        // k converts screen pixels to document pixels, e.g. zoom 0.25 gives k = 4, so a thickness
        // of k is one screen pixel.
        double k = 1 / Zoom;
        T Add<T>(T el, double x = 0, double y = 0) where T : UIElement { Canvas.SetLeft(el, x); Canvas.SetTop(el, y); _over.Children.Add(el); return el; }
        void Ln(double x1, double y1, double x2, double y2, Brush b) => Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = k });
        void Dot(double x, double y) => Add(new Rectangle { Width = 8 * k, Height = 8 * k, Fill = Brushes.White, Stroke = Ui.Brush("Accent"), StrokeThickness = k }, x - 4 * k, y - 4 * k);
        // The tint is drawn only while its layer exists, placed by that layer's bitmap-to-document
        // transform.
        if (_mask != null && _tint != null && d.Find(_maskLayer!) is { } ml)
            Add(new Image { Source = _tint, Width = _tint.PixelWidth, Height = _tint.PixelHeight, Stretch = Stretch.Fill,
                RenderTransform = Mt(Pixels.ToDoc(ml, _tint.PixelWidth, _tint.PixelHeight)) });
        // The outline is the layer box centered on the origin and then moved by the layer
        // transform, so it follows rotation and scale.
        if (Sel is { } l)
            Add(new Rectangle { Width = l.Width, Height = l.Height, Stroke = Ui.Brush("Accent"), StrokeThickness = 1.5 * k, StrokeDashArray = [4, 3],
                RenderTransform = Mt(SKMatrix.CreateTranslation((float)-l.Width / 2, (float)-l.Height / 2).PostConcat(Editing.Transform(l))) });
        if (_tool == 'A' && _pen == null && Sel is { Shape.Path: not null } pl)
            foreach (var n in PenPaths.DocPath(pl).Nodes) Dot(n.X, n.Y);
        // The path being drawn is previewed with the same Out/In handle pairing as
        // Renderer.BuildPath, without a closing segment.
        if (_pen is { Nodes.Count: > 0 })
        {
            var f = new PathFigure { StartPoint = new Point(_pen.Nodes[0].X, _pen.Nodes[0].Y) };
            for (int i = 1; i < _pen.Nodes.Count; i++)
            {
                var (a, b) = (_pen.Nodes[i - 1], _pen.Nodes[i]);
                f.Segments.Add(new BezierSegment(new Point(a.OutX, a.OutY), new Point(b.InX, b.InY), new Point(b.X, b.Y), true));
            }
            Add(new System.Windows.Shapes.Path { Data = new PathGeometry([f]), Stroke = Ui.Brush("Accent"), StrokeThickness = 2 * k });
            foreach (var n in _pen.Nodes) Dot(n.X, n.Y);
        }
        // The stroke preview uses the brush size in document pixels and ignores pressure.
        if (_stroke != null)
            Add(new Polyline { Points = [.. _stroke.Select(q => new Point(q.X, q.Y))], StrokeThickness = _o.BrushSize, Opacity = 0.5,
                Stroke = _tool == 'B' ? Hex(MediaAssets.Color(_o.Color, SKColors.Black).ToString()) : Brushes.White,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round });
        if (_down && _tool == 'G') Ln(_start.X, _start.Y, _cur.X, _cur.Y, Ui.Brush("Accent"));
        if (_down && _tool == 'U')
            Add(new Rectangle { Width = Math.Abs(_cur.X - _start.X), Height = Math.Abs(_cur.Y - _start.Y), Stroke = Ui.Brush("Accent"), StrokeThickness = k },
                Math.Min(_start.X, _cur.X), Math.Min(_start.Y, _cur.Y));
        if (_tool == 'S' && _cloneSrc is { } cs) Add(new Ellipse { Width = 12 * k, Height = 12 * k, Stroke = Brushes.White, StrokeThickness = 2 * k }, cs.X - 6 * k, cs.Y - 6 * k);
        var grid = Hex("#55FFFFFF");
        // The grid is hidden when its lines would be under 4 screen pixels apart, e.g. step 10 at
        // zoom 0.3.
        if (_o.ShowGrid && _o.GridStep * Zoom >= 4)
        {
            for (double x = _o.GridStep; x < d.Width; x += _o.GridStep) Ln(x, 0, x, d.Height, grid);
            for (double y = _o.GridStep; y < d.Height; y += _o.GridStep) Ln(0, y, d.Width, y, grid);
        }
        if (_o.ShowRulers)
        {
            // Ruler step is the first value at least 60 screen pixels wide, else 5000; at zoom 0.2
            // that gives 500.
            double step = new double[] { 10, 25, 50, 100, 250, 500, 1000, 2500 }.FirstOrDefault(s => s * Zoom >= 60, 5000), band = 18 * k;
            var bg = Hex("#CC1F2229");
            Add(new Rectangle { Width = d.Width, Height = band, Fill = bg });
            Add(new Rectangle { Width = band, Height = d.Height, Fill = bg });
            for (double v = 0; v <= Math.Max(d.Width, d.Height); v += step)
            {
                if (v <= d.Width) { Ln(v, 0, v, band, Ui.Brush("Dim")); Add(new TextBlock { Text = v.ToString(), FontSize = 10 * k }, v + 2 * k, 0); }
                if (v <= d.Height) { Ln(0, v, band, v, Ui.Brush("Dim")); Add(new TextBlock { Text = v.ToString(), FontSize = 10 * k }, 2 * k, v + 2 * k); }
            }
        }
    }

    // ---- panel nastrojov a panel vrstiev ----

    /// Textove pole: zmena sa zapise pri Enter alebo odchode z pola (iba ked sa text zmenil).
    private static TextBox Box(string value, Action<string> set, bool multi = false)
    {
        var b = new TextBox { Text = value, AcceptsReturn = multi, TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap, MinWidth = 56 };
        // value tracks the last committed text, so Commit fires only on a real change; the text
        // passed on is trimmed.
        void Commit() { if (b.Text != value) set((value = b.Text).Trim()); }
        // Tag carries Commit so CommitFocused can flush the focused field before saving.
        b.Tag = (Action)Commit;
        b.LostFocus += (_, _) => Commit();
        // Enter commits single-line fields; multi-line fields commit only on losing focus.
        b.KeyDown += (_, e) => { if (e.Key == Key.Enter && !multi) Commit(); };
        return b;
    }

    /// Pole, ktore ma fokus, zapise svoju hodnotu pred ulozenim (Ctrl+S, zatvorenie okna).
    private void CommitFocused()
    {
        if (FocusManager.GetFocusedElement(this) is TextBox { Tag: Action commit }) commit();
    }

    /// <summary>
    /// A decimal comma is accepted; unparsable input is ignored and nothing changes.
    /// </summary>
    private static TextBox Num(double v, Action<double> set) => Box(v.ToString("0.###", CultureInfo.InvariantCulture),
        s => { if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) set(n); });

    private static ComboBox Pick(string[] items, string value, Action<string> set)
    {
        // A value not in the list shows no selection; set runs only when the choice differs from
        // the last one.
        var c = new ComboBox { ItemsSource = items, SelectedItem = items.Contains(value) ? value : null, MinWidth = 80 };
        c.SelectionChanged += (_, _) => { if (c.SelectedItem is string v && v != value) set(value = v); };
        return c;
    }

    private static CheckBox Check(string label, bool value, Action<bool> set)
    {
        var c = new CheckBox { Content = label, IsChecked = value, Foreground = Ui.Brush("Text"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        c.Click += (_, _) => set(c.IsChecked == true);
        return c;
    }

    private static Button Btn(string text, Action a, bool primary = false)
    {
        var b = Ui.Btn(text, a, primary);
        // Not focusable, so clicking it leaves keyboard focus where it was.
        b.Focusable = false;
        b.Margin = new Thickness(0, 0, 6, 0);
        return b;
    }

    /// Horny riadok: nastroje, nastavenia aktivneho nastroja z ToolOptions, pravitka/mriezka/prichytenie.
    private void BuildBar()
    {
        // Rebuilt on every tool change; each option writes straight into _o and takes effect at
        // the next use.
        _bar.Children.Clear();
        void Opt(string label, UIElement input)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 12, 2) };
            p.Children.Add(new TextBlock { Text = label, Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            p.Children.Add(input);
            _bar.Children.Add(p);
        }
        // Toggles also redraw the overlay so grid and ruler changes show at once.
        void Flag(string label, bool v, Action<bool> set) => _bar.Children.Add(Check(label, v, x => { set(x); DrawOverlay(); }));
        foreach (var t in Tools) _bar.Children.Add(Btn($"{t.Name} ({t.Key})", () => SetTool(t.Key), t.Key == _tool));
        _bar.Children.Add(new Border { Width = 12 });
        if (_tool == 'B') Opt("Farba", Box(_o.Color, v => _o.Color = v));
        if (_tool is 'B' or 'S')
        {
            // Inputs are clamped here: size at least 1, softness and opacity between 0 and 1.
            Opt("Velkost", Num(_o.BrushSize, v => _o.BrushSize = Math.Max(1, v)));
            Opt("Makkost", Num(_o.BrushSoftness, v => _o.BrushSoftness = Math.Clamp(v, 0, 1)));
            Opt("Kryt", Num(_o.BrushOpacity, v => _o.BrushOpacity = Math.Clamp(v, 0, 1)));
            Flag("Tlak pera", _o.PenPressure, v => _o.PenPressure = v);
        }
        if (_tool == 'S') Flag("Zarovnane", _o.CloneAligned, v => _o.CloneAligned = v);
        if (_tool == 'U') Opt("Tvar", Pick(["rect", "ellipse", "star"], _o.ShapeKind, v => _o.ShapeKind = v));
        if (_tool is 'U' or 'A')
        {
            Opt("Vypln", Box(_o.ShapeFill, v => _o.ShapeFill = v));
            Opt("Obrys", Box(_o.ShapeStroke ?? "", v => _o.ShapeStroke = v.Length == 0 ? null : v));
            Opt("Hrubka", Num(_o.ShapeStrokeWidth, v => _o.ShapeStrokeWidth = Math.Max(0, v)));
        }
        if (_tool == 'G')
        {
            Opt("Druh", Pick(["linear", "radial"], _o.GradientKind, v => _o.GradientKind = v));
            Opt("Od", Box(_o.GradientFrom, v => _o.GradientFrom = v));
            Opt("Do", Box(_o.GradientTo, v => _o.GradientTo = v));
            Flag("Do priehladnej", _o.GradientToTransparent, v => _o.GradientToTransparent = v);
        }
        if (_tool == 'W')
        {
            Opt("Tolerancia", Num(_o.WandTolerance, v => _o.WandTolerance = Math.Clamp(v, 0, 1)));
            Flag("Spojite", _o.WandContiguous, v => _o.WandContiguous = v);
            Opt("Okraj", Num(_o.Feather, v => _o.Feather = Math.Max(0, v)));
        }
        _bar.Children.Add(new Border { Width = 12 });
        Flag("Pravitka", _o.ShowRulers, v => _o.ShowRulers = v);
        Flag("Mriezka", _o.ShowGrid, v => _o.ShowGrid = v);
        // The grid step is kept at least 1 and redraws the overlay.
        Opt("Krok", Num(_o.GridStep, v => { _o.GridStep = Math.Max(1, v); DrawOverlay(); }));
        Flag("Prichytit", _o.Snap, v => _o.Snap = v);
    }

    /// Vpravo: vrstvy (vrchna prva), vlastnosti vybranej vrstvy a dokument.
    private void BuildPanel()
    {
        _panel.Children.Clear();
        var d = _s.Doc;
        void Add(UIElement e) => _panel.Children.Add(e);
        Add(Ui.Header("Vrstvy"));
        // Layers are listed in reverse so the layer painted last appears first.
        foreach (var l in Enumerable.Reverse(d.Layers))
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            // Each visibility toggle is its own history step.
            row.Children.Add(Check("", l.Visible, v => Change("Viditelnost", x => x.Find(l.Id)!.Visible = v)));
            var b = Btn(l.Name.Length > 0 ? l.Name : l.Kind, () => { _sel = l.Id; Refresh(); }, l.Id == _sel);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            row.Children.Add(b);
            Add(row);
        }
        if (d.Layers.Count == 0) Add(Ui.Dim("Ziadne vrstvy - pridaj ich nastrojmi."));
        if (Sel is { } s)
        {
            // pole patri vrstve, z ktorej vzniklo (zapis pri odchode z pola moze prist az po vybere inej vrstvy)
            void Set(string label, Action<Layer> a) => Change(label, x => { if (x.Find(s.Id) is { } y) a(y); });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            buttons.Children.Add(Btn("Nahor", () => Shift(1)));
            buttons.Children.Add(Btn("Nadol", () => Shift(-1)));
            buttons.Children.Add(Btn("Zmazat", () => Change("Zmazat vrstvu", x => x.Layers.RemoveAll(y => y.Id == s.Id))));
            Add(buttons);
            // Background removal is offered only for bitmap layers.
            if (s.Kind == "bitmap")
                Add(Btn("Odstranit pozadie", () => Busy("Odstranujem pozadie...", async () =>
                {
                    // U2-Net (chybajuci model stiahne ModelCatalog); vysledok je novy subor vrstvy, Ctrl+Z vrati povodny
                    await _s.RemoveBackgroundAsync(s.Id, new Progress<(double pct, string what)>(x => _status.Text = $"{x.what} ({x.pct:P0})"));
                    return "Pozadie odstranene (Ctrl+Z vrati povodnu vrstvu).";
                })));
            Add(Ui.Header("Vrstva"));
            Add(Ui.Field("Nazov", Box(s.Name, v => Set("Premenovat", x => x.Name = v))));
            Add(Ui.Field("Priehladnost (0-1)", Num(s.Opacity, v => Set("Priehladnost", x => x.Opacity = Math.Clamp(v, 0, 1)))));
            Add(Ui.Field("Prelinanie", Pick(Blends, s.Blend, v => Set("Prelinanie", x => x.Blend = v))));
            Add(Ui.Field("X", Num(s.X, v => Set("Poloha", x => x.X = v))));
            Add(Ui.Field("Y", Num(s.Y, v => Set("Poloha", x => x.Y = v))));
            // The scale field shows ScaleX but sets both axes, with a floor of 0.01.
            Add(Ui.Field("Mierka", Num(s.ScaleX, v => Set("Mierka", x => x.ScaleX = x.ScaleY = Math.Max(0.01, v)))));
            Add(Ui.Field("Rotacia (stupne)", Num(s.RotationDeg, v => Set("Rotacia", x => x.RotationDeg = v))));
            if (s.Text is { } t)
            {
                // Text and size edits re-run Editing.Measure on the layer within the same history
                // step.
                Add(Ui.Field("Text", Box(t.Value, v => Set("Text", x => { x.Text!.Value = v; Editing.Measure(x); }), true)));
                Add(Ui.Field("Velkost", Num(t.Size, v => Set("Velkost textu", x => { x.Text!.Size = Math.Max(1, v); Editing.Measure(x); }))));
                Add(Ui.Field("Farba", Box(t.Color, v => Set("Farba textu", x => x.Text!.Color = v))));
            }
            if (s.Shape is { } sh)
            {
                Add(Ui.Field("Vypln", Box(sh.Fill ?? "", v => Set("Vypln", x => x.Shape!.Fill = v.Length == 0 ? null : v))));
                Add(Ui.Field("Obrys", Box(sh.Stroke ?? "", v => Set("Obrys", x => x.Shape!.Stroke = v.Length == 0 ? null : v))));
                Add(Ui.Field("Hrubka obrysu", Num(sh.StrokeWidth, v => Set("Hrubka obrysu", x => x.Shape!.StrokeWidth = Math.Max(0, v)))));
            }
        }
        Add(Ui.Header("Dokument"));
        Add(Ui.Field("Nazov", Box(d.Name, v => Change("Nazov dokumentu", x => x.Name = v))));
        Add(Ui.Field("Popis", Box(d.Description ?? "", v => Change("Popis", x => x.Description = v.Length == 0 ? null : v), true)));
        // Tags are split on commas with blanks dropped; an empty list is stored as null.
        Add(Ui.Field("Znacky (ciarkou)", Box(string.Join(", ", d.Tags ?? []), v => Change("Znacky", x =>
            x.Tags = v.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList() is { Count: > 0 } ts ? ts : null))));
        // Sends a PNG preview at most 512 px wide with the key from Settings, then writes the
        // returned description and tags as one history step.
        Add(Btn("AI popis a znacky", () => Busy("Posielam nahlad do OpenAI...", async () =>
        {
            // vlastny kluc z Nastaveni; bez neho klient nic nevola a sprava povie, kde ho zadat
            byte[] png;
            using (var bmp = _r.RenderBitmap(_s.Doc, Math.Min(_s.Doc.Width, 512)))
            using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100)) png = data.ToArray();
            var (desc, tags) = await OpenAi.DescribeAsync(Settings.Load().OpenAiKey, png);
            _s.Edit("AI popis a znacky", x => { x.Description = desc; x.Tags = tags; });
            return "Popis a znacky doplnene.";
        })));
    }

    /// Dlha praca (AI): okno pocka, vysledok alebo chyba (odmietnuty kluc, bez siete) ide do stavoveho riadku.
    private async void Busy(string what, Func<Task<string>> work)
    {
        // The window stays disabled until the work finishes; any exception becomes the status
        // message.
        IsEnabled = false;
        _status.Text = what;
        string msg;
        try { msg = await work(); }
        catch (Exception ex) { msg = ex.Message; }
        finally { IsEnabled = true; }
        // Refresh rewrites the status line, so the result message is set after it.
        Refresh();
        _status.Text = msg;
    }
}
