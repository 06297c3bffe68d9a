// Priklad VelbeVel.Media: z danych medii zlozi projekt (kazdy subor jeden klip, za sebou, plus jeden titulok),
// vyrenderuje snimku do PNG a exportuje MP4 cez Exporter.
//   VELBEVEL_FFMPEG=/usr/bin/ffmpeg dotnet run --project examples/MakeVideo -- OUT.mp4 SUBOR...
using VelbeVel.Core;
using VelbeVel.Media;

// Needs an output path and at least one input; usage errors exit with code 1.
if (args.Length < 2) { Console.Error.WriteLine("Pouzitie: MakeVideo OUT.mp4 SUBOR..."); return 1; }
if (!FFmpeg.Available) { Console.Error.WriteLine("ffmpeg sa nenasiel - nastav VELBEVEL_FFMPEG."); return 1; }
// All inputs are checked before any probing, so a missing file stops the run before work starts.
if (args[1..].FirstOrDefault(f => !File.Exists(f)) is { } missing) { Console.Error.WriteLine("Subor neexistuje: " + missing); return 1; }
var p = new Project { Name = "MakeVideo", Aspect = "16:9", Canvas = new Canvas { Width = 1280, Height = 720, Fps = 30 } };
long t = 0;
// Clips are laid end to end: a 3 s image and then a 5 s video start at 0 and 3 s, leaving t = 8 s.
// Audio files go to the audio track, yet t still advances by their length.
foreach (var f in args[1..])
{
    var s = await FFmpeg.SourceFromFileAsync(Path.GetFullPath(f));
    p.Sources[s.Id] = s;
    var d = s.Kind == "image" ? 3_000_000 : s.DurationUs;   // obrazok 3 s
    var kind = s.Kind == "audio" ? "audio" : "video";
    p.Track(kind).Clips.Add(new Clip { Id = Editing.NewId(), Kind = kind, SourceId = s.Id, StartUs = t, DurationUs = d, Out = d });
    Console.WriteLine($"{s.Name}: {s.Kind} {s.Width}x{s.Height} od {t / 1e6:0.00} s na {d / 1e6:0.00} s");
    t += d;
}
// The caption spans the whole timeline from 0 to t.
var caption = Editing.MakeTextClip(0, t);
caption.Text = string.Join(" + ", p.Sources.Values.Select(s => s.Name));
caption.Y = 0.85; caption.FontSizePx = 48;
p.Track("text").Clips.Add(caption);

// The frame goes beside the output with the same name, so out.mp4 gives out.png.
var png = Path.ChangeExtension(Path.GetFullPath(args[0]), ".png");
Exporter.RenderPng(p, t / 2, png, 640);
Console.WriteLine($"Snimka {t / 2e6:0.00} s: {png}");
// Progress rewrites one console line with a carriage return; the newline at the start of the next
// message ends it.
var r = await Exporter.RunAsync(p, new ExportOptions(args[0], "720p"), new Progress<double>(x => Console.Write($"\r{x:P0}  ")));
var probe = await FFmpeg.ProbeAsync(r.Path);
Console.WriteLine($"\nExport: {r.Path} {r.Width}x{r.Height}, {r.Bytes} B, {probe.DurationUs / 1e6:0.00} s, zvuk {probe.HasAudio}, {r.Elapsed.TotalSeconds:0.0} s");
return 0;
