/*
 * Shows a modal form for a new document's name, size and background colour. It creates a document
 * only after the user confirms with valid values. The create button only checks the inputs and
 * sets the dialog result. The boxes are read and Editing.CreateDocument is called only after
 * ShowDialog returns true, so those values have already passed the checks.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoCore.Core;

namespace PhotoCore.Editor;

/// <summary>Novy dokument: nazov, rozmer a pozadie (farba alebo priehladne).</summary>
public static class NewDocumentDialog
{
    /// <summary>Vrati novy (neulozeny) dokument, alebo null pri zruseni.</summary>
    public static Document? Show(Window owner)
    {
        var w = Ui.Dialog(owner, "Novy dokument", 400);
        var name = new TextBox { Text = "Bez nazvu" };
        var width = new TextBox { Text = "1920" };
        var height = new TextBox { Text = "1080" };
        var bg = new TextBox { Text = "#FFFFFF" };
        var transparent = new CheckBox { Content = "Priehladne pozadie", Foreground = Ui.Brush("Text"), Margin = new Thickness(130, 6, 0, 0) };
        var error = Ui.Dim("");
        var p = new StackPanel { Margin = new Thickness(14) };
        p.Children.Add(Ui.Field("Nazov", name));
        p.Children.Add(Ui.Field("Sirka (px)", width));
        p.Children.Add(Ui.Field("Vyska (px)", height));
        p.Children.Add(Ui.Field("Pozadie (#RRGGBB)", bg));
        p.Children.Add(transparent);
        p.Children.Add(error);
        var ok = Ui.Btn("Vytvorit", () =>
        {
            // Rozmer 1 az 20000 px a platna farba, inak dialog ostane otvoreny s chybou.
            if (Ui.Int(width) is < 1 or > 20000 || Ui.Int(height) is < 1 or > 20000) { error.Text = "Rozmer musi byt 1 az 20000 px."; return; }
            // The colour text is checked only when transparency is off, because the colour is not
            // used otherwise.
            if (transparent.IsChecked != true && !SkiaSharp.SKColor.TryParse(bg.Text.Trim(), out _)) { error.Text = "Farba pozadia ma tvar #RRGGBB."; return; }
            w.DialogResult = true;
        }, true);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 10, 0, 0);
        p.Children.Add(ok);
        w.Content = p;
        // Selecting the default name lets the user's typing replace it outright.
        name.SelectAll(); name.Focus();
        if (w.ShowDialog() != true) return null;
        // A blank or whitespace-only name falls back to the default. A transparent background is
        // passed as the literal string "transparent" instead of the colour text.
        return Editing.CreateDocument(name.Text.Trim().Length > 0 ? name.Text.Trim() : "Bez nazvu",
            Ui.Int(width), Ui.Int(height), transparent.IsChecked == true ? "transparent" : bg.Text.Trim());
    }
}
