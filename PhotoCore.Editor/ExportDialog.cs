/*
 * Builds a modal PNG export form for the session's document: width and height boxes filled in from
 * the document, a transparency checkbox, and an export button. Pressing the button checks the
 * size, asks for a file path, renders the document at that size and writes it as PNG. The dialog
 * closes only when the save succeeds. Any failure is shown in the status line and the form stays
 * open.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoCore.Core;

namespace PhotoCore.Editor;

/// <summary>Exportovat PNG: subor, velkost a priehladne pozadie (Renderer -> Raster.SavePng).</summary>
public sealed class ExportDialog : Window
{
    public ExportDialog(Window owner, Session session)
    {
        var d = session.Doc;
        Title = "Exportovat PNG"; Width = 420; SizeToContent = SizeToContent.Height;
        Background = Ui.Brush("Surface"); ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // WPF refuses an Owner window that has not been shown yet, so an unloaded owner is skipped
        // and the dialog opens without one.
        if (owner.IsLoaded) Owner = owner;
        var width = new TextBox { Text = d.Width.ToString() };
        // Only width edits rescale this box. For a 1920x1080 document, typing 960 gives
        // 960*1080/1920 = 540, and the result is never below 1. Editing the height leaves the
        // width unchanged.
        var height = new TextBox { Text = d.Height.ToString() };
        // Zmena sirky prepocita vysku v pomere dokumentu.
        width.TextChanged += (_, _) => { if (Ui.Int(width) > 0) height.Text = Math.Max(1, (int)Math.Round(Ui.Int(width) * (double)d.Height / d.Width)).ToString(); };
        var transparent = new CheckBox { Content = "Priehladne pozadie", IsChecked = d.Background == "transparent",
            Foreground = Ui.Brush("Text"), Margin = new Thickness(130, 6, 0, 0) };
        var status = Ui.Dim("");
        var p = new StackPanel { Margin = new Thickness(14) };
        p.Children.Add(Ui.Field("Sirka (px)", width));
        p.Children.Add(Ui.Field("Vyska (px)", height));
        p.Children.Add(transparent);
        p.Children.Add(status);
        var ok = Ui.Btn("Exportovat...", () =>
        {
            int w = Ui.Int(width), h = Ui.Int(height);
            // Bad sizes and a cancelled save dialog both return without setting DialogResult, so
            // the user can correct the values and try again.
            if (w is < 1 or > 20000 || h is < 1 or > 20000) { status.Text = "Rozmer musi byt 1 az 20000 px."; return; }
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PNG|*.png", FileName = d.Name + ".png" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                using var r = new Renderer();
                // Using declarations are disposed in reverse order, so the bitmap is released
                // before the renderer that produced it.
                using var bmp = r.RenderBitmap(session.Doc, w, h, transparent.IsChecked == true);
                Raster.SavePng(bmp, dlg.FileName);
                DialogResult = true;
            }
            catch (Exception ex) { status.Text = "Export zlyhal: " + ex.Message; }
        }, true);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 10, 0, 0);
        p.Children.Add(ok);
        Content = p;
    }
}
