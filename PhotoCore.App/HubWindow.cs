/*
 * Builds the start window of the photo editor, which shows every stored document as a clickable
 * card and offers creating, importing, templating and demo documents. Document cards come from
 * Rebuild, which reads DocStore, filters by the search box, renders thumbnails and attaches
 * per-card menu actions; Rebuild runs again after each change to the store and whenever an editor
 * closes. Every way of opening work ends in OpenSession, which hides this window while an
 * EditorWindow owns the Session and shows it again on close. New documents are saved to DocStore
 * before a Session is made, so later reloads by id find them. An update button stays hidden until
 * the app reports an available version, and InstallUpdate then downloads it and shuts the app
 * down.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PhotoCore.Core;
using PhotoCore.Editor;

namespace PhotoCore.App;

/// <summary>Hub: zoznam dokumentov, vytvorenie noveho, otvorenie obrazka, pretiahnutie suboru.</summary>
public sealed class HubWindow : Window
{
    /// <summary>
    /// Holds the document cards; Rebuild clears and refills it on every refresh.
    /// </summary>
    private readonly WrapPanel _grid;
    /// <summary>
    /// Shared status line for counts, progress and error messages from opening, cloud upload,
    /// sending and updating.
    /// </summary>
    private readonly TextBlock _status;
    /// <summary>
    /// Hidden until App.UpdateChecked reports a version; InstallUpdate disables it while a download
    /// runs.
    /// </summary>
    private readonly Button _update;
    /// <summary>
    /// The Session currently in an editor, or null; OpenSession sets it and the editor's Closed
    /// handler clears it.
    /// </summary>
    private Session? _open;

    public HubWindow()
    {
        _grid = new WrapPanel { Margin = new Thickness(16, 8, 16, 16) };
        _status = new TextBlock { Style = Ui.Style("Dim"), Margin = new Thickness(16, 0, 16, 10) };
        // Starts collapsed, so the top bar shows no update entry unless the check later finds one.
        _update = new Button { Content = "Aktualizacia", Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 8, 0) };
        Title = "PhotoCore";
        Width = 1100;
        Height = 720;
        MinWidth = 720;
        MinHeight = 480;
        Background = Ui.Brush("Bg");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The icon file may be missing or unreadable, so any failure is swallowed and the window
        // opens with the default icon.
        try
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri(Path.Combine(AppContext.BaseDirectory, "assets", "photocore.png")));
        }
        catch { /* chybajuca ikona nesmie zhodit okno */ }

        var root = new DockPanel();
        var top = new DockPanel { Background = Ui.Brush("Surface"), Height = 56 };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        brand.Children.Add(new TextBlock { Text = "PhotoCore", FontSize = 20, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        brand.Children.Add(new TextBlock { Text = "obrazkovy editor s vrstvami", Style = Ui.Style("Dim"),
            VerticalAlignment = VerticalAlignment.Center });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        // The handler is async void in effect, so InstallUpdate catches its own errors rather than
        // letting them escape here.
        _update.Click += async (_, _) => await InstallUpdate();
        buttons.Children.Add(_update);
        // _search is a field initializer declared below, but initializers run before the
        // constructor body, so it already exists here.
        buttons.Children.Add(_search);
        _search.TextChanged += (_, _) => Rebuild();
        buttons.Children.Add(Ui.Btn("Nastavenia", () => AiSettingsDialog.Show(this), false,
            "AI sluzby: vlastny OpenAI kluc alebo licencia SolveDor s mesacnym balikom; lokalne modely"));
        buttons.Children.Add(Ui.Btn("Cloud", () =>
            new CloudWindow(this, d => Open(d)).ShowDialog(),
            false, "Dokumenty v cloude - ten isty ucet ako VelbeVel"));
        buttons.Children.Add(Ui.Btn("Davka a akcie...", () =>
            new BatchExportDialog(this).ShowDialog(), false,
            "Viac dokumentov a velkosti naraz, upravy a vodoznak; nastavenie sa da ulozit ako akciu"));
        buttons.Children.Add(Ui.Btn("Otvorit obrazok...", OpenImage, false, "PNG / JPG / WebP -> novy dokument s jednou vrstvou"));
        buttons.Children.Add(Ui.Btn("Otvorit .photocore...", OpenPackage, false, null));
        buttons.Children.Add(Ui.Btn("Zo sablony...", NewFromTemplate, false, "Instagram, story, YouTube, plagat A4, pozvanka, vizitka, diplom, e-shop - hotove vrstvy na prepisanie"));
        var nw = Ui.Btn("Novy dokument", NewDocument, true, null);
        nw.Margin = new Thickness(0);
        buttons.Children.Add(nw);
        // Gives every Button in the row the same 8-pixel right gap; the search TextBox is not a
        // Button and keeps its own margin.
        foreach (var b in buttons.Children.OfType<Button>()) b.Margin = new Thickness(0, 0, 8, 0);
        // Docked right and added before brand, so the buttons keep their width and brand takes the
        // remaining space of the top bar.
        DockPanel.SetDock(buttons, Dock.Right);
        top.Children.Add(buttons);
        top.Children.Add(brand);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var footer = new DockPanel { Background = Ui.Brush("Surface"), Height = 30 };
        footer.Children.Add(new TextBlock
        {
            Text = $"v{App.Version} (build {App.Build}) - SolveDor, s.r.o. - F1 pomoc v editore",
            Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0)
        });
        // Bottom-docked before the scroll area is added, so the scroll area, as the last child,
        // fills whatever space is left.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var stack = new StackPanel();
        stack.Children.Add(_status);
        stack.Children.Add(_grid);
        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        AllowDrop = true;
        // Each dropped path goes through OpenFile, which picks the import route by file extension.
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] fs)
                foreach (var f in fs) OpenFile(f);
        };
        // Only a non-null App.UpdateAvailable reveals the button; a check that finds nothing
        // leaves it collapsed.
        App.UpdateChecked += () =>
        {
            if (App.UpdateAvailable != null)
            {
                _update.Visibility = Visibility.Visible;
                _update.Content = "Aktualizovat na " + App.UpdateAvailable.Version;
            }
        };
        // Ctrl+N and Ctrl+O mirror the New document and Open image buttons.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) NewDocument();
            if (e.Key == Key.O && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) OpenImage();
        };
        // Fills the grid once at startup; later refreshes come from search edits, menu actions and
        // closed editors.
        Rebuild();
    }

    /// <summary>
    /// Every keystroke here triggers a full Rebuild, re-rendering all thumbnails that match.
    /// </summary>
    private readonly TextBox _search = new() { Width = 180, VerticalContentAlignment = VerticalAlignment.Center,
        ToolTip = "Hladat v nazve, popise a znackach (popis a znacky doplni AI v editore)" };

    private void Rebuild()
    {
        _grid.Children.Clear();
        // An empty or all-whitespace query keeps every document; otherwise a document matches when
        // its name, description or any tag contains the query, ignoring case.
        var q = _search.Text.Trim();
        var docs = DocStore.ListAll().Where(d => q.Length == 0
            || d.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (d.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
            || (d.Tags?.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)) ?? false)).ToList();
        // Summarizes the filtered list, so a search with no hits shows the same empty-state hint
        // as an empty store.
        _status.Text = docs.Count == 0
            ? "Zatial ziadne dokumenty - zacni tlacidlom Novy dokument alebo Otvorit obrazok (alebo pretiahni subor sem)."
            : $"{docs.Count} dokumentov";
        // One Renderer serves every thumbnail in this pass and is disposed when Rebuild returns.
        using var renderer = new Renderer();
        foreach (var d in docs)
        {
            var card = new Border
            {
                Width = 220, Margin = new Thickness(0, 0, 14, 14),
                Background = Ui.Brush("Surface"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10), Cursor = Cursors.Hand
            };
            var stack = new StackPanel();
            var thumbHolder = new Border
            {
                Height = 140, CornerRadius = new CornerRadius(6), ClipToBounds = true,
                Background = Ui.Brush("SurfaceHigh")
            };
            try
            {
                // Fits the document into a 200 by 140 box while keeping its aspect; for 1280 by
                // 800 the scale is min(0.15625, 0.175) = 0.15625, giving a 200 by 125 thumbnail.
                var scale = Math.Min(200.0 / d.Width, 140.0 / d.Height);
                // Math.Max keeps each side at least 1 pixel for very thin documents; any render
                // failure leaves the grey holder empty.
                using var thumb = renderer.RenderBitmap(d, Math.Max(1, (int)(d.Width * scale)),
                    Math.Max(1, (int)(d.Height * scale)), false);
                thumbHolder.Child = new Image { Source = Ui.ToBitmapSource(thumb), Stretch = System.Windows.Media.Stretch.Uniform };
            }
            catch { /* chybajuci nahlad ostane prazdny */ }
            stack.Children.Add(thumbHolder);
            stack.Children.Add(new TextBlock { Text = d.Name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis });
            stack.Children.Add(new TextBlock
            {
                Text = $"{d.Width} x {d.Height} px - {d.Layers.Count} vrstiev - "
                     + DateTimeOffset.FromUnixTimeMilliseconds(d.UpdatedAt).ToLocalTime().ToString("d. M. yyyy HH:mm"),
                Style = Ui.Style("Dim"), FontSize = 11
            });
            // At most five tags are shown, joined by a middle dot.
            if (d.Tags is { Count: > 0 })
                stack.Children.Add(new TextBlock { Text = string.Join(" · ", d.Tags.Take(5)), Style = Ui.Style("Dim"), FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
            if (!string.IsNullOrWhiteSpace(d.Description))
                card.ToolTip = d.Description;
            card.Child = stack;
            // Each card's handlers capture their own d, so clicking or a menu item acts on that
            // document only.
            card.MouseLeftButtonUp += (_, _) => Open(d);

            var menu = new System.Windows.Controls.ContextMenu();
            var open = new MenuItem { Header = "Otvorit" };
            open.Click += (_, _) => Open(d);
            var dup = new MenuItem { Header = "Duplikovat" };
            dup.Click += (_, _) =>
            {
                DocStore.Duplicate(d);
                Rebuild();
            };
            var ren = new MenuItem { Header = "Premenovat" };
            ren.Click += (_, _) => Rename(d);
            var exp = new MenuItem { Header = "Exportovat PNG..." };
            exp.Click += (_, _) =>
            {
                // A temporary Session exists only for the modal export dialog and is disposed as
                // soon as the dialog closes.
                using var s = new Session(d);
                new ExportDialog(this, s).ShowDialog();
            };
            var cloud = new MenuItem { Header = "Nahrat do cloudu" };
            // Progress reports route the text part of each update into the status line; the final
            // message or the exception text replaces it.
            cloud.Click += async (_, _) =>
            {
                try
                {
                    _status.Text = "Nahravam do cloudu: " + d.Name;
                    var msg = await CloudWindow.UploadAsync(d, new Progress<(double, string)>(
                        x => _status.Text = x.Item2));
                    _status.Text = msg;
                }
                catch (Exception ex) { _status.Text = "Cloud: " + ex.Message; }
            };
            var toShare = new MenuItem { Header = "Poslat do VelbeVel" };
            toShare.Click += (_, _) =>
            {
                try
                {
                    using var r = new Renderer();
                    // Renders at the document's own size, keeping transparency only when the
                    // background is "transparent".
                    using var bmp = r.RenderBitmap(d, null, null, d.Background == "transparent");
                    // The PNG is written into the cache directory under a name built from the
                    // document id, handed to SharedGraphics.Add, then deleted.
                    var tmp = Path.Combine(DocStore.CacheDir, "velbevel-" + d.Id + ".png");
                    Directory.CreateDirectory(DocStore.CacheDir);
                    Raster.SavePng(bmp, tmp);
                    var g = VelbeVel.Core.SharedGraphics.Add(tmp, d.Name, bmp.Width, bmp.Height, "photocore", d.Id);
                    File.Delete(tmp);
                    _status.Text = "Poslane do VelbeVel: " + g.Name + " - v VelbeVel Kniznica -> Nalepky -> Moje grafiky.";
                }
                catch (Exception ex) { _status.Text = "Poslanie zlyhalo: " + ex.Message; }
            };
            // These two items are added first, so they sit above Open, Duplicate, Rename and
            // Export in the menu.
            menu.Items.Add(cloud); menu.Items.Add(toShare);
            var del = new MenuItem { Header = "Zmazat" };
            // Deletion needs a Yes in the confirmation box; any other answer leaves the store
            // untouched.
            del.Click += (_, _) =>
            {
                if (MessageBox.Show(this, $"Zmazat dokument \"{d.Name}\"?", "PhotoCore", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    DocStore.Delete(d.Id);
                    Rebuild();
                }
            };
            menu.Items.Add(open); menu.Items.Add(dup); menu.Items.Add(ren); menu.Items.Add(exp);
            menu.Items.Add(new Separator());
            menu.Items.Add(del);
            card.ContextMenu = menu;

            _grid.Children.Add(card);
        }
    }

    /// <summary>
    /// Shows a small modal box prefilled with the current name and saves only a non-blank trimmed
    /// result.
    /// </summary>
    private void Rename(Document d)
    {
        var win = new Window { Title = "Premenovat", Width = 360, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
            Background = Ui.Brush("Surface"), ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        var panel = new StackPanel { Margin = new Thickness(14) };
        var box = new TextBox { Text = d.Name };
        var ok = new Button { Content = "OK", Style = Ui.Style("Primary"), Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 5, 14, 5) };
        // Setting DialogResult closes the modal window, so both OK and Enter end ShowDialog with
        // true.
        ok.Click += (_, _) => win.DialogResult = true;
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) win.DialogResult = true; };
        panel.Children.Add(box);
        panel.Children.Add(ok);
        win.Content = panel;
        box.SelectAll();
        box.Focus();
        // A cancelled dialog or a blank name leaves the document unchanged.
        if (win.ShowDialog() == true && box.Text.Trim().Length > 0)
        {
            // Touch runs before Save, and Rebuild then redraws the cards with the new name.
            d.Name = box.Text.Trim();
            Editing.Touch(d);
            DocStore.Save(d);
            Rebuild();
        }
    }

    /// <summary>Dokument zo sablony - ulozi sa a hned otvori.</summary>
    public void NewFromTemplate()
    {
        var dlg = new DocTemplatesWindow(this);
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        // Saved first so that Open, which reloads by id, finds the template document in the store.
        DocStore.Save(dlg.Result);
        Open(dlg.Result);
    }

    /// <summary>Novy dokument cez dialog.</summary>
    private void NewDocument()
    {
        // A null result means the dialog was cancelled, and nothing is created.
        var d = NewDocumentDialog.Show(this);
        if (d == null) return;
        DocStore.Save(d);
        Open(d);
    }

    private void OpenImage()
    {
        // The filter comes from PhotoInput, but OpenFile still decides the route by extension.
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = PhotoInput.OpenFilter };
        if (dlg.ShowDialog(this) == true) OpenFile(dlg.FileName);
    }

    private void OpenPackage()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PhotoCore balik|*.photocore" };
        if (dlg.ShowDialog(this) == true) OpenFile(dlg.FileName);
    }

    /// <summary>
    /// Routes a path by extension: .photocore packages are imported, .psd files rebuilt layer by
    /// layer, and anything else decoded as a single image; failures end in the status line and the
    /// log.
    /// </summary>
    public void OpenFile(string path)
    {
        try
        {
            if (path.EndsWith(".photocore", StringComparison.OrdinalIgnoreCase))
            {
                Open(DocStore.ImportPackage(path));
                return;
            }
            // The PSD is read once only for its size; its bitmaps are disposed, and
            // Session.ImportPsd reads the file again to create the layers.
            if (path.EndsWith(".psd", StringComparison.OrdinalIgnoreCase)) // zlozene graficke subory - vrstvy ostavaju
            {
                var psd = PsdReader.Read(path);
                // Math.Max keeps both sides at least 1 even if the reader reports zero.
                var pdoc = Editing.CreateDocument(System.IO.Path.GetFileNameWithoutExtension(path),
                    Math.Max(1, psd.Width), Math.Max(1, psd.Height), "transparent");
                foreach (var l in psd.Layers) l.Bitmap.Dispose();
                psd.Merged?.Dispose();
                DocStore.Save(pdoc);
                // The document is saved before the Session is created, matching the other creation
                // paths.
                var ps = new Session(pdoc);
                ps.ImportPsd(path, false);
                // Clearing history keeps the import steps from being undoable in the new editor.
                ps.History.Clear();
                OpenSession(ps);
                return;
            }
            // Decoding is done only to learn the pixel size for the new document; the bitmap is
            // disposed right after.
            var bmp = Raster.Decode(path);
            if (bmp == null)
            {
                // Prefers the decoder's own error text and falls back to a generic message with
                // the path.
                _status.Text = Raster.LastDecodeError ?? "Subor sa nepodarilo nacitat: " + path;
                return;
            }
            var doc = Editing.CreateDocument(
                Path.GetFileNameWithoutExtension(path), bmp.Width, bmp.Height, "transparent");
            bmp.Dispose();
            DocStore.Save(doc);
            var s = new Session(doc);
            var layer = s.ImportImage(path, false);
            // A null layer means the import added nothing, and the centering step is skipped.
            if (layer != null)
                s.Edit("Stred", d =>
                {
                    var l = d.Find(layer.Id)!;
                    // Resets scale to 1 and moves the layer to the canvas center; for a 1280 by
                    // 800 image it lands at 640, 400.
                    l.ScaleX = l.ScaleY = 1;
                    l.X = d.Width / 2.0;
                    l.Y = d.Height / 2.0;
                });
            s.History.Clear();
            OpenSession(s);
        }
        catch (Exception ex)
        {
            // Besides the short message in the status line, the full exception text goes to the
            // log under the hub category.
            _status.Text = "Otvorenie zlyhalo: " + ex.Message;
            VelbeVel.Services.Log.Error("hub", "otvorenie zlyhalo", ex.ToString());
        }
    }

    /// <summary>Otvori demo dokument v editore.</summary>
    public void OpenDemo() => OpenSession(DemoSession());

    /// <summary>Demo dokument - gradient, hviezda, elipsa a text.</summary>
    public static Session DemoSession()
    {
        // Saved before the Session is made, so the demo exists in the store like any user
        // document.
        var doc = Editing.CreateDocument("Ukazka", 1280, 800, "#1B2433");
        DocStore.Save(doc);
        var s = new Session(doc);
        // The gradient runs corner to corner over the whole 1280 by 800 bitmap, and the using
        // block disposes the bitmap after it has been passed to AddBitmapLayer.
        using (var bmp = new SkiaSharp.SKBitmap(1280, 800, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul))
        using (var canvas = new SkiaSharp.SKCanvas(bmp))
        using (var grad = SkiaSharp.SKShader.CreateLinearGradient(new SkiaSharp.SKPoint(0, 0),
            new SkiaSharp.SKPoint(1280, 800),
            new[] { new SkiaSharp.SKColor(76, 141, 255), new SkiaSharp.SKColor(200, 107, 255) },
            SkiaSharp.SKShaderTileMode.Clamp))
        {
            canvas.DrawRect(0, 0, 1280, 800, new SkiaSharp.SKPaint { Shader = grad });
            s.AddBitmapLayer(bmp, "Gradient", true);
        }
        // All shape and text layers are added inside one Edit call, and history is cleared
        // afterwards so the demo opens with nothing to undo.
        s.Edit("Ukazka", d =>
        {
            var star = Editing.AddShapeLayer(d, "star", 360, 360, "#FFD54A", null);
            star.X = 320; star.Y = 400; star.RotationDeg = 12;
            var el = Editing.AddShapeLayer(d, "ellipse", 420, 300, "#3ED598", "#FFFFFF");
            el.X = 880; el.Y = 420; el.Opacity = 0.85; el.Blend = "screen";
            var t = Editing.AddTextLayer(d, "PhotoCore", 120);
            t.Text!.FontId = "poppins-bold";
            t.Text.StrokeWidth = 6; t.Text.ShadowBlur = 18; t.Text.ShadowY = 8;
            t.Y = 160;
            var t2 = Editing.AddTextLayer(d, "vrstvy - masky - text - tvary - efekty", 40);
            t2.Text!.FontId = "oswald"; t2.Y = 700; t2.Text.Color = "#F2F2F5";
        });
        // SaveQuiet writes the finished demo before the Session is returned to the caller.
        s.History.Clear();
        s.SaveQuiet();
        return s;
    }

    /// <summary>Demo dokument pre pero (A) a Cesty - obrysove tvary s uzlami.</summary>
    public static Session PenDemoSession()
    {
        var doc = Editing.CreateDocument("Ukazka - pero a cesty", 800, 500, "#1B2433");
        DocStore.Save(doc);
        var s = new Session(doc);
        // The heart is a closed four-node path; the wave below has three nodes and stays open.
        var heart = PenPaths.Create("Srdce");
        var top = PathNode.Corner(400, 170); top.InX = 330; top.InY = 60; top.OutX = 470; top.OutY = 60;
        var rt = PathNode.Corner(560, 170); rt.SetSmooth(560, 280);
        var bot = PathNode.Corner(400, 400);
        var lt = PathNode.Corner(240, 170); lt.SetSmooth(240, 60);
        heart.Nodes.AddRange(new[] { top, rt, bot, lt }); heart.Closed = true;
        var wave = PenPaths.Create("Vlna");
        var a = PathNode.Corner(60, 450); a.SetSmooth(160, 380);
        var b = PathNode.Corner(400, 450); b.SetSmooth(500, 520);
        var c = PathNode.Corner(740, 450); c.SetSmooth(840, 380);
        wave.Nodes.AddRange(new[] { a, b, c });
        s.Edit("Ukazka", d =>
        {
            d.Paths.Add(heart); d.Paths.Add(wave);
            d.Layers.Add(PenPaths.ToShapeLayer(heart, "#FF4D5E", "#FFFFFF", 6));
            // With no fill, the wave renders as a 10-pixel stroke only.
            d.Layers.Add(PenPaths.ToShapeLayer(wave, null, "#3ED598", 10));
            var t = Editing.AddTextLayer(d, "Pero (A) - cesty sa daju upravovat", 34);
            t.Y = 60; t.Text!.Color = "#F2F2F5";
        });
        s.History.Clear();
        s.SaveQuiet();
        return s;
    }

    public void Open(Document d)
    {
        // Reloads the stored copy by id, so the editor sees the latest saved state; if Load
        // returns null, the passed instance is used.
        var fresh = DocStore.Load(d.Id) ?? d;
        OpenSession(new Session(fresh));
    }

    /// <summary>Otvori editor; hub sa skryje a po zatvoreni editora sa znova zobrazi.</summary>
    private void OpenSession(Session s)
    {
        // Only one reference is kept, so opening another editor replaces it.
        _open = s;
        var win = new EditorWindow(s);
        // On close the Session is disposed, the cards are rebuilt to reflect any edits, and the
        // hub reappears.
        win.Closed += (_, _) => { s.Dispose(); _open = null; Rebuild(); Show(); };
        Hide();
        win.Show();
    }

    /// <summary>
    /// Downloads and installs the update reported by App.UpdateAvailable, showing percentage
    /// progress, then shuts the app down.
    /// </summary>
    private async Task InstallUpdate()
    {
        var v = App.UpdateAvailable;
        if (v == null) return;
        // Disabling the button blocks a second click from starting another download; only the
        // failure path turns it back on.
        _update.IsEnabled = false;
        try
        {
            _status.Text = "Stahujem aktualizaciu...";
            await VelbeVel.Services.Update.DownloadAndInstallAsync(v,
                new Progress<double>(p => _status.Text = $"Stahujem aktualizaciu {p * 100:0} %"));
            // Shutdown runs only after the install call returns without an exception.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            _status.Text = "Aktualizacia zlyhala: " + ex.Message;
            _update.IsEnabled = true;
        }
    }
}
