using VelbeVel.Core;
using SkiaSharp;
using System;

namespace VelbeVel.Media;

/// <summary>Chroma key - farba (SkSL allowlist: distance + smoothstep + mix). Kluc robi v chroma rovine, premultiplied korektne; okraje hrany sa prenasobia zvysnou priehladnostou. Plus tvarove masky klipu.</summary>
public static class Keying
{
    // Spill: dominantny kanal kluca stiahnut k priemeru ostatnych dvoch (zelene vlasy).
    private const string Sksl = @"
uniform half3 key;
uniform half tol;
uniform half soft;
uniform half spill;
half4 main(half4 c) {
    half3 rgb = c.a > 0.0 ? c.rgb / c.a : c.rgb;
    half y  = dot(rgb, half3(0.299, 0.587, 0.114));
    half ky = dot(key, half3(0.299, 0.587, 0.114));
    half2 cc = half2(rgb.b - y, rgb.r - y);
    half2 kc = half2(key.b - ky, key.r - ky);
    half d = distance(cc, kc);
    half a = smoothstep(tol, tol + soft, d);
    // spill: dominantny kanal kluca stiahnut k priemeru ostatnych dvoch (zelene okraje vlasov)
    half3 o = rgb;
    if (spill > 0.0) {
        if (key.g >= key.r && key.g >= key.b) { half m = (o.r + o.b) * 0.5; o.g = mix(o.g, min(o.g, m), spill); }
        else if (key.b >= key.r) { half m = (o.r + o.g) * 0.5; o.b = mix(o.b, min(o.b, m), spill); }
        else { half m = (o.g + o.b) * 0.5; o.r = mix(o.r, min(o.r, m), spill); }
    }
    half aa = c.a * a;
    return half4(o * aa, aa);
}";
    /// <summary>
    /// Shared across calls and threads without locking; compilation happens at most once unless two
    /// callers race on the first call.
    /// </summary>
    private static SKRuntimeEffect? _effect;
    private static string? _error;

    /// <summary>SkSL chroma key ako color filter; null ak sa shader nepodarilo prelozit (chyba v Error).</summary>
    public static SKColorFilter? Filter(ChromaKey k)
    {
        if (_effect == null && _error == null)
        {
            // A failed compile is remembered through _error, so later calls return null right
            // away.
            _effect = SKRuntimeEffect.Create(Sksl, out _error);   // preklad len raz; po chybe sa uz neopakuje
            if (_effect == null && _error == null) _error = "SkSL sa nepodarilo prelozit";
        }
        if (_effect == null) return null;
        var key = MediaAssets.Color(k.Color, new SKColor(0, 255, 0));
        var u = new SKRuntimeEffectUniforms(_effect);
        u["key"] = new[] { key.Red / 255f, key.Green / 255f, key.Blue / 255f };
        u["tol"] = (float)Math.Clamp(k.Tolerance, 0, 1);
        // Softness has a floor so the smoothstep edges never coincide, which would divide by zero
        // in the CPU path.
        u["soft"] = (float)Math.Clamp(k.Softness, 0.001, 1);
        u["spill"] = (float)Math.Clamp(k.Spill, 0, 1);
        return _effect.ToColorFilter(u);
    }

    public static string? Error => _error;

