/*
 * Configures rendering, version info and logging at startup, then either runs a headless audio
 * self-test and exits or opens the main window. The self-test loads a file, normalizes it, trims
 * silence, denoises it through an FFmpeg filter, fades both ends, saves it and prints a summary to
 * stderr.
 */
using System.Linq;
using System.Windows;
using VelbeVel.Services;
using LanvaVio.Core;

namespace LanvaVio.App;

public partial class App : Application
{
    public static string Version =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    // číselná build verzia pre aktualizátor (0.1.0 -> 100)
    public static int Build
    {
        get
        {
            var v = typeof(App).Assembly.GetName().Version;
            // Packs the version into one integer; for example, 1.2.3 gives 10000 + 200 + 3 =
            // 10203. Minor and Build must stay below 100 for the ordering to hold.
            return v.Major * 10000 + v.Minor * 100 + v.Build;
        }
    }

    private void App_Startup(object sender, StartupEventArgs e)
    {
        // Software rendering applies only when the variable is exactly "1".
        if (System.Environment.GetEnvironmentVariable("VELBEVEL_SOFT") == "1")
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        VelbeVel.Services.Device.Version = $"LanvaVio {Version}";
        VelbeVel.Services.Device.Build = Build;
        VelbeVel.Services.Update.VersionUrl = "https://updates.example/downloads/velbevel/version-lanvavio.json";

        // logovanie do súboru, vypnutie VELBEVEL_NOLOG
        bool selfTest = e.Args.Contains("--selftest");
        // The self-test flag turns logging off whatever VELBEVEL_NOLOG says.
        Log.Enabled = !selfTest && System.Environment.GetEnvironmentVariable("VELBEVEL_NOLOG") != "1";
        if (!selfTest) Log.Start();

        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Crash("neosetrena vynimka", ex.Exception);
            MessageBox.Show(ex.Exception.Message, "LanvaVio - chyba");
            // Marking the exception handled keeps the app running after the message box.
            ex.Handled = true;
        };

        // samotest: lanvavio --selftest in out  (CLI recept pre audio modul)
        int st = System.Array.IndexOf(e.Args, "--selftest");
        // The flag needs both an input and an output path after it; otherwise startup falls
        // through to the window, still with logging off.
        if (st >= 0 && st + 2 < e.Args.Length)
        {
            try
            {
                // Each async call runs on the thread pool and is awaited synchronously, so it
                // never needs the blocked UI thread.
                var b = System.Threading.Tasks.Task.Run(() => AudioIO.LoadAsync(e.Args[st + 1])).GetAwaiter().GetResult();
                double sec0 = b.Seconds;
                Ops.Normalize(b, 0, b.Frames, -1);            // na -1 dB
                double clip = Ops.RemoveSilence(b, double.NaN, 0.6, 0.25);  // strihanie ticha
                // potlacenie sumu (FFmpeg afftdn)
                var den = System.Threading.Tasks.Task.Run(() => AudioIO.FilterAsync(b, "afftdn=nr=12")).GetAwaiter().GetResult();
                Ops.Fade(den, 0, den.ToFrame(0.5), true, "log");
                Ops.Fade(den, den.Frames - den.ToFrame(0.5), den.Frames, false, "log");
                System.Threading.Tasks.Task.Run(() => AudioIO.SaveAsync(den, e.Args[st + 2])).GetAwaiter().GetResult();
                System.Console.Error.WriteLine(
                    $"selftest {sec0:0.00} s -> {den.Seconds:0.00} s (ticho -{clip:0.00} s), " +
                    $"spicka {Ops.ToDb(Ops.Peak(den, 0, den.Frames)):0.0} dB -> {e.Args[st + 2]}");
                // Exit code 0 means success and the catch returns 1; the return below keeps the
                // window from opening.
                Shutdown(0);
            }
            catch (System.Exception ex) { System.Console.Error.WriteLine(ex.ToString()); Shutdown(1); }
            return;
        }

        var w = new MainWindow();
        w.Show();
        // argument = cesta k audio suboru (najdena aj medzi argumentmi navyse, napr. --soft z PowerShellu)
        string? input = e.Args.FirstOrDefault(a => !a.StartsWith("--") && System.IO.File.Exists(a));
        if (input != null) _ = w.OpenAsync(input);
    }
}
