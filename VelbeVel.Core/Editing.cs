using System.Text.Json;

namespace VelbeVel.Core;

/// <summary>Upravy projektu. Cas v µs; hlavna stopa "video" je magneticka (bez medzier).</summary>
public static class Editing
{
    public const double DuckGain = 0.3;     // hlasitost ostatnych klipov pocas ducking klipu
    public const long DuckRampUs = 200_000; // nabeh/dobeh stisenia

    public static string NewId() => "id-" + Guid.NewGuid().ToString("N")[..12];

    public static void Touch(Project p) => p.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Hlboka kopia (cez JSON, takze aj neznami clenovia).</summary>
    public static Project Snapshot(Project p) => Copy(p);
    private static T Copy<T>(T o) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(o, ProjectStore.Json), ProjectStore.Json)!;

    private static (Track Track, Clip Clip)? Find(Project p, string clipId)
    {
        foreach (var t in p.Tracks) foreach (var c in t.Clips) if (c.Id == clipId) return (t, c);
        return null;
    }

    /// <summary>Rozdeli klip v case t (timeline); vrati novu pravu cast alebo null, ak t nie je vnutri klipu.</summary>
    public static Clip? Split(Project p, string clipId, long t)
    {
        if (Find(p, clipId) is not { } f || t <= f.Clip.StartUs || t >= f.Clip.EndUs) return null;
        var c = f.Clip; long left = t - c.StartUs;
        var b = Copy(c);
        b.Id = NewId(); b.StartUs = t; b.DurationUs = c.EndUs - t; b.In = Project.SourceTimeUs(c, left);
        // prechod, nabeh a vstupna animacia patria lavej casti, dobeh a vystupna pravej
        b.TransitionIn = null; b.FadeInUs = null; b.AnimationIn = null;
        b.Keyframes = KeysFrom(c.Keyframes, left);
        c.DurationUs = left; c.Out = b.In; c.FadeOutUs = null; c.AnimationOut = null;
        f.Track.Clips.Insert(f.Track.Clips.IndexOf(c) + 1, b);
        return b;
    }

    /// <summary>Skrati klip zo zaciatku ("start") alebo z konca ("end") po cas t; bez ripple.</summary>
    public static bool Trim(Project p, string clipId, string edge, long t)
    {
        if (Find(p, clipId) is not { } f || t <= f.Clip.StartUs || t >= f.Clip.EndUs) return false;
        var c = f.Clip; long d = t - c.StartUs;
        if (edge == "start") { c.In = Project.SourceTimeUs(c, d); c.StartUs = t; c.DurationUs -= d; c.Keyframes = KeysFrom(c.Keyframes, d); }
        else if (edge == "end") { c.DurationUs = d; c.Out = Project.SourceTimeUs(c, d); }
        else return false;
        return true;
    }

    /// <summary>Keyframy od rezu cut (cas od startu klipu): hodnota kazdeho animovaneho kanala v reze ostane ako kluc na novom zaciatku.</summary>
    private static List<Keyframe>? KeysFrom(List<Keyframe>? ks, long cut)
    {
        if (ks is null || ks.Count == 0) return null;
        var at = Keyframes.At(ks, new Pose(0, 0, 1, 0, 1), cut);
        var k = new Keyframe
        {
            AtUs = cut, X = ks.Any(f => f.X != null) ? at.X : null, Y = ks.Any(f => f.Y != null) ? at.Y : null,
            Scale = ks.Any(f => f.Scale != null) ? at.Scale : null, RotationDeg = ks.Any(f => f.RotationDeg != null) ? at.RotationDeg : null,
            Opacity = ks.Any(f => f.Opacity != null) ? at.Opacity : null,
        };
        return Keyframes.Shift(ks.Where(f => f.AtUs != cut).Append(k).OrderBy(f => f.AtUs).ToList(), -cut);
    }

    /// <summary>Odstrani klip; na hlavnej stope sa medzera zavrie.</summary>
    public static bool Remove(Project p, string clipId)
    {
        if (Find(p, clipId) is not { } f) return false;
        f.Track.Clips.Remove(f.Clip);
        if (f.Track.Kind == "video") Ripple(f.Track);
        return true;
    }

    /// <summary>Uklada klipy za sebou od 0 v poradi zoznamu; klip s crossfade/maskou prekryva predosly.</summary>
    public static void Ripple(Track track)
    {
        Clip? prev = null;
        foreach (var c in track.Clips)
        {
            c.StartUs = prev == null ? 0 : prev.EndUs - CrossfadeOverlapUs(c, prev);
            prev = c;
        }
    }

    public static Clip MakeTextClip(long startUs, long durationUs)
    {
        var c = new Clip
        {
            Id = NewId(), Kind = "text", StartUs = startUs, DurationUs = durationUs,
            Text = "Text", FontFamily = "sans-serif", FontSizePx = 72, Align = "center",
            StrokeColor = "#000000", StrokeWidthPx = 4, X = 0.5, Y = 0.5, AnimationIn = "fade", AnimationOut = "fade",
        };
        c.SetColorHex("#FFFFFF");
        return c;
    }

    /// <summary>Zosilnenie klipu v case t: kym hra iny ducking klip, ostatne stisi na DuckGain (s nabehom DuckRampUs).</summary>
    public static double DuckGainAt(Project p, string clipId, long t)
    {
        if (Find(p, clipId)?.Clip.Ducking == true) return 1;
        double w = 0;
        foreach (var tr in p.Tracks)
        {
            if (tr.Muted) continue;
            foreach (var d in tr.Clips)
                if (d.Ducking && !d.IsMuted && t >= d.StartUs && t < d.EndUs)
                    w = Math.Max(w, Math.Clamp(Math.Min(t - d.StartUs, d.EndUs - t) / (double)DuckRampUs, 0, 1));
        }
        return 1 - (1 - DuckGain) * w;
    }

    /// <summary>Nabeh (FadeInUs) a dobeh (FadeOutUs) klipu v case od jeho startu, 0…1.</summary>
    public static double FadeGain(Clip c, long internalUs)
    {
        double g = 1;
        if (c.FadeInUs is long fi && fi > 0) g = Math.Min(g, (double)internalUs / fi);
        if (c.FadeOutUs is long fo && fo > 0) g = Math.Min(g, (double)(c.DurationUs - internalUs) / fo);
        return Math.Clamp(g, 0, 1);
    }

    /// <summary>O kolko klip s crossfade alebo maskovym prechodom prekryva predosly (najviac polovicu kratsieho).</summary>
    public static long CrossfadeOverlapUs(Clip clip, Clip previous)
    {
        var tr = clip.TransitionIn;
        if (tr == null || (tr.Kind != "crossfade" && !Transitions.IsMask(tr.Kind))) return 0;
        return Math.Clamp(tr.DurationUs, 0, Math.Min(clip.DurationUs, previous.DurationUs) / 2);
    }
}
