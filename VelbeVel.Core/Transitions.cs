using System;
using System.Collections.Generic;

namespace VelbeVel.Core;

/// <summary>Stav prechodu hlavneho klipu: posun (zlomok platna), uhol, zoom a opacita (fade do ciernej).</summary>
public readonly record struct TransitionState(double Tx, double Ty, double RotationDeg, double Scale, double Opacity)
{
    /// <summary>Ziadna zmena.</summary>
    public static readonly TransitionState Idle = new(0, 0, 0, 1, 1);
}

/// <summary>Pravidla prechodov klipov a vstupov textov / nalepiek. Cas v µs od startu klipu.</summary>
public static class Transitions
{
    const long FadeUs = 300_000, PopUs = 350_000, SlideUs = 400_000, WordUs = 150_000, LetterStepUs = 40_000, LetterUs = 300_000;
    const double Feather = 0.06; // makka hrana masky (zlomok)

    /// <summary>Ease-in-out (kubicky) na 0..1.</summary>
    public static double Ease(double u)
    {
        u = Math.Clamp(u, 0, 1);
        return u < 0.5 ? 4 * u * u * u : 1 - Math.Pow(-2 * u + 2, 3) / 2;
    }

    static double EaseOutBack(double u) { u = Math.Clamp(u, 0, 1) - 1; return 1 + 2.70158 * u * u * u + 1.70158 * u * u; }

    /// <summary>Vstupny prechod hlavneho klipu v case localUs. crossfade a maskove prechody idu cez prekryv (CrossfadeAt) → Idle.</summary>
    public static TransitionState At(string? kind, long durationUs, long localUs)
    {
        if (durationUs <= 0 || localUs >= durationUs || localUs < 0) return TransitionState.Idle;
        double r = 1 - Ease((double)localUs / durationUs); // zostatok 1 → 0
        var s = TransitionState.Idle;
        return kind switch
        {
            "slide-left" => s with { Tx = r },   // prichadza sprava, ide dolava
            "slide-right" => s with { Tx = -r },
            "slide-up" => s with { Ty = r },
            "slide-down" => s with { Ty = -r },
            "scale" => s with { Scale = 1 - 0.5 * r },
            "fade" => s with { Opacity = 1 - r }, // z ciernej
            _ => s
        };
    }

    /// <summary>Prechody kreslene maskou (DstIn) v prekryve s predchadzajucim klipom.</summary>
    public static bool IsMask(string? kind) => kind is "wipe-left" or "wipe-right" or "wipe-up" or "wipe-down" or "dissolve";

    /// <summary>Alfa prichadzajuceho klipu v bode (u, v) 0..1 pri postupe p 0..1; 0 na zaciatku vsade, 1 na konci vsade.</summary>
    public static double MaskAlpha(string kind, double p, double u, double v, double aspect, Func<double, double, double> noise)
    {
        // s = kde sa bod odkryva (0 prvy, 1 posledny); hrana ide od -Feather po 1 bez tvrdeho skoku.
        double s = kind switch
        {
            "wipe-left" => 1 - u, "wipe-right" => u, "wipe-up" => 1 - v, "wipe-down" => v,
            "dissolve" => noise(u * aspect * 24, v * 24),
            _ => 0
        };
        return Math.Clamp((p * (1 + Feather) - s) / Feather, 0, 1);
    }

    /// <summary>Hladky hodnotovy sum 0..1 (mriezka celych cisel) pre dissolve.</summary>
    public static double DissolveNoise(double x, double y)
    {
        int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
        double fx = x - ix, fy = y - iy;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        double a = Hash01(ix, iy), b = Hash01(ix + 1, iy), c = Hash01(ix, iy + 1), d = Hash01(ix + 1, iy + 1);
        return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
    }

    /// <summary>Deterministicke nahodne 0..1 z troch celych cisel (murmur3 finalizer).</summary>
    internal static double Hash01(int x, int y, int z = 0)
    {
        static uint F(uint h) { h ^= h >> 16; h *= 0x85EBCA6B; h ^= h >> 13; h *= 0xC2B2AE35; return h ^ (h >> 16); }
        uint v = unchecked(F((uint)x * 0x9E3779B1 + F((uint)y * 0x85EBCA77 + F((uint)z * 0xC2B2AE3D))));
        return (v & 0xFFFFFF) / 16777216.0;
    }

    /// <summary>Alfa textu: nabeh pri "fade"/"popup", dobeh pri AnimationOut "fade".</summary>
    public static double TextAlpha(Clip t, long localUs) => EntranceAlpha(t, localUs);
    /// <summary>Alfa nalepky: nabeh pri "fade"/"pop"/"slide", dobeh pri AnimationOut "fade".</summary>
    public static double StickerAlpha(Clip st, long localUs) => EntranceAlpha(st, localUs);

