using SkiaSharp;
using VelbeVel.Media;

namespace PhotoCore.Core;

/// Historia uprav: snimky dokumentu (JSON) pred kazdym krokom.
public sealed class History
{
    private readonly List<(string Label, string Json)> _undo = [], _redo = [];

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => CanUndo ? _undo[^1].Label : null;
    public string? RedoLabel => CanRedo ? _redo[^1].Label : null;

    public void Clear() { _undo.Clear(); _redo.Clear(); }

    internal void Push(string label, string json) { _undo.Add((label, json)); _redo.Clear(); }

    /// Presunie krok z jednej strany na druhu; vrati snimok, ktory sa ma obnovit.
    internal static string? Move(List<(string Label, string Json)> from, List<(string Label, string Json)> to, string current)
    {
        if (from.Count == 0) return null;
        var (label, json) = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add((label, current));
        return json;
    }

    internal string? Undo(string current) => Move(_undo, _redo, current);
    internal string? Redo(string current) => Move(_redo, _undo, current);
}

/// Upravovany dokument: kroky s undo/redo, import obrazkov a PSD, ulozenie.
public sealed class Session : IDisposable
{
    /// Undo/Redo dokument nahradia - vzdy citaj Doc znova.
    public Document Doc { get; private set; }
    public History History { get; } = new();
    public bool Dirty { get; private set; }

    public Session(Document doc) => Doc = doc;

    /// Jeden krok historie.
    public void Edit(string label, Action<Document> action)
    {
        var before = DocStore.ToJson(Doc);
        action(Doc);
        History.Push(label, before);
        Editing.Touch(Doc);
        Dirty = true;
    }

    public bool Undo() => Restore(History.Undo(DocStore.ToJson(Doc)));
    public bool Redo() => Restore(History.Redo(DocStore.ToJson(Doc)));

    private bool Restore(string? json)
    {
        if (json == null) return false;
        Doc = DocStore.FromJson(json);
        Editing.Touch(Doc);
        Dirty = true;
        return true;
    }

    /// Obrazok ako nova vrstva; null ked sa neda nacitat (dovod v Raster.LastDecodeError).
    public Layer? ImportImage(string path, bool fit)
    {
        using var bmp = Raster.Decode(path);
        return bmp == null ? null : AddBitmapLayer(bmp, Path.GetFileNameWithoutExtension(path), fit);
    }

    /// Kazda vrstva PSD = bitmapova vrstva na svojom mieste (platno PSD centrovane, pri fit zmensene na dokument).
    public List<Layer> ImportPsd(string path, bool fit)
    {
        var psd = PsdReader.Read(path);
        try
        {
            double s = fit ? Math.Min(Doc.Width / (double)psd.Width, Doc.Height / (double)psd.Height) : 1;
            double ox = (Doc.Width - psd.Width * s) / 2, oy = (Doc.Height - psd.Height * s) / 2;
            var added = new List<Layer>();
            Edit("Import PSD", d =>
            {
                foreach (var pl in psd.Layers)
                {
                    var l = Place(d, pl.Bitmap, pl.Name, ox + (pl.Left + pl.Bitmap.Width / 2.0) * s, oy + (pl.Top + pl.Bitmap.Height / 2.0) * s, s);
                    l.Opacity = pl.Opacity; l.Visible = pl.Visible; l.Blend = pl.Blend;
                    added.Add(l);
                }
                // PSD bez vrstiev: zlozeny obraz
                if (added.Count == 0 && psd.Merged != null)
                    added.Add(Place(d, psd.Merged, Path.GetFileNameWithoutExtension(path), d.Width / 2.0, d.Height / 2.0, s));
            });
            return added;
        }
        finally
        {
            foreach (var l in psd.Layers) l.Bitmap.Dispose();
            psd.Merged?.Dispose();
        }
    }

    /// Kopia bitmapy ako PNG vrstva navrch v strede; fit = zmensit/zvacsit na platno.
    public Layer AddBitmapLayer(SKBitmap bmp, string name, bool fit)
    {
        Layer? l = null;
        Edit("Vrstva " + name, d => l = Place(d, bmp, name, d.Width / 2.0, d.Height / 2.0,
            fit ? Math.Min(d.Width / (double)bmp.Width, d.Height / (double)bmp.Height) : 1));
        return l!;
    }

    /// Pixelova uprava vrstvy: bitmapa do noveho suboru, vrstva nan ukaze v jednom kroku (stary subor ostava pre undo).
    public void SetLayerBitmap(string label, string layerId, SKBitmap bmp)
    {
        var file = SaveLayerFile(Doc, bmp);
        Edit(label, d => d.Find(layerId)!.File = file);
    }

    /// Odstrani pozadie bitmapovej vrstvy (U2-Net, chybajuci model stiahne ModelCatalog): vysledok ako novy subor vrstvy
    /// v jednom kroku (undo vrati povodny). Bez orezania, takze vrstva ostava na svojom mieste. false ked to nie je bitmapa.
    public async Task<bool> RemoveBackgroundAsync(string layerId, IProgress<(double pct, string what)>? progress = null, CancellationToken ct = default)
    {
        if (Doc.Find(layerId) is not { Kind: "bitmap", File: { } src }) return false;
        var file = Editing.NewId() + ".png";
        await BackgroundRemover.RemoveAsync(DocStore.Resolve(Doc, src), DocStore.Resolve(Doc, file), progress, ct, cropToContent: false);
        Edit("Odstranit pozadie", d => d.Find(layerId)!.File = file);
        return true;
    }

    private static string SaveLayerFile(Document d, SKBitmap bmp)
    {
        var file = Editing.NewId() + ".png";
        Directory.CreateDirectory(DocStore.LayersDir(d.Id));
        Raster.SavePng(bmp, DocStore.Resolve(d, file));
        return file;
    }

    private static Layer Place(Document d, SKBitmap bmp, string name, double x, double y, double scale)
    {
        var file = SaveLayerFile(d, bmp);
        var l = new Layer { Id = Editing.NewId(), Name = name, Kind = "bitmap", File = file, X = x, Y = y,
            Width = bmp.Width, Height = bmp.Height, ScaleX = scale, ScaleY = scale };
        d.Layers.Add(l);
        return l;
    }

    /// Ulozi bez vynimky (false pri chybe).
    public bool SaveQuiet()
    {
        try { DocStore.Save(Doc); Dirty = false; return true; }
        catch { return false; }
    }

    public void Dispose()
    {
        if (Dirty) SaveQuiet();
    }
}
