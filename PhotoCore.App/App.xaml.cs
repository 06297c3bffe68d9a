using System.Windows;
using VelbeVel.Services;

namespace PhotoCore.App;

public partial class App : Application
{
    public static string Version =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    // číselná build verzia pre aktualizátor (0.1.0 -> 100), ako v LanvaVio
    public static int Build
    {
        get
        {
            var v = typeof(App).Assembly.GetName().Version!;
            return v.Major * 10000 + v.Minor * 100 + v.Build;
        }
    }

    /// <summary>Spolocny cloud ucet (ten isty ako VelbeVel) - stav sa nacita pri starte.</summary>
    public static Cloud Cloud { get; } = new();

    /// <summary>Nova verzia po kontrole aktualizacii, inak null.</summary>
    public static RemoteVersion? UpdateAvailable { get; private set; }
    public static event Action? UpdateChecked;

    private async void App_Startup(object sender, StartupEventArgs e)
    {
        if (Environment.GetEnvironmentVariable("VELBEVEL_SOFT") == "1")
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        Device.Version = $"PhotoCore {Version}";
        Device.Build = Build;
        Update.VersionUrl = "https://updates.example/downloads/velbevel/version-photocore.json";

        // logovanie do súboru, vypnutie VELBEVEL_NOLOG
        Log.Enabled = Environment.GetEnvironmentVariable("VELBEVEL_NOLOG") != "1";
        Log.Start();
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Crash("neosetrena vynimka", ex.Exception);
            MessageBox.Show(ex.Exception.Message, "PhotoCore - chyba");
            ex.Handled = true;
        };

        Cloud.Load();
        var hub = new HubWindow();
        hub.Show();
        // argument = cesta k suboru (obrazok, PSD alebo .photocore)
        string? input = e.Args.FirstOrDefault(a => !a.StartsWith("--") && System.IO.File.Exists(a));
        if (input != null) hub.OpenFile(input);

        var (v, avail) = await Update.CheckAsync();
        UpdateAvailable = avail ? v : null;
        UpdateChecked?.Invoke();
    }
}
