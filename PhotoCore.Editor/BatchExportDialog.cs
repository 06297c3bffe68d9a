/*
 * Modal window that exports the documents ticked in a list as PNG files into a chosen folder, at
 * one or more widths, with colour adjustment sliders and a text watermark. Current reads the
 * controls into a BatchAction and Apply writes one back; named actions live in the Settings
 * dictionary Actions, so choosing one in the combo box fills every control and the name field.
 * Export validates the selection and widths, then runs BatchExport.Run on a worker thread and
 * shows progress in the status line.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoCore.Core;
using VelbeVel.Core;

namespace PhotoCore.Editor;

/// <summary>Davka: viac dokumentov a sirok naraz, upravy farieb (ColorMatrix) a textovy vodoznak -> PNG do priecinka.
/// Nastavenie sa da ulozit ako pomenovanu akciu a znova vybrat.</summary>
public sealed class BatchExportDialog : Window
{
    /// <summary>
    /// Multiple selection lets any subset be exported; every stored document is added pre-selected,
    /// with the Document itself in Tag.
    /// </summary>
    private readonly ListBox _docs = new() { Height = 180, SelectionMode = SelectionMode.Multiple };
    private readonly TextBox _widths = new(), _watermark = new(), _name = new();
    private readonly Slider _bright = Adj(), _contrast = Adj(), _sat = Adj(), _temp = Adj();
    private readonly ComboBox _actions = new();
    private readonly TextBlock _status = Ui.Dim("");
    private readonly Settings _settings = Settings.Load();

    /// <summary>
    /// Each adjustment ranges from -1 to 1.
    /// </summary>
    private static Slider Adj() => new() { Minimum = -1, Maximum = 1, SmallChange = 0.05, LargeChange = 0.1 };

    public BatchExportDialog(Window owner)
    {
        Title = "Davka a akcie"; Width = 560; SizeToContent = SizeToContent.Height;
        Background = Ui.Brush("Bg"); WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (owner.IsLoaded) Owner = owner;
        foreach (var d in DocStore.ListAll())
            _docs.Items.Add(new ListBoxItem { Content = $"{d.Name}  ({d.Width} x {d.Height})", Tag = d, IsSelected = true });
        foreach (var k in _settings.Actions.Keys) _actions.Items.Add(k);
        // Choosing a saved action loads all its values and puts its name in the name field, ready
        // to be overwritten.
        _actions.SelectionChanged += (_, _) =>
        {
            if (_actions.SelectedItem is string k && _settings.Actions.TryGetValue(k, out var a)) { Apply(a); _name.Text = k; }
        };
        // Fills the controls from a default BatchAction before any action is picked.
        Apply(new BatchAction());

        var p = new StackPanel { Margin = new Thickness(18) };
        p.Children.Add(Ui.Field("Akcia", _actions));
        p.Children.Add(Ui.Header("Dokumenty"));
        p.Children.Add(_docs);
        p.Children.Add(Ui.Header("Velkosti a upravy"));
        p.Children.Add(Ui.Field("Sirky (px, ciarkou)", _widths));
        p.Children.Add(Ui.Field("Jas", _bright));
        p.Children.Add(Ui.Field("Kontrast", _contrast));
        p.Children.Add(Ui.Field("Sytost", _sat));
        p.Children.Add(Ui.Field("Teplota", _temp));
        p.Children.Add(Ui.Field("Vodoznak (text)", _watermark));
        var save = Ui.Btn("Ulozit akciu", SaveAction, false, "Ulozi sirky, upravy a vodoznak pod tymto nazvom");
        save.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(save, Dock.Right);
        var row = Ui.Field("Nazov akcie", _name);
        // The save button shares the row of the name field, docked to its right.
        row.Children.Insert(1, save);
        p.Children.Add(row);
        p.Children.Add(_status);
        var go = Ui.Btn("Exportovat do priecinka...", () => _ = Export(), true);
        go.HorizontalAlignment = HorizontalAlignment.Right;
        p.Children.Add(go);
        Content = p;
    }

    private void Apply(BatchAction a)
    {
        _widths.Text = a.Widths; _watermark.Text = a.Watermark;
        _bright.Value = a.Adjust.Brightness; _contrast.Value = a.Adjust.Contrast;
        _sat.Value = a.Adjust.Saturation; _temp.Value = a.Adjust.Temperature;
    }

    private BatchAction Current() => new()
    {
        Widths = _widths.Text.Trim(), Watermark = _watermark.Text.Trim(),
        Adjust = new ColorAdjust { Brightness = _bright.Value, Contrast = _contrast.Value, Saturation = _sat.Value, Temperature = _temp.Value }
    };

    private void SaveAction()
    {
        var name = _name.Text.Trim();
        if (name.Length == 0) { _status.Text = "Zadaj nazov akcie."; return; }
        // Saving under an existing name overwrites that action without adding a second combo
        // entry.
        if (!_settings.Actions.ContainsKey(name)) _actions.Items.Add(name);
        _settings.Actions[name] = Current();
        try { _settings.Save(); _status.Text = "Akcia ulozena: " + name; }
        catch (Exception ex) { _status.Text = "Akcia sa neulozila: " + ex.Message; }
    }

    private async Task Export()
    {
        var docs = _docs.SelectedItems.Cast<ListBoxItem>().Select(i => (Document)i.Tag).ToList();
        var a = Current();
        // Widths may be separated by commas, semicolons or spaces; an unparsable item becomes 0,
        // so the range check rejects the whole list, e.g. "800, 1200;abc" gives [800, 1200, 0].
        var widths = a.Widths.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var v) ? v : 0).ToList();
        if (docs.Count == 0) { _status.Text = "Vyber aspon jeden dokument."; return; }
        if (widths.Count == 0 || widths.Any(w => w is < 1 or > 20000)) { _status.Text = "Sirky su cisla 1 az 20000 oddelene ciarkou."; return; }
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Priecinok pre PNG" };
        if (dlg.ShowDialog(this) != true) return;
        // The window stays disabled for the whole run and is re-enabled in finally, also after a
        // failure.
        IsEnabled = false;
        var progress = new Progress<string>(s => _status.Text = s);
        try
        {
            // The Progress was created on the UI thread, so status updates from the worker are
            // posted back there; the result is the number of files written.
            int n = await Task.Run(() => BatchExport.Run(docs, widths, a.Adjust, a.Watermark, dlg.FolderName, progress));
            _status.Text = $"Hotovo: {n} PNG v {dlg.FolderName}";
        }
        catch (Exception ex) { _status.Text = "Davka zlyhala: " + ex.Message; }
        finally { IsEnabled = true; }
    }
}
