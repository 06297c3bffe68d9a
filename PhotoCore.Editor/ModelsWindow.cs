/*
 * Lists every entry of ModelCatalog.All as a card with its name, purpose, apps and size. A ready
 * model gets a delete button, and any other model gets download and import-from-file buttons. Each
 * action calls into ModelCatalog and then rebuilds the whole list, so the cards show the catalog's
 * current state instead of being patched one by one. A single busy flag lets only one download run
 * at a time. The bottom status line reports progress stages, success and error messages.
 */
using System.Windows;
using System.Windows.Controls;
using VelbeVel.Media;

namespace PhotoCore.Editor;

/// <summary>Offline AI modely (spolocne s VelbeVel / LanvaVio / PhotoCore): stav, stiahnutie, zmazanie, import zo suboru.</summary>
public sealed class ModelsWindow : Window
{
    private readonly StackPanel _list = new() { Margin = new Thickness(18) };
    private readonly TextBlock _status = new() { Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 0, 18, 10) };
    /// <summary>
    /// Set while a download is running, so further download clicks return at once instead of
    /// queuing.
    /// </summary>
    private bool _busy;

    public ModelsWindow(Window owner)
    {
        Title = "Offline AI modely"; Width = 720; Height = 560;
        Background = Ui.Brush("Bg"); WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (owner.IsLoaded) Owner = owner;
        var root = new DockPanel();
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        // The status line is docked and added first, so the scroll viewer, as the last child,
        // fills the remaining space.
        root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Render();
    }

    private void Render()
    {
        _list.Children.Clear();
        _list.Children.Add(Ui.Dim("Modely su v " + ModelCatalog.Dir + " a zdielaju ich vsetky programy. Stiahnu sa len raz."));
        foreach (var m in ModelCatalog.All)
        {
            bool ready = ModelCatalog.Ready(m);
            var card = new Border { Background = Ui.Brush("Surface"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6) };
            var line = new DockPanel();
            var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (ready) btns.Children.Add(Ui.Btn("Zmazat", () => { ModelCatalog.Remove(m); Render(); }));
            else
            {
                btns.Children.Add(Ui.Btn("Stiahnut", () => _ = Download(m), true, ModelCatalog.Mb(m.Bytes)));
                btns.Children.Add(Ui.Btn("Zo suboru...", () => Import(m), false, "Ak sa model neda stiahnut: vyber subor " + m.File));
            }
            // Gives every button in the row the same left gap, whichever set of buttons was added.
            foreach (var b in btns.Children.OfType<Button>()) b.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(btns, Dock.Right);
            // The buttons are added before the texts so that the texts, as the last child, take
            // the width left of the docked buttons.
            line.Children.Add(btns);
            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = m.Name + (ready ? "  -  pripraveny" : "  -  nie je stiahnuty"), FontWeight = FontWeights.SemiBold });
            texts.Children.Add(new TextBlock { Text = $"{m.Purpose}\n{m.Apps}  -  {ModelCatalog.Mb(m.Bytes)}", Style = Ui.Style("Dim"), FontSize = 11, TextWrapping = TextWrapping.Wrap });
            line.Children.Add(texts);
            card.Child = line;
            _list.Children.Add(card);
        }
    }

    private async Task Download(ModelCatalog.Model m)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Progress<T> captures the UI context when it is created here, so each stage text can
            // be written straight into the status line.
            await ModelCatalog.EnsureAsync(m, new Progress<(double p, string stage)>(x => _status.Text = x.stage));
            _status.Text = m.Name + " je pripraveny.";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _busy = false; Render(); }
    }

    private void Import(ModelCatalog.Model m)
    {
        // The first filter uses the model's file name as its pattern, so only a file with that
        // exact name is listed unless the user switches to all files.
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = m.Name, Filter = "Model|" + m.File + "|Vsetky subory|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try { ModelCatalog.Import(m, dlg.FileName); _status.Text = m.Name + " je pripraveny."; }
        catch (Exception ex) { _status.Text = ex.Message; }
        // The list is rebuilt even after an import error, but not when the file dialog was
        // cancelled.
        Render();
    }
}
