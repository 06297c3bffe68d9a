/*
 * Offers a fixed set of document templates as buttons; a click builds a new Document through
 * Editing, stores it in Result and closes the window with DialogResult true. Build adds one shape
 * layer sized as a fraction of the canvas, then a title and a subtitle text layer whose font sizes
 * come from the canvas size and text length, so each line roughly fits the width.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoCore.Core;

namespace PhotoCore.Editor;

/// <summary>Sablony: hotovy dokument danej velkosti s tvarom a textami na prepisanie. Result = vybrany dokument.</summary>
public sealed class DocTemplatesWindow : Window
{
    /// <summary>Tvar (fill/stroke, velkost ako podiel rozmeru) stoji pod nadpisom; podnadpis je pod nim na pozadi.</summary>
    private sealed record Tpl(string Name, int W, int H, string Bg, string Shape, double Sw, double Sh,
        string? Fill, string? Stroke, string TitleInk, string SubInk, string Title, string Sub);

    /// <summary>
    /// Sw and Sh are the shape's width and height as fractions of W and H; a template with a Stroke
    /// and no Fill draws the shape as a frame.
    /// </summary>
    private static readonly Tpl[] All =
    {
        new("Instagram prispevok", 1080, 1080, "#1B2433", "ellipse", 0.8, 0.8, "#FF4D5E", null, "#FFFFFF", "#F2F2F5", "VELKY VYPREDAJ", "-30 % na vsetko tento vikend"),
        new("Instagram story", 1080, 1920, "#2B1B3D", "rect", 0.9, 0.22, "#C86BFF", null, "#FFFFFF", "#F2F2F5", "Nova kolekcia", "Potiahni hore"),
        new("YouTube miniatura", 1280, 720, "#101318", "rect", 0.9, 0.4, "#FFD54A", null, "#101318", "#F2F2F5", "5 TIPOV", "ktore musis poznat"),
        new("Plagat A4", 2480, 3508, "#F2F2F5", "rect", 0.9, 0.25, "#4C8DFF", null, "#FFFFFF", "#1B2433", "KONCERT", "Sobota 20:00 - Mestske kulturne stredisko"),
        new("Pozvanka", 1748, 2480, "#FFF8EE", "ellipse", 0.8, 0.5, "#F4C7A1", null, "#5A3E2B", "#5A3E2B", "Pozvanka", "na oslavu - 14. 6. o 18:00"),
        new("Vizitka", 1004, 650, "#FFFFFF", "rect", 1, 0.45, "#1B2433", null, "#FFFFFF", "#1B2433", "Meno Priezvisko", "grafik - +421 900 000 000 - meno@firma.sk"),
        new("Diplom", 3508, 2480, "#FFFDF5", "rect", 0.92, 0.9, null, "#C9A227", "#8A6D12", "#3A2E0A", "DIPLOM", "za vynikajuce vysledky - Meno Priezvisko"),
        new("E-shop produkt", 2000, 2000, "#FFFFFF", "ellipse", 0.75, 0.75, "#EEF2F7", null, "#1B2433", "#4C8DFF", "Nazov produktu", "29,90 EUR"),
    };

    public Document? Result { get; private set; }

    public DocTemplatesWindow(Window owner)
    {
        Title = "Zo sablony"; Width = 640; SizeToContent = SizeToContent.Height;
        Background = Ui.Brush("Bg"); WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (owner.IsLoaded) Owner = owner;
        var grid = new WrapPanel { Margin = new Thickness(18) };
        foreach (var t in All)
        {
            // Each button captures its own template, so the built document matches the clicked
            // entry.
            var b = Ui.Btn($"{t.Name}\n{t.W} x {t.H} px", () => { Result = Build(t); DialogResult = true; });
            b.Width = 190; b.Height = 64; b.Margin = new Thickness(0, 0, 8, 8);
            grid.Children.Add(b);
        }
        Content = grid;
    }

    private static Document Build(Tpl t)
    {
        var d = Editing.CreateDocument(t.Name, t.W, t.H, t.Bg);
        var shape = Editing.AddShapeLayer(d, t.Shape, t.W * t.Sw, t.H * t.Sh, t.Fill, t.Stroke);
        // A stroked frame is centered on the canvas; a filled shape sits at 0.42 of the height,
        // behind the title.
        shape.Y = t.H * (t.Stroke != null ? 0.5 : 0.42);
        // Frame stroke is 1% of the shorter side, e.g. 3508 x 2480 gives 24.8 px.
        if (shape.Shape != null && t.Stroke != null) shape.Shape.StrokeWidth = Math.Min(t.W, t.H) / 100.0;
        // Velkost pisma tak, aby sa text zmestil na sirku (priblizne 0,55 em na znak).
        double size = Math.Min(t.H * 0.13, t.W * 0.8 / (0.55 * t.Title.Length));
        var title = Editing.AddTextLayer(d, t.Title, size);
        title.Y = t.H * 0.42; title.Text!.Color = t.TitleInk;
        // The subtitle is at most half the title size and is limited to 90% of the width at 0.5 em
        // per character.
        var sub = Editing.AddTextLayer(d, t.Sub, Math.Min(size * 0.5, t.W * 0.9 / (0.5 * t.Sub.Length)));
        // For frames the subtitle sits just below the title inside the frame; otherwise it goes
        // lower, on the plain background.
        sub.Y = t.H * (t.Stroke != null ? 0.58 : 0.72); sub.Text!.Color = t.SubInk;
        return d;
    }
}
