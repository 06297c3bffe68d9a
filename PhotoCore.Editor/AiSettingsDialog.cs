/*
 * Builds and shows a modal settings window with three sections: an OpenAI key kept in Settings,
 * licence activation through License, and a button that opens ModelsWindow. Settings and License
 * are loaded once when the dialog opens, and every button handler works on those same instances,
 * reporting results in status text blocks instead of throwing.
 */
using System.Windows;
using System.Windows.Controls;
using VelbeVel.Services;

namespace PhotoCore.Editor;

/// <summary>Nastavenia AI sluzieb: vlastny OpenAI kluc (settings.json), licencia (License) a lokalne modely.</summary>
public static class AiSettingsDialog
{
    public static void Show(Window owner)
    {
        var w = Ui.Dialog(owner, "Nastavenia - AI sluzby", 520);
        w.Background = Ui.Brush("Bg");
        var settings = Settings.Load();
        var license = new License();
        license.Load();
        var p = new StackPanel { Margin = new Thickness(18) };

        p.Children.Add(Ui.Header("Vlastny OpenAI kluc"));
        p.Children.Add(Ui.Dim("AI funkcie pouziju tvoj kluc priamo; ulozi sa do nastaveni programu na tomto PC."));
        // PasswordBox keeps the stored key masked while it is edited.
        var key = new PasswordBox { Password = settings.OpenAiKey ?? "" };
        var keyStatus = Ui.Dim("");
        p.Children.Add(Ui.Field("OpenAI kluc", key));
        p.Children.Add(Ui.Btn("Ulozit kluc", () =>
        {
            // A blank or whitespace-only entry stores null, which the status then reports as a
            // removed key.
            settings.OpenAiKey = key.Password.Trim().Length > 0 ? key.Password.Trim() : null;
            // Save failures are shown in the dialog rather than propagated.
            try { settings.Save(); keyStatus.Text = settings.OpenAiKey != null ? "Kluc ulozeny." : "Kluc odstraneny."; }
            catch (Exception ex) { keyStatus.Text = "Neulozilo sa: " + ex.Message; }
        }));
        p.Children.Add(keyStatus);

        p.Children.Add(Ui.Header("Licencia (mesacny balik)"));
        var state = Ui.Dim("");
        // The status is rebuilt from License's current properties after each action; Message takes
        // precedence over Reason, and extra goes on its own last line.
        void ShowState(string? extra = null) => state.Text =
            (license.Locked ? "Licencia nie je aktivna" : "Stav: " + license.Status)
            + (license.KeyHint != null ? "  -  kluc " + license.KeyHint : "")
            + (license.Offline ? "  -  server nedostupny" : "")
            + ((license.Message ?? license.Reason) is { } msg ? "\n" + msg : "")
            + (extra != null ? "\n" + extra : "");
        ShowState();
        var licKey = new TextBox();
        p.Children.Add(state);
        p.Children.Add(Ui.Field("Licencny kluc", licKey));
        var row = new WrapPanel();
        row.Children.Add(Ui.Btn("Aktivovat", async () =>
        {
            // An empty key is rejected locally before any activation call.
            if (licKey.Text.Trim().Length == 0) { ShowState("Zadaj licencny kluc."); return; }
            var (ok, err) = await license.ActivateAsync(licKey.Text);
            ShowState(ok ? "Zariadenie je aktivovane." : err);
        }, true));
        row.Children.Add(Ui.Btn("Overit", async () => { await license.CheckAsync(); ShowState(); }));
        row.Children.Add(Ui.Btn("Deaktivovat toto PC", async () => { await license.DeactivateAsync(); ShowState("Zariadenie je deaktivovane."); }));
        p.Children.Add(row);

        p.Children.Add(Ui.Header("Lokalne modely"));
        p.Children.Add(Ui.Dim("Offline modely (pozadie, vyber oblohy, zvacsenie, odstranenie objektu) - spolocne s VelbeVel a LanvaVio."));
        p.Children.Add(Ui.Btn("Offline AI modely...", () => new ModelsWindow(w).ShowDialog()));
        // Buttons inside the WrapPanel are not direct children of p, so both collections are
        // combined to give every button the same alignment and spacing.
        foreach (var b in p.Children.OfType<Button>().Concat(row.Children.OfType<Button>()))
        {
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Margin = new Thickness(0, 6, 6, 0);
        }
        w.Content = p;
        w.ShowDialog();
    }
}