    /// <summary>Farba kluca z okrajov obrazu - priemer vyrazne zelenych/modrych pixelov. Vrati null ak nema jasnu dominantu.</summary>
    public static unsafe ChromaKey? AutoDetect(SKBitmap bmp)
    {
        if (bmp.Width < 8 || bmp.Height < 8) return null;
        // If Copy fails, the original is scanned as if it were BGRA.
        using var bgra = bmp.ColorType != SKColorType.Bgra8888 ? bmp.Copy(SKColorType.Bgra8888) : null;
        bmp = bgra ?? bmp;
        int w = bmp.Width, h = bmp.Height;                       // SKColorType.Bgra8888: B na offsete 0 - [x,y,0]=B,[x,y,1]=G,[x,y,2]=R
        // The border band is 10% of each side, at least 2 px; the interior is skipped.
        int m = Math.Max(2, w / 10), bw = Math.Max(2, h / 10);   // len okrajovy pas
        byte* p = (byte*)bmp.GetPixels();
        int rb = bmp.RowBytes;
        // Samples about 120 points along the shorter side. Example: 1920x1080 gives step 9.
        int step = Math.Max(1, Math.Min(w, h) / 120);
        long sr = 0, sg = 0, sb = 0;
        int n = 0, cnt = 0;
        for (int y = 0; y < h; y += step)
            for (int x = 0; x < w; x += step)
            {
                if (x >= m && x < w - m && y >= bw && y < h - bw) continue;
                byte* q = p + y * rb + x * 4;
                int b = q[0], g = q[1], r = q[2];
                cnt++;
                int mx = Math.Max(b, Math.Max(g, r)), mn = Math.Min(b, Math.Min(g, r));
                // Pixels whose brightest channel is under 60, or whose spread is under 50, are too
                // dark or grey to count as key colour.
                if (mx < 60 || mx - mn < 50) continue;           // neutralne / tmave pixely nie su kluc
                // Green must exceed both other channels by 35%; blue needs 35% over red but only
                // 20% over green.
                bool green = g >= mx && g > b * 1.35 && g > r * 1.35;
                bool blue = b >= mx && b > r * 1.35 && b > g * 1.2;
                if (!(green || blue)) continue;
                sr += r; sg += g; sb += b; n++;
            }
        // Keying is suggested only if at least 45% of the sampled border pixels are green or blue.
        if (cnt == 0 || n < cnt * 0.45) return null;             // menej ako 45% okrajov je jednofarebnych - bez kluca
        var c = new SKColor((byte)(sr / n), (byte)(sg / n), (byte)(sb / n));
        // The returned tolerance, softness and spill are the defaults applied to a detected key.
        return new ChromaKey { Enabled = true, Color = $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}", Tolerance = 0.18, Softness = 0.12, Spill = 0.5 };
    }

