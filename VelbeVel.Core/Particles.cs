/*
 * Produces the particle list for one frame of a named particle effect. Every random-looking value
 * comes from Transitions.Hash01 keyed by seed, particle index and property index, and motion comes
 * from time alone, so the same inputs always yield the same particles. Sizes scale with the
 * shorter canvas side, and unknown effect ids, including "shake", produce an empty list.
 * ShakeForEffects works separately: it sums a camera offset and rotation over every "shake" clip
 * passed in.
 */
using System;
using System.Collections.Generic;

namespace VelbeVel.Core;

public enum ParticleShape { Vignette, Spotlight, Glow, Scanlines, Sparkle, Circle, Ring, Star, Heart, Spark, Pie, Symbol }

/// <summary>Jedna castica v px platna. Color = 0xRRGGBB; W/H pre obdlzniky (Sparkle), Sweep pre Pie, Text pre Symbol.</summary>
public readonly record struct Particle(ParticleShape Shape, float X, float Y, float Size, int Color, float Alpha)
{
    /// <summary>
    /// These init-only extras default to zero or null and are set only by the shapes that need
    /// them.
    /// </summary>
    public float W { get; init; }
    public float H { get; init; }
    public float RotationDeg { get; init; }
    public float Sweep { get; init; }
    public string? Text { get; init; }
}

/// <summary>Efekty z castic: kazdy tvar ma jeden efekt (+ "shake" = otras kamery). Rovnaky seed = rovnake castice.</summary>
public static class Particles
{
    /// <summary>
    /// Colours for confetti, picked per particle by hash.
    /// </summary>
    static readonly int[] Confetti = { 0xFF4D6D, 0xFFD400, 0x2EC4B6, 0x3A86FF, 0x8338EC, 0xFB5607 };