    static double EntranceAlpha(Clip c, long localUs)
    {
        long f = Math.Max(1, Math.Min(FadeUs, c.DurationUs / 2));
        double a = c.AnimationIn is "fade" or "popup" or "pop" or "slide" ? Math.Clamp((double)localUs / f, 0, 1) : 1;
        if (c.AnimationOut == "fade") a *= Math.Clamp((double)(c.DurationUs - localUs) / f, 0, 1);
        return a;
    }

    /// <summary>Zoom "pop" vstupu: 0 → 1 s preskokom za PopUs.</summary>
    public static double PopScaleAt(long localUs) => localUs >= PopUs ? 1 : Math.Max(0, EaseOutBack((double)localUs / PopUs));

    /// <summary>Poza nalepky: z vlastnej pozy k Motion.To za Motion.DurationUs; "slide" vstup prichadza zdola.</summary>
    public static StickerPose StickerPoseAt(Clip st, long localUs)
    {
        var pose = new StickerPose { X = st.X ?? 0.5, Y = st.Y ?? 0.5, Scale = st.Scale ?? 0.25, RotationDeg = st.RotationDeg ?? 0 };
        if (st.Motion is { DurationUs: > 0 } m)
        {
            double k = Ease((double)localUs / m.DurationUs);
            pose.X += (m.To.X - pose.X) * k; pose.Y += (m.To.Y - pose.Y) * k;
            pose.Scale += (m.To.Scale - pose.Scale) * k; pose.RotationDeg += (m.To.RotationDeg - pose.RotationDeg) * k;
        }
        if (st.AnimationIn == "slide") pose.Y += 0.3 * (1 - Ease((double)localUs / SlideUs));
        return pose;
    }

    /// <summary>Ken Burns pri postupe 0..1 → (zoom, posun X, posun Y v zlomku platna); posun ostava v presahu zoomu.</summary>
    public static (double Zoom, double PanX, double PanY) KenBurns(string kind, double progress)
    {
        double k = Ease(progress);
        return kind switch
        {
            "zoom-in" => (1 + 0.2 * k, 0, 0),
            "zoom-out" => (1.2 - 0.2 * k, 0, 0),
            "pan-left" => (1.15, 0.06 - 0.12 * k, 0),
            "pan-right" => (1.15, -0.06 + 0.12 * k, 0),
            _ => (1, 0, 0)
        };
    }

    /// <summary>Pocet viditelnych slov pisacieho stroja (prve hned, dalsie po WordUs).</summary>
    public static int TypewriterVisibleWords(long localUs) => localUs < 0 ? 0 : (int)(localUs / WordUs) + 1;

    /// <summary>Zaciatok riadku s najviac `budget` slovami; budget sa znizi o zobrate slova (prenasa sa do dalsich riadkov).</summary>
    public static string PrefixByWords(string line, ref int budget)
    {
        var spans = WordSpans(line);
        int take = Math.Clamp(budget, 0, spans.Count);
        budget -= take;
        return take == 0 ? "" : line[..spans[take - 1].End];
    }

    /// <summary>Index spievaneho slova karaoke (rovnomerne cez trvanie klipu), -1 ked slova nie su.</summary>
    public static int KaraokeWordIndex(string text, long localUs, long durationUs)
    {
        int n = WordSpans(text).Count;
        if (n == 0 || durationUs <= 0) return -1;
        return (int)Math.Clamp(Math.Floor((double)localUs / durationUs * n), 0, n - 1);
    }

    /// <summary>Farba zvyraznenia karaoke: zlta, pri zltkastom texte tyrkysova.</summary>
    public static string KaraokeHighlightColor(string? colorHex)
    {
        var h = (colorHex ?? "").TrimStart('#');
        bool yellow = h.Length >= 6 && int.TryParse(h[..6], System.Globalization.NumberStyles.HexNumber, null, out var rgb)
                      && (rgb >> 16) > 180 && ((rgb >> 8) & 0xFF) > 160 && (rgb & 0xFF) < 120;
        return yellow ? "#00E5FF" : "#FFD400";
    }

    /// <summary>Slova (zaciatok, koniec mimo) oddelene bielymi znakmi.</summary>
    public static List<(int Start, int End)> WordSpans(string text)
    {
        var list = new List<(int, int)>();
        for (int i = 0; i < text.Length;)
        {
            if (char.IsWhiteSpace(text[i])) { i++; continue; }
            int s = i; while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            list.Add((s, i));
        }
        return list;
    }

    /// <summary>Stav kazdeho znaku pre vstupy po pismenach ("letters": vynorenie zdola, "letter-pop": zoom); inak null. Dy je v nasobkoch velkosti pisma.</summary>
    public static (double Alpha, double Scale, double Dy)[]? LetterStates(string? anim, string text, long localUs)
    {
        if (anim is not ("letters" or "letter-pop")) return null;
        var st = new (double, double, double)[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            double u = Math.Clamp((double)(localUs - i * LetterStepUs) / LetterUs, 0, 1);
            st[i] = anim == "letters" ? (u, 1, 0.4 * (1 - Ease(u))) : (u, Math.Max(0, EaseOutBack(u)), 0);
        }
        return st;
    }
}
