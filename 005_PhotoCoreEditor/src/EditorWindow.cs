using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PhotoCore.Core;

namespace PhotoCore.Editor;

/// <summary>Editor dokumentu: vykresleny dokument, Ctrl+S ulozi, ulozi aj pri zatvoreni, F1 pomoc.</summary>
public sealed class EditorWindow : Window
{
    private const string Help = "Ctrl+S - ulozit dokument\nDokument sa ulozi aj pri zatvoreni okna (hub sa potom znova ukaze).\nF1 - tato pomoc";
    private readonly Session _s;
    private readonly Image _view = new() { Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(16) };
    private readonly TextBlock _status = new() { Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };

    public EditorWindow(Session session)
    {
        _s = session;
        Title = "PhotoCore - " + _s.Doc.Name; Width = 1280; Height = 800;
        Background = Ui.Brush("Bg"); WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new DockPanel();
        var footer = new DockPanel { Background = Ui.Brush("Surface"), Height = 30 };
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(_view);
        Content = root;
        _status.Text = $"{_s.Doc.Name} - {_s.Doc.Width} x {_s.Doc.Height} px - {_s.Doc.Layers.Count} vrstiev - Ctrl+S ulozit - F1 pomoc";
        try
        {
            using var r = new Renderer();
            using var bmp = r.RenderBitmap(_s.Doc, null, null, false);
            _view.Source = Ui.ToBitmapSource(bmp);
        }
        catch (Exception ex) { _status.Text = "Dokument sa nepodarilo vykreslit: " + ex.Message; }
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                _status.Text = _s.SaveQuiet() ? "Ulozene: " + _s.Doc.Name : "Ulozenie zlyhalo.";
            else if (e.Key == Key.F1) MessageBox.Show(this, Help, "PhotoCore - pomoc");
        };
        Closing += (_, _) => _s.SaveQuiet();
    }
}
