using System;
using System.Collections.Generic;
using System.Linq;

namespace VelbeVel.Core;

/// <summary>
/// Keyframy klipu + funkcia pohybu.
/// Keyframy: { AtUs, x?, y?, scale?, rot?, opacity? } v µs OD STARTU KLIPU; klip bez keyframov = null.
/// </summary>
public static class Keyframes
{
    /// <summary>Zostavi Pose v case `localUs` od startu klipu; kanaly bez keyframov beru hodnotu z basePose. Kanály sa interpolujú nezavisle.</summary>
    public static Pose At(IList<Keyframe>? frames, Pose basePose, long localUs)
    {
        // Frames are sorted into a copy on every call, so callers may pass them in any order and
        // the caller's list is never reordered.
        if (frames is null || frames.Count == 0) return basePose;
        var sorted = frames.OrderBy(k => k.AtUs).ToList();
        double x = basePose.X, y = basePose.Y, s = basePose.Scale, r = basePose.RotationDeg, o = basePose.Opacity;
        // Each channel searches separately, so a keyframe that sets only Scale does not pin X, Y,
        // rotation or opacity at its time.
        x = Channel(sorted, k => k.X, localUs, x);
        y = Channel(sorted, k => k.Y, localUs, y);
        s = Channel(sorted, k => k.Scale, localUs, s);
        r = Channel(sorted, k => k.RotationDeg, localUs, r);
        o = Channel(sorted, k => k.Opacity, localUs, o);
        return new Pose(x, y, s, r, o);
    }

    /// <summary>Jeden kanál v čase t (podľa `get` projekcie). Pred prvým platným keyframe drží jeho hodnotu, po poslednom tiež; medzi dvoma platnými interpoluje s Ease.</summary>
    private static double Channel(List<Keyframe> sorted, Func<Keyframe, double?> get, long t, double fallback)
    {
        Keyframe? prev = null, next = null;
        foreach (var f in sorted)
        {
            // Keyframes that leave this channel null are skipped, so interpolation runs between
            // the nearest keyframes that actually set it.
            if (get(f) is null) continue;
            // With a keyframe at exactly t, that keyframe becomes prev and its value is returned
            // unchanged.
            if (f.AtUs <= t) prev = f;
            else { next = f; break; }
        }
        if (prev is null && next is null) return fallback;
        if (prev is null) return get(next!)!.Value;
        if (next is null) return get(prev)!.Value;
        // Max(1, ...) prevents division by zero when two keyframes share the same AtUs.
        double u = Transitions.Ease(((double)(t - prev.AtUs)) / Math.Max(1L, next.AtUs - prev.AtUs));
        return get(prev)!.Value + (get(next)!.Value - get(prev)!.Value) * u;
    }

    /// <summary>Pridá/zlúči keyframe: keyframe do ~1 frame (33ms) sa nahradí, inak vloží a udrží zoradenie. Vráti vložený/upravený kfr.</summary>
    public static Keyframe Set(Clip c, Keyframe k)
    {
        c.Keyframes ??= new List<Keyframe>();
        // The strict < 34_000 test treats anything up to 33.999 ms away as the same frame. Set and
        // Remove use the same window.
        var ex = c.Keyframes.FirstOrDefault(x => Math.Abs(x.AtUs - k.AtUs) < 34_000); // ~1 frame tolerancia
        // The match is overwritten on every channel, including nulls from k, and keeps its own
        // AtUs.
        if (ex is not null) { ex.X = k.X; ex.Y = k.Y; ex.Scale = k.Scale; ex.RotationDeg = k.RotationDeg; ex.Opacity = k.Opacity; return ex; }
        c.Keyframes.Add(k);
        // Later code relies on the list staying sorted by AtUs.
        c.Keyframes.Sort((a, b) => a.AtUs.CompareTo(b.AtUs));
        return k;
    }

    /// <summary>Posunie kópie keyframov o deltaUs a zahodí tie, čo by boli pred startom klipu. null ak žiadny neostane.</summary>
    public static List<Keyframe>? Shift(List<Keyframe>? frames, long deltaUs)
    {
        if (frames is null || frames.Count == 0) return null;
        // Clones are shifted, so the caller's keyframes stay unchanged. Frames that would land
        // before the clip start are dropped.
        var shifted = frames.Select(f => { var k = f.Clone(); k.AtUs += deltaUs; return k; })
            .Where(k => k.AtUs >= 0).ToList();
        return shifted.Count > 0 ? shifted : null;
    }

    /// <summary>Maximálny zoom v priebehu animácie klipu (pre presah základu pri renderi).</summary>
    public static double MaxScale(List<Keyframe>? frames, double baseScale)
    {
        // Only keyframes that set Scale can raise the result. It never drops below baseScale.
        var m = baseScale;
        if (frames is not null)
            foreach (var f in frames)
                if (f.Scale is double s && s > m) m = s;
        return m;
    }

    /// <summary>Vymaže keyframy v okne 1 frame (33ms) od atUs. true ak niečo vymazal; prázdny list → null.</summary>
    public static bool Remove(Clip c, long atUs)
    {
        if (c.Keyframes is null) return false;
        var removed = c.Keyframes.RemoveAll(x => Math.Abs(x.AtUs - atUs) < 34_000);
        // An empty list is turned back to null, matching "no keyframes".
        if (c.Keyframes.Count == 0) c.Keyframes = null;
        return removed > 0;
    }
}