    /// <summary>CPU referencia: rovnaka matematika ako SkSL - kluc v chroma rovine (Cb/Cr), tolerancia+softness cez smoothstep,
    /// dominantny kanal kluca stiahnuty k priemeru ostatnych dvoch (spill), vystup premultiplied.</summary>
    public static unsafe SKBitmap Apply(SKBitmap src, ChromaKey k)
    {
        var dst = new SKBitmap(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var key = MediaAssets.Color(k.Color, new SKColor(0, 255, 0));
        float kr = key.Red / 255f, kg = key.Green / 255f, kb = key.Blue / 255f;
        float klu = 0.299f * kr + 0.587f * kg + 0.114f * kb;
        float kcb = kb - klu, kcr = kr - klu;
        float tol = (float)Math.Clamp(k.Tolerance, 0, 1);
        float soft = (float)Math.Clamp(k.Softness, 0.001, 1);
        float spill = (float)Math.Clamp(k.Spill, 0, 1);
        // 1 = green, 2 = blue, 0 = red. Ties go to green, then blue, the same order as the shader
        // branches.
        int dominant = kg >= kr && kg >= kb ? 1 : kb >= kr ? 2 : 0;
        byte* sp = (byte*)src.GetPixels(), dp = (byte*)dst.GetPixels();
        int srow = src.RowBytes, drow = dst.RowBytes;
        int w = src.Width, h = src.Height;
        // Unpremul or opaque sources are read as straight colour.
        bool srcPremul = src.AlphaType == SKAlphaType.Premul;   // Premul: kanaly su hodnota * alfa - pred klucom sa odnasobia
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            byte* s = sp + y * srow, d = dp + y * drow;
            for (int x = 0; x < w; x++)
            {
                float a = s[3] / 255f;
                float bp = s[0] / 255f, gp = s[1] / 255f, rp = s[2] / 255f;
                // Fully transparent pixels are not divided; their output alpha is zero anyway.
                if (srcPremul && a > 0 && a < 1) { rp /= a; gp /= a; bp /= a; }
                float lu = 0.299f * rp + 0.587f * gp + 0.114f * bp;
                float cb = bp - lu, cr = rp - lu;
                float dist = MathF.Sqrt((cb - kcb) * (cb - kcb) + (cr - kcr) * (cr - kcr));
                float t = Math.Clamp((dist - tol) / soft, 0, 1);
                // Smoothstep matching the shader's smoothstep(tol, tol+soft, d). Example: tol
                // 0.18, soft 0.12, dist 0.24 gives t 0.5 and fg 0.5.
                float fg = t * t * (3 - 2 * t);
                if (spill > 0)
                {
                    if (dominant == 1) { float m = (bp + rp) * 0.5f; gp += (Math.Min(gp, m) - gp) * spill; }
                    else if (dominant == 2) { float m = (rp + gp) * 0.5f; bp += (Math.Min(bp, m) - bp) * spill; }
                    else { float m = (gp + bp) * 0.5f; rp += (Math.Min(rp, m) - rp) * spill; }
                }
                // The result is multiplied by the existing alpha, so partly transparent edges stay
                // at most as opaque as they were.
                float aout = a * fg;
                d[0] = (byte)(bp * aout * 255 + 0.5f); d[1] = (byte)(gp * aout * 255 + 0.5f); d[2] = (byte)(rp * aout * 255 + 0.5f); d[3] = (byte)(aout * 255 + 0.5f);
                s += 4; d += 4;
            }
        });
        return dst;
    }

    /// <summary>
    /// Zaciatok maskovania: vola sa PRED kreslenim obsahu. Ak ma klip masku, otvori vrstvu
    /// pre obsah a vrati true; bez masky vrati false.
    /// </summary>
    public static bool Begin(SKCanvas c, Mask m, SKRect box)
    {
        // A null mask or the shape "none" draws unmasked; End must then not be called.
        if (m == null || m.Shape is null or "none") return false;
        // This layer is closed by the second Restore in End, so Begin and End must pair.
        c.SaveLayer();
        return true;
    }

    /// <summary>
    /// Koniec maskovania (po kresleni obsahu): tvar masky sa nakresli cez blend DstIn, takze obsah
    /// ostane iba v MaskPath - s jemnym okrajom (Feather), pripadne invertovane. Zatvori obe vrstvy.
    /// </summary>
    public static void End(SKCanvas c, Mask m, SKRect box)
    {
        using var path = MaskPath(m, box);
        using var dstIn = new SKPaint { BlendMode = SKBlendMode.DstIn };
        // The shape layer is blended DstIn onto the content layer, keeping content only where the
        // shape is opaque.
        c.SaveLayer(dstIn);
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        // Feather is a fraction of the larger box side. Example: 0.05 on a 1920x1080 box is 96 px,
        // a blur sigma of 48.
        float feather = (float)Math.Max(0, m.Feather) * Math.Max(box.Width, box.Height);
        if (feather > 0.5f) paint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, feather / 2f);
        if (m.Invert)
        {
            using var inv = new SKPath();
            // The outer rectangle reaches beyond the blur radius, so the blurred edge of the
            // inverted mask does not fade inside the box.
            inv.AddRect(new SKRect(box.Left - 4 * feather - 10, box.Top - 4 * feather - 10, box.Right + 4 * feather + 10, box.Bottom + 4 * feather + 10), SKPathDirection.Clockwise);
            inv.AddPath(path, SKPathAddMode.Append);
            inv.FillType = SKPathFillType.EvenOdd;
            c.DrawPath(inv, paint);
        }
        else c.DrawPath(path, paint);
        c.Restore();
        c.Restore();
    }

    /// <summary>Tvar masky v ramci boxu: kruh/elipsa/zaoblene/obdlznik, rozmer a pozicia relativne k boxu, rotacia okolo stredu.</summary>
    public static SKPath MaskPath(Mask m, SKRect box)
    {
        // Size is limited to 1%-200% of the box; position is not clamped and may sit outside the
        // box.
        float mw = box.Width * (float)Math.Clamp(m.Width, 0.01, 2);
        float mh = box.Height * (float)Math.Clamp(m.Height, 0.01, 2);
        float cx = box.Left + box.Width * (float)m.X;
        float cy = box.Top + box.Height * (float)m.Y;
        var rect = new SKRect(cx - mw / 2f, cy - mh / 2f, cx + mw / 2f, cy + mh / 2f);
        var path = new SKPath();
        switch (m.Shape)
        {
            case "circle":
                // The circle uses the smaller of the two dimensions, so it stays round inside a
                // non-square rect.
                path.AddCircle(cx, cy, Math.Min(mw, mh) / 2f, SKPathDirection.Clockwise);
                break;
            case "ellipse":
                path.AddOval(rect, SKPathDirection.Clockwise);
                break;
            case "rounded":
                // Corner radius is 15% of the smaller side.
                float r = Math.Min(mw, mh) * 0.15f;
                path.AddRoundRect(rect, r, r, SKPathDirection.Clockwise);
                break;
            default:
                path.AddRect(rect, SKPathDirection.Clockwise);
                break;
        }
        // Rotation is about the mask centre, not the box centre.
        if (Math.Abs(m.RotationDeg) > 0.01) path.Transform(SKMatrix.CreateRotationDegrees((float)m.RotationDeg, cx, cy));
        return path;
    }
}