    /// <summary>Castice efektu v case tSec od startu klipu na platne W×H; levels = 40ms pasma hlasitosti (visualizer).</summary>
    public static List<Particle> At(string effectId, double intensity, int seed, double tSec, float W, float H, IReadOnlyList<double>? levels)
    {
        var list = new List<Particle>();
        // An intensity of 0 gives k = 0, which leaves the counted effects with no particles and
        // makes the vignette fully transparent.
        double k = Math.Clamp(intensity, 0, 2);
        // For a 1080×1920 canvas px = 1; for 540×960 it is 0.5, so every size in px units halves.
        float px = Math.Min(W, H) / 1080f; // velkost v px pre 1080 kratsiu stranu
        // r(i, j) = nahodne 0..1 stale pre castice i a jej vlastnost j.
        double r(int i, int j) => Transitions.Hash01(seed, i, j);
        // Math.Round rounds halves to even, so 25 bubbles at intensity 0.5 gives 12, not 13.
        int n(int baseCount) => (int)Math.Round(baseCount * k);
        // For example, r(i,1) = 0.9, tSec = 2, speed = 0.1 and r(i,2) = 0.5 give 0.9 + 0.2 = 1.1,
        // which wraps to 0.1.
        double drift(int i, double speed) => (r(i, 1) + tSec * speed * (0.5 + r(i, 2))) % 1.0; // 0..1 cyklicky
        switch (effectId)
        {
            case "vignette":
                // A single full-canvas darkening with alpha 0.3·k.
                list.Add(new(ParticleShape.Vignette, 0, 0, 0, 0x000000, (float)(0.3 * k))); break;
            case "spotlight":
                // The centre swings around the middle, with the seed as phase; the radius is 0.45
                // of the longer side, and alpha is capped at 1.
                list.Add(new(ParticleShape.Spotlight, (float)(W * (0.5 + 0.25 * Math.Sin(tSec * 0.9 + seed))), (float)(H * (0.5 + 0.2 * Math.Sin(tSec * 0.6 + seed * 2))),
                             0.45f * Math.Max(W, H), 0x000000, (float)Math.Min(1, 0.85 * k))); break;
            case "glow":
                // As drift goes from 0 to 1, y moves from 1.1·H to −0.1·H, so glows rise and
                // re-enter below the frame.
                for (int i = 0; i < n(6); i++)
                    list.Add(new(ParticleShape.Glow, (float)(W * r(i, 0)), (float)(H * (1.1 - 1.2 * drift(i, 0.05))), (float)((90 + 90 * r(i, 3)) * px), 0xFFC46B,
                                 (float)(0.25 + 0.2 * Math.Sin(tSec * 2 + i)))); break;
            case "scanlines":
                // The line size is never below 2 px, and alpha flickers by ±0.03 around 0.15·k.
                list.Add(new(ParticleShape.Scanlines, 0, 0, Math.Max(2f, 4 * px), 0x000000, (float)((0.15 + 0.03 * Math.Sin(tSec * 40)) * k))); break;
            case "visualizer":
            {
                // Stlpce dole: vyska z urovne v case (bez pasiem pulzuje, Levels.LevelAt), kazdy stlpec mierne inak.
                const int bars = 24;
                // The bar count stays at 24 regardless of intensity.
                double lv = Levels.LevelAt(levels, tSec);
                float bw = W / bars;
                for (int i = 0; i < bars; i++)
                {
                    // Each bar pulses between 0.55 and 1 at its own hashed rate and phase.
                    double f = 0.55 + 0.45 * Math.Abs(Math.Sin(tSec * (4 + 3 * r(i, 0)) + 6.283 * r(i, 1)));
                    // For example, H = 1920, lv = 0.5 and f = 1 give a height of 288 px, and the
                    // floor is 2·px.
                    float h = (float)Math.Max(2 * px, H * 0.3 * lv * f);
                    // Bars are centred so that their bottoms sit 40·px above the canvas bottom,
                    // and the Max with 0.3 keeps them visible even at intensity 0.
                    list.Add(new(ParticleShape.Sparkle, bw * (i + 0.5f), H - 40 * px - h / 2, 0, 0xFFFFFF, (float)Math.Min(1, 0.85 * Math.Max(k, 0.3))) { W = bw * 0.7f, H = h });
                }
                break;
            }
            case "snow":
                // Snow falls, with y running from −0.05·H to 1.05·H, and sways sideways by up to
                // 20·px.
                for (int i = 0; i < n(70); i++)
                    list.Add(new(ParticleShape.Circle, (float)(W * r(i, 0) + 20 * px * Math.Sin(tSec + 6.283 * r(i, 3))), (float)(H * (1.1 * drift(i, 0.12) - 0.05)),
                                 (float)((2 + 5 * r(i, 4)) * px), 0xFFFFFF, (float)(0.5 + 0.4 * r(i, 5)))); break;
            case "bubbles":
                // Bubbles rise from 1.05·H to −0.05·H.
                for (int i = 0; i < n(25); i++)
                    list.Add(new(ParticleShape.Ring, (float)(W * r(i, 0) + 15 * px * Math.Sin(tSec * 2 + 6.283 * r(i, 3))), (float)(H * (1.05 - 1.1 * drift(i, 0.1))),
                                 (float)((10 + 25 * r(i, 4)) * px), 0xBFEFFF, 0.7f)); break;
            case "stars":
                // Stars stay in fixed places and twinkle with an alpha between 0.25 and 1.
                for (int i = 0; i < n(30); i++)
                    list.Add(new(ParticleShape.Star, (float)(W * r(i, 0)), (float)(H * r(i, 1)), (float)((8 + 14 * r(i, 4)) * px), 0xFFF3B0,
                                 (float)(0.25 + 0.75 * Math.Abs(Math.Sin(tSec * (1.5 + 2 * r(i, 2)) + 6.283 * r(i, 3))))) { RotationDeg = (float)(tSec * 30 + 360 * r(i, 5)) }); break;
            case "hearts":
                // Hearts rise, wobble by ±15°, and are split between two pinks by hash.
                for (int i = 0; i < n(18); i++)
                    list.Add(new(ParticleShape.Heart, (float)(W * r(i, 0) + 25 * px * Math.Sin(tSec * 1.5 + 6.283 * r(i, 3))), (float)(H * (1.1 - 1.2 * drift(i, 0.08))),
                                 (float)((14 + 22 * r(i, 4)) * px), r(i, 5) < 0.5 ? 0xFF4D6D : 0xFF8FAB, 0.85f) { RotationDeg = (float)(15 * Math.Sin(tSec * 2 + i)) }); break;
            case "confetti":
                // Confetti falls, and each piece spins at its own rate of 90 to 360°/s.
                for (int i = 0; i < n(60); i++)
                    list.Add(new(ParticleShape.Spark, (float)(W * r(i, 0) + 30 * px * Math.Sin(tSec * 2 + 6.283 * r(i, 3))), (float)(H * (1.1 * drift(i, 0.2) - 0.05)),
                                 (float)((5 + 5 * r(i, 4)) * px), Confetti[(int)(r(i, 5) * Confetti.Length)], 0.95f) { RotationDeg = (float)(360 * r(i, 6) + tSec * (90 + 270 * r(i, 7))) }); break;
            case "countdown":
            {
                // 3, 2, 1: kazdu sekundu kolac dobieha od hora v smere hodin a cislo sa meni; potom nic.
                int num = 3 - (int)Math.Floor(tSec);
                // Drawn only for 0 ≤ tSec < 3; for example, tSec = 1.25 gives num = 2 and a sweep
                // of 90°.
                if (tSec < 0 || num <= 0) break;
                float cx = W / 2, cy = H / 2, rad = 0.3f * Math.Min(W, H);
                // A start angle of −90° places the start of the sweep at the top.
                list.Add(new(ParticleShape.Pie, cx, cy, rad, 0xFFFFFF, 0.35f) { RotationDeg = -90, Sweep = (float)(360 * (tSec - Math.Floor(tSec))) });
                list.Add(new(ParticleShape.Symbol, cx, cy, rad * 1.2f, 0xFFFFFF, 1f) { Text = num.ToString() });
                break;
            }
        }
        return list;
    }

    /// <summary>Otras kamery z efektov "shake" v case tUs: posun v zlomku platna a uhol; bez nich nuly.</summary>
    public static (double X, double Y, double RotDeg) ShakeForEffects(IEnumerable<Clip> effects, long tUs)
    {
        // Offsets add up, so overlapping shake clips strengthen each other.
        double x = 0, y = 0, rot = 0;
        foreach (var e in effects)
        {
            if (e.EffectId != "shake") continue;
            // t is in seconds since the effect's start, and the amplitude is 0.012 of the canvas
            // per unit of intensity, which is Intensity clamped to 0–2 with a default of 1; the
            // seed serves as a phase.
            double t = (tUs - e.StartUs) / 1e6, a = 0.012 * Math.Clamp(e.Intensity ?? 1, 0, 2), ph = e.Seed ?? 0;
            // Two sines at different rates avoid a visible period, and |x| stays within 1.5·a,
            // which is at most 0.036 at intensity 2.
            x += a * (Math.Sin(t * 37 + ph) + 0.5 * Math.Sin(t * 71 + 2 * ph));
            y += a * (Math.Sin(t * 43 + 3 * ph) + 0.5 * Math.Sin(t * 67 + ph));
            // The rotation peaks at 40·a degrees, which is 0.48° at intensity 1.
            rot += 40 * a * Math.Sin(t * 29 + ph);
        }
        return (x, y, rot);
    }
}
