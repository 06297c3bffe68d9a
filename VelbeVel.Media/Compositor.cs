/*
 * Renders one project frame at a time given in microseconds onto a Skia canvas. Render optionally
 * wraps the work in a screen-shake offset and rotation, then RenderCore clears the canvas and
 * paints layers in a fixed order: the main video clip with its entry transition, any crossfade or
 * mask overlap with the previous clip, picture-in-picture overlays, the transition fade, particle
 * effects, drawings, the watermark, texts and stickers. During each pass Hits is refilled with the
 * screen box of every overlay, text and sticker drawn. LUT-graded and chroma-keyed bitmaps and
 * visualizer levels are cached per clip id on the instance and reused across calls. Static helpers
 * measure text, draw or export drawings and compute fit rectangles without an instance.
 */
using VelbeVel.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VelbeVel.Media;

/// <summary>
/// Instance state (Hits, the three caches, the timing fields) is rewritten on every Render call, so
/// results from one call are only valid until the next.
/// </summary>
public sealed class Compositor
{
    /// <summary>
    /// Every video frame request goes through GetFrame to this source, which may return null when
    /// no frame is available.
    /// </summary>
    public IFrameSource Frames { get; }
    /// <summary>
    /// Requested frame size for the main clip; MaxFrameW also sets the scale factor for overlay
    /// frame requests in RenderCore.
    /// </summary>
    public int MaxFrameW { get; set; } = 1920;
    public int MaxFrameH { get; set; } = 1920;
    /// <summary>
    /// Cleared at the start of each RenderCore and filled in draw order: overlays, then texts, then
    /// stickers. Each entry holds the unrotated box plus its rotation angle.
    /// </summary>
    public List<Hit> Hits { get; } = new();
    /// <summary>
    /// Visualizer levels per effect clip id, with the key they were computed for; a null result is
    /// stored too, so a failed lookup is not retried until the key changes.
    /// </summary>
    private readonly Dictionary<string, (string key, double[]? levels)> _levels = new();
    /// <summary>
    /// Per clip id: the source bitmap the LUT was applied to, its fingerprint, the graded result
    /// and the settings key. The cache owns the result bitmap and disposes it when it is replaced
    /// or its clip leaves the project.
    /// </summary>
    private readonly Dictionary<string, (SKBitmap src, long gen, SKBitmap img, string key)> _looked = new();
    /// <summary>
    /// Same layout and ownership as _looked, but holding chroma-key results.
    /// </summary>
    private readonly Dictionary<string, (SKBitmap src, long gen, SKBitmap img, string key)> _keyed = new();
    public Compositor(IFrameSource frames) { Frames = frames; }

    // ---- performance profiling ----
    private readonly Stopwatch _swFrame = new(), _swTotal = new();
    /// <summary>
    /// The stopwatches are started and stopped but never reset, so these hold milliseconds
    /// accumulated over all calls, not the time of the last frame.
    /// </summary>
    public long FrameMs, TotalMs;
    /// <summary>
    /// Times the frame fetch; the finally block records the elapsed time even if the source throws.
    /// </summary>
    private SKBitmap? GetFrame(MediaSource src, long sourceUs, long stepUs, int maxW, int maxH)
    {
        _swFrame.Start();
        try { return Frames.Frame(src, sourceUs, stepUs, maxW, maxH); }
        finally { _swFrame.Stop(); FrameMs = _swFrame.ElapsedMilliseconds; }
    }

    /// <summary>
    /// Text wraps at 86% of canvas width and is padded by 6% on each side; on a 1080 px canvas that
    /// is 928.8 px wrap width and 64.8 px padding.
    /// </summary>
    const float MaxWidthRatio = 0.86f;
    const float PaddingRatio = 0.06f;

    // StarPath / HeartPath (used by DrawParticle) are shared: Skia's DrawPath only reads
    // the path and never mutates or disposes it.
    private static readonly SKPath StarPath = MakeStar();
    private static readonly SKPath HeartPath = MakeHeart();

    /// <summary>
    /// Paint belongs to whoever called Layout and must be disposed there; MeasureText and
    /// DrawTextBlock both do so. Ascent is negative, as in Skia font metrics.
    /// </summary>
    private sealed record TextLayout(string[] Lines, float LineH, float Ascent, float LongestPx, SKPaint Paint, float Descent = 0);

    public static (float Width, float Height) MeasureText(Clip t, float canvasW)
    {
        var maxWidthPx = canvasW * MaxWidthRatio; var paddingPx = canvasW * PaddingRatio;
        var layout = Layout(t, maxWidthPx);
        try
        {
            // Width is capped at the wrap width, because a lone one-character word may be wider
            // than that limit; the extra 2 px is slack added to the measured line width.
            float w = (float)Math.Ceiling(Math.Min(maxWidthPx, layout.LongestPx) + 2 + paddingPx * 2);
            float h = (float)Math.Ceiling(layout.LineH * layout.Lines.Length + paddingPx * 2);
            return (w, h);
        }
        finally { layout.Paint.Dispose(); }
    }

    /// <summary>
    /// Builds a paint from the clip's font, size (72 px if unset) and colour (white if unset), then
    /// wraps the text to at most six lines.
    /// </summary>
    private static TextLayout Layout(Clip t, float maxWidthPx)
    {
        var paint = new SKPaint { Typeface = MediaAssets.Font(t.FontFamily), TextSize = (float)(t.FontSizePx ?? 72), IsAntialias = true, SubpixelText = true,
                                  Color = MediaAssets.Color(t.ColorHex, SKColors.White) };
        var fm = paint.FontMetrics;
        // Line height is descent minus the negative ascent plus leading, so it is the full
        // baseline-to-baseline distance.
        var lineH = fm.Descent - fm.Ascent + fm.Leading;
        // Wrap by WORDS (never mid-word); force-break only over-long tokens (CJK, URLs).
        var wrapped = new List<string>();
        // Carriage returns are dropped and each newline starts a paragraph; empty or null text
        // gives one empty line, so the block still gets one line of height.
        foreach (var paragraph in (t.Text ?? "").Replace("\r", "").Split('\n'))
        {
            // Splitting on single spaces turns runs of spaces into empty words, which rejoin with
            // a space, so the spacing is kept.
            var words = paragraph.Split(' ');
            string line = "";
            foreach (var w in words)
            {
                var test = line.Length == 0 ? w : line + " " + w;
                // A candidate line is accepted if it fits, or if the line is empty and the word
                // has at most one character, so one glyph is placed even when it is wider than the
                // limit.
                if (paint.MeasureText(test) <= maxWidthPx || (line.Length == 0 && w.Length <= 1)) { line = test; continue; }
                // The word does not fit on the current line, so that line is closed first.
                if (line.Length > 0) { wrapped.Add(line); line = ""; }
                // A word that fits on its own starts the next line.
                if (paint.MeasureText(w) <= maxWidthPx) { line = w; continue; }
                // Over-long word: characters are added to a chunk until the next one would
                // overflow; each chunk takes at least one character, so the loop always moves
                // forward.
                string cur = "";
                foreach (var ch in w)
                {
                    if (paint.MeasureText(cur + ch) > maxWidthPx && cur.Length > 0) { wrapped.Add(cur); cur = ""; }
                    cur += ch;
                }
                // The last chunk stays open as the current line, so following words can still join
                // it.
                line = cur;
            }
            wrapped.Add(line);
            // The limit is checked only after a whole paragraph, so one paragraph can push the
            // count past six; the trim below cuts it back.
            if (wrapped.Count >= 6) break;
        }
        if (wrapped.Count > 6) wrapped = wrapped.Take(6).ToList();
        // Widest wrapped line in pixels; 0 only when there are no lines.
        var longest = wrapped.Count == 0 ? 0 : wrapped.Max(l => paint.MeasureText(l));
        return new TextLayout(wrapped.ToArray(), lineH, fm.Ascent, longest, paint, fm.Descent);
    }

    /// <summary>
    /// Shake offsets are fractions of the canvas size and the rotation turns around the canvas
    /// centre; the whole frame is drawn inside that transform.
    /// </summary>
    public void Render(SKCanvas c, Project p, long tUs)
    {
        _swTotal.Start();
        try
        {
            // Example: shakeX 0.01 on a 1080 px wide canvas moves the frame by 10.8 px.
            var (shakeX, shakeY, shakeRot) = Particles.ShakeForEffects(p.EffectsAt(tUs), tUs);
            bool shaking = shakeX != 0 || shakeY != 0 || shakeRot != 0;
            // Save here is matched by the Restore after RenderCore, and only when shaking, so the
            // canvas state is balanced.
            if (shaking) { c.Save(); c.Clear(MediaAssets.Color(p.Canvas.BackgroundColor, SKColors.Black)); c.Translate((float)(shakeX * p.Canvas.Width), (float)(shakeY * p.Canvas.Height)); c.RotateDegrees((float)shakeRot, p.Canvas.Width / 2f, p.Canvas.Height / 2f); }
            RenderCore(c, p, tUs);
            if (shaking) c.Restore();
        }
        finally { _swTotal.Stop(); TotalMs = _swTotal.ElapsedMilliseconds; }
    }

    private void RenderCore(SKCanvas c, Project p, long tUs)
    {
        // Hits from the previous frame are dropped before anything is drawn.
        Hits.Clear();
        // LUT and key results of clips no longer in the project are released.
        var ids = p.Tracks.SelectMany(t => t.Clips).Select(x => x.Id).ToHashSet();
        foreach (var cache in new[] { _looked, _keyed })
            foreach (var id in cache.Keys.Where(id => !ids.Contains(id)).ToList()) { cache[id].img.Dispose(); cache.Remove(id); }
        float W = p.Canvas.Width, H = p.Canvas.Height;
        // Length of one output frame in microseconds, used as the frame source's step: 30 fps
        // gives 33,333; an fps below 1 is treated as 1, giving 1,000,000.
        var stepUs = (long)Math.Round(1_000_000.0 / Math.Max(1, p.Canvas.Fps));
        c.Clear(MediaAssets.Color(p.Canvas.BackgroundColor, SKColors.Black));

        // 1) main video track with transitions (slide / scale live in world space, before the transform)
        var main = p.VideoClipAt(tUs);
        // Stays Idle when no main clip is active, so the fade step below draws nothing.
        TransitionState tr = TransitionState.Idle;
        if (main != null)
        {
            var (clip, localUs) = main.Value;
            // Transition state depends on the clip's own entry transition and the time since the
            // clip started; a missing transition gives kind null and duration 0.
            tr = Transitions.At(clip.TransitionIn?.Kind, clip.TransitionIn?.DurationUs ?? 0, localUs);
            DrawMainClip(c, p, clip, localUs, stepUs, W, H, tr);
        }

        // 1b) crossfade / mask-transition overlap with the previous clip
        var xf = CrossfadeAt(p, tUs);
        // The incoming clip of an overlap is drawn after, and so above, the main clip already on
        // the canvas.
        if (xf.HasValue)
        {
            var (clip, localUs, alpha) = xf.Value;
            var ti = clip.TransitionIn?.Kind;
            if (Transitions.IsMask(ti))
            {
                // The incoming clip at FULL alpha sits above the outgoing one; DstIn with the
                // transition mask keeps incoming pixels only where the mask is opaque.
                c.SaveLayer();
                DrawMainClip(c, p, clip, localUs, stepUs, W, H, TransitionState.Idle);
                // The mask is built at half resolution and stretched over the full canvas by
                // DrawBitmap.
                using var mask = TransitionMask(ti!, alpha, (int)W, (int)H);
                using var dstIn = new SKPaint { BlendMode = SKBlendMode.DstIn };
                c.DrawBitmap(mask, new SKRect(0, 0, W, H), dstIn);
                c.Restore();
            }
            else DrawMainClip(c, p, clip, localUs, stepUs, W, H, TransitionState.Idle, (float)alpha);
        }

        // 2) PIP overlays
        foreach (var ov in p.OverlaysAt(tUs))
        {
            // Overlays whose source is missing are skipped entirely and get no Hit entry.
            var src = p.Sources.GetValueOrDefault(ov.SourceId ?? "");
            if (src == null) continue;
            var raw = ov.Transform ?? new Transform();
            // Keyframes are read at the time since the overlay started, starting from the static
            // transform and the opacity (1 if unset).
            var pose = Keyframes.At(ov.Keyframes, new Pose(raw.X, raw.Y, raw.Scale, raw.RotationDeg, ov.Opacity ?? 1), tUs - ov.StartUs);
            var state = new Transform { X = pose.X, Y = pose.Y, Scale = pose.Scale, RotationDeg = pose.RotationDeg };
            // A source rotated 90 or 270 degrees shows with width and height swapped, so the
            // aspect uses the swapped pair.
            bool sideways = src.RotationDeg == 90 || src.RotationDeg == 270;
            double nw = sideways ? src.Height : src.Width, nh = sideways ? src.Width : src.Height;
            // Aspect is height over width, with 9/16 when the size is unknown. Example: canvas
            // width 1080 and scale 0.4 give a 432 px wide box; with 9/16 it is 243 px tall.
            double aspect = nw > 0 && nh > 0 ? nh / nw : 9.0 / 16.0;
            float boxW = (float)(W * state.Scale), boxH = (float)(boxW * aspect);
            // X and Y are offsets from the canvas centre as fractions of canvas size; 0,0 centres
            // the box.
            float cx = (float)((0.5 + state.X) * W), cy = (float)((0.5 + state.Y) * H);
            var box = new SKRect(cx - boxW / 2, cy - boxH / 2, cx + boxW / 2, cy + boxH / 2);
            // The decode size scales the box so the larger canvas side maps to MaxFrameW: a
            // 1080x1920 canvas with MaxFrameW 1920 gives 1, so a 432x243 box asks for 432x243;
            // each side is at least 64 px.
            float pmul = MaxFrameW / Math.Max(W, H);
            // The source time is mapped through the overlay's speed, and the step grows with
            // speed, so a 2x overlay at 30 fps steps about 66,667 µs.
            var bmp = GetFrame(src, Project.SourceTimeUs(ov, tUs - ov.StartUs), (long)Math.Round(stepUs * ov.SpeedOr1), Math.Max(64, (int)(boxW * pmul)), Math.Max(64, (int)(boxH * pmul)));
            c.Save();
            c.RotateDegrees((float)state.RotationDeg, cx, cy);
            // The mirror flip comes after the rotation, so it flips within the rotated frame
            // around the box centre.
            if (ov.Mirror == true) c.Scale(-1, 1, cx, cy);
            using var opaint = new SKPaint { FilterQuality = SKFilterQuality.Medium, IsAntialias = true,
                                             Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(pose.Opacity, 0, 1))),
                                             ColorFilter = HasLut(ov) ? null : ClipFilter(ov) };
            // End is called only when Begin reports that it started shaping, so the canvas calls
            // stay paired.
            bool shaped = Keying.Begin(c, ov.Mask, box);
            // The LUT is applied first, then the chroma key, and the result is fitted inside the
            // box. With no frame a dark placeholder is drawn with the same alpha.
            if (bmp != null) c.DrawBitmap(Keyed(ov, Looked(ov, bmp)), Contain(bmp.Width, bmp.Height, box), opaint);
            else { opaint.Color = new SKColor(40, 40, 50, opaint.Color.Alpha); c.DrawRect(box, opaint); }
            if (shaped) Keying.End(c, ov.Mask, box);
            c.Restore();
            // The recorded box is the unrotated box; the rotation goes with it as a separate
            // value.
            Hits.Add(new Hit(ov.Id, box, (float)state.RotationDeg));
        }

        // Fade (black with graph alpha)
        if (tr.Opacity < 1)
            using (var fade = new SKPaint { Color = SKColors.Black.WithAlpha((byte)Math.Round(255 * (1 - tr.Opacity))) })
                c.DrawRect(0, 0, W, H, fade);

        // 3) effects (particles)
        foreach (var effect in p.EffectsAt(tUs))
        {
            // Effects with no id are skipped; particle time is given in seconds since the effect
            // started, and only the visualizer gets audio levels.
            if (effect.EffectId == null) continue;
            foreach (var part in Particles.At(effect.EffectId, effect.Intensity ?? 1, effect.Seed ?? 0, (tUs - effect.StartUs) / 1_000_000.0, W, H,
                                              effect.EffectId == "visualizer" ? EffectLevels(p, effect) : null))
                DrawParticle(c, part, W, H);
        }

        // 4) free drawings (transformed like a picture-in-picture — drag / resize)
        foreach (var d in p.DrawingsAt(tUs)) DrawDrawing(c, d, tUs - d.StartUs, W, H, p.Canvas.Width);

        // 5) watermark image + watermark text
        var wm = p.Watermark;
        // The image watermark wins; the text watermark is drawn only when no image URI is set or
        // its bitmap could not be loaded.
        if (wm != null && wm.Enabled && wm.ImageUri != null &&
            MediaAssets.Bitmap(ProjectStore.LocalPath(wm.ImageUri)) is { } wbmp)
        {
            // Width is a fraction of the canvas width clamped to 0.03–0.6 (0.15 if unset), height
            // follows the image aspect. On 1080x1920 the default is 162 px wide, set 32.4 px from
            // the bottom-right corner.
            float ww = W * (float)Math.Clamp(wm.ImageScale ?? 0.15, 0.03, 0.6);
            float wh = ww * wbmp.Height / Math.Max(1, wbmp.Width);
            float margin = 0.03f * Math.Min(W, H);
            using var wpaint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true,
                                             Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(wm.Opacity, 0, 1))) };
            c.DrawBitmap(wbmp, new SKRect(W - margin - ww, H - margin - wh, W - margin, H - margin), wpaint);
        }
        else if (wm != null && wm.Enabled && !string.IsNullOrWhiteSpace(wm.Text))
        {
            // A temporary text clip that is never added to the project: on a 1080 px wide canvas
            // the font is 35 px (34.56 rounded) and the black stroke 3 px, with minimums of 12 and
            // 1.
            var t = new Clip
            {
                Id = "watermark", Kind = "text",
                Text = wm.Text.Trim(), FontFamily = "sans-serif", FontSizePx = Math.Max(12, Math.Round(W * 0.032)),
                Align = "right", StrokeColor = "#000000", StrokeWidthPx = Math.Max(1, Math.Round(W * 0.003)),
                AnimationIn = "none", DurationUs = 1
            };
            t.SetColorHex("#FFFFFF");
            // The block is centred half its size in from the margin, so its bottom-right corner
            // sits on the margin; no local time is passed, so no entrance animation runs.
            var (tw, th) = MeasureText(t, W);
            const float padding = 0.03f;
            float margin = padding * Math.Min(W, H);
            DrawTextBlock(c, t, W - margin - tw / 2, H - margin - th / 2, W, 1, (float)Math.Clamp(wm.Opacity, 0, 1), 0);
        }

        // 6) live texts
        foreach (var t in p.TextsAt(tUs))
        {
            // Blank texts are skipped and get no Hit entry.
            if (string.IsNullOrWhiteSpace(t.Text)) continue;
            long localUs = tUs - t.StartUs;
            // Defaults place an unpositioned text centred horizontally at 80% of the height.
            var tp = Keyframes.At(t.Keyframes, new Pose(t.X ?? 0.5, t.Y ?? 0.8, 1, t.RotationDeg ?? 0, 1), localUs);
            // Entrance alpha and keyframed opacity multiply, so either one at 0 hides the text.
            float alpha = (float)(Transitions.TextAlpha(t, localUs) * tp.Opacity);
            // The popup scale applies only to the "popup" entrance and multiplies the keyframed
            // scale.
            float pop = (t.AnimationIn == "popup" ? (float)Transitions.PopScaleAt(localUs) : 1f) * (float)tp.Scale;
            var rect = DrawTextBlock(c, t, (float)(tp.X * W), (float)(tp.Y * H), W, pop, alpha, (float)tp.RotationDeg, localUs);
            // The Hit uses the clip's static rotation, not the keyframed angle used for drawing.
            Hits.Add(new Hit(t.Id, rect, (float)(t.RotationDeg ?? 0)));
        }

        // 7) stickers (animated entrance like the preview: slide-in / scale pop + fade)
        foreach (var st in p.StickersAt(tUs))
        {
            long localUs = tUs - st.StartUs;
            // The entrance pose (slide or pop) is computed first, and keyframes are applied on top
            // of it.
            var sp = Transitions.StickerPoseAt(st, localUs);
            var ep = Keyframes.At(st.Keyframes, new Pose(sp.X, sp.Y, sp.Scale, sp.RotationDeg, 1), localUs);
            var cur = new StickerPose { X = ep.X, Y = ep.Y, Scale = ep.Scale, RotationDeg = ep.RotationDeg };
            // Sticker width is scale times canvas width, at least 8 px; an image sticker's height
            // follows its aspect (1 if unset or not positive).
            float size = Math.Max(8f, (float)Math.Round(cur.Scale * W));
            float height = st.ImageUri == null
                ? size
                : Math.Max(8f, (float)Math.Round(size * (st.ImageAspect is > 0 ? st.ImageAspect.Value : 1)));
            float pop = st.AnimationIn == "pop" ? (float)Transitions.PopScaleAt(localUs) : 1f;
            float alpha = (float)(Transitions.StickerAlpha(st, localUs) * ep.Opacity);
            float x = (float)(cur.X * W), y = (float)(cur.Y * H);
            var box = new SKRect(x - size / 2, y - height / 2, x + size / 2, y + height / 2);
            c.Save();
            c.RotateDegrees((float)cur.RotationDeg, x, y);
            // The pop scale is applied around the sticker centre after rotation, so the box grows
            // in place.
            c.Scale(pop, pop, x, y);
            using var stickerPaint = new SKPaint { FilterQuality = SKFilterQuality.Medium, IsAntialias = true,
                                                Color = SKColors.White.WithAlpha((byte)Math.Round(255 * alpha)) };
            // Image stickers draw with the alpha paint directly. Vector stickers are pictures
            // scaled from their cull rect to the box; DrawPicture takes no paint here, so alpha
            // below 1 needs a layer.
            if (st.ImageUri != null)
            {
                var bmp = MediaAssets.Bitmap(ProjectStore.LocalPath(st.ImageUri));
                if (bmp != null) c.DrawBitmap(bmp, box, stickerPaint);
            }
            else if (st.StickerId != null)
            {
                var stickPic = MediaAssets.Sticker(st.StickerId);
                if (stickPic != null)
                {
                    var cull = stickPic.CullRect;
                    c.Save();
                    c.Translate(box.Left, box.Top);
                    c.Scale(size / cull.Width, height / cull.Height);
                    if (alpha < 1) c.SaveLayer(stickerPaint);
                    c.DrawPicture(stickPic);
                    if (alpha < 1) c.Restore();
                    c.Restore();
                }
            }
            c.Restore();
            // The recorded box is the unscaled one, even while a pop scale is active.
            Hits.Add(new Hit(st.Id, box, (float)cur.RotationDeg));
        }
    }

    /// <summary>
    /// Draws one drawing clip: first the background (a cover-fitted image or a parsed colour), then
    /// the strokes of the frame chosen for the local time. A negative frame index still draws the
    /// background but no strokes.
    /// </summary>
    public static void DrawDrawing(SKCanvas c, Clip d, long localUs, float W, float H, double canvasWidthPx, float alphaMul = 1)
    {
        int frameIdx = VelbeVel.Core.Drawing.FrameIndex(d, localUs);
        float alpha = (float)Math.Clamp((d.Opacity ?? 1) * alphaMul, 0, 1);
        if (alpha <= 0) return;
        c.Save();
        // One layer for the whole drawing, so overlapping strokes and background blend together
        // first and then fade as a unit.
        if (alpha < 1f) { using var lp = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * alpha)) }; c.SaveLayer(lp); }
        // Background: an image covering the whole canvas, otherwise a plain colour fill.
        if (VelbeVel.Core.Drawing.IsImageBackground(d.Background))
        {
            var bg = MediaAssets.Bitmap(ProjectStore.LocalPath(d.Background));
            if (bg != null)
            {
                // Cover scaling: the larger of the two ratios fills the canvas and crops the
                // overflow, centred.
                float bscale = Math.Max(W / bg.Width, H / bg.Height), bw = bg.Width * bscale, bh = bg.Height * bscale;
                using var bgpaint = new SKPaint { FilterQuality = SKFilterQuality.High };
                c.DrawBitmap(bg, new SKRect((W - bw) / 2, (H - bh) / 2, (W + bw) / 2, (H + bh) / 2), bgpaint);
            }
        }
        else if (!string.IsNullOrEmpty(d.Background) && SKColor.TryParse(d.Background, out var bgColor)) { using var bp = new SKPaint { Color = bgColor }; c.DrawRect(0, 0, W, H, bp); }
        if (frameIdx >= 0 && d.Frames != null)
        {
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
            foreach (var s in d.Frames[frameIdx].Strokes)
            {
                // Points are flat normalized x,y pairs; a stroke with fewer than two numbers has
                // no point and is skipped.
                if (s.Points.Count < 2) continue;
                paint.Color = SKColor.TryParse(s.Color, out var col) ? col : SKColors.White;
                // Stroke width is rescaled from the canvas width the drawing was made at to the
                // current width.
                paint.StrokeWidth = (float)VelbeVel.Core.Drawing.StrokeWidthPx(s.Width, canvasWidthPx, W);
                using var path = new SKPath();
                path.MoveTo((float)(s.Points[0] * W), (float)(s.Points[1] * H));
                // A single-point stroke gets a tiny second point so the round cap shows a dot.
                if (s.Points.Count == 2) path.LineTo((float)(s.Points[0] * W) + 0.01f, (float)(s.Points[1] * H));
                // Each later pair adds a line segment; an odd trailing number is ignored.
                for (int i = 2; i + 1 < s.Points.Count; i += 2) path.LineTo((float)(s.Points[i] * W), (float)(s.Points[i + 1] * H));
                c.DrawPath(path, paint);
            }
        }
        // The alpha layer is popped before the outer Save, matching the push order.
        if (alpha < 1f) c.Restore();
        c.Restore();
    }

    /// <summary>Draws a single drawing frame's strokes tight-cropped to their bounding box,
    /// as a standalone PNG. Returns null if the frame has no strokes. No background is
    /// composited, so the PNG can be overlaid on top of a base clip.</summary>
    public static string? DrawingFrameToPng(DrawingFrame frame, int canvasW, int canvasH, string outPath)
    {
        // The bounding box starts inverted (min 1, max 0) so the first point sets it; if no stroke
        // has a point, the size falls back to the 8x8 minimum below.
        if (frame.Strokes.Count == 0) return null;
        double minX = 1, minY = 1, maxX = 0, maxY = 0, maxWidthPx = 0;
        foreach (var s in frame.Strokes)
        {
            for (int i = 0; i + 1 < s.Points.Count; i += 2)
            {
                minX = Math.Min(minX, s.Points[i]); maxX = Math.Max(maxX, s.Points[i]);
                minY = Math.Min(minY, s.Points[i + 1]); maxY = Math.Max(maxY, s.Points[i + 1]);
            }
            maxWidthPx = Math.Max(maxWidthPx, s.Width);
        }
        // The box is widened by the largest raw stroke Width on every side and clamped to the
        // canvas. Example: minX 0.2, canvas 1000, width 10 gives 190.
        int pxMinX = (int)Math.Max(0, Math.Floor(minX * canvasW - maxWidthPx));
        int pxMinY = (int)Math.Max(0, Math.Floor(minY * canvasH - maxWidthPx));
        int pxMaxX = (int)Math.Min(canvasW, Math.Ceiling(maxX * canvasW + maxWidthPx));
        int pxMaxY = (int)Math.Min(canvasH, Math.Ceiling(maxY * canvasH + maxWidthPx));
        int w = Math.Max(8, pxMaxX - pxMinX);
        int h = Math.Max(8, pxMaxY - pxMinY);
        using var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Transparent);
            // Shifts canvas coordinates so the box's top-left corner lands at pixel 0,0 of the
            // crop.
            c.Translate(-pxMinX, -pxMinY);
            // A single-frame clip at local time 0 with no Background set, so only the strokes are
            // drawn onto the transparent bitmap.
            DrawDrawing(c, new Clip { Kind = "drawing", Fps = 1, Frames = new() { frame }, Loop = false, Opacity = 1 }, 0, canvasW, canvasH, canvasW);
        }
        // The output directory is created if missing; an existing file at outPath is overwritten
        // by File.Create.
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        using var image = SKImage.FromBitmap(bmp);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var fs = File.Create(outPath);
        data.SaveTo(fs);
        return outPath;
    }

    // ---- single-clip draw (frame) ----
    private void DrawMainClip(SKCanvas c, Project p, Clip clip, long localUs, long stepUs, float W, float H, TransitionState tr, float alphaMul = 1)
    {
        // A missing source or a missing frame leaves the canvas unchanged.
        var src = p.Sources.GetValueOrDefault(clip.SourceId ?? "");
        if (src == null) return;
        var bmp = GetFrame(src, Project.SourceTimeUs(clip, localUs), (long)Math.Round(stepUs * clip.SpeedOr1), MaxFrameW, MaxFrameH);
        if (bmp == null) return;
        var t = clip.Transform ?? new Transform(); var state = Keyframes.At(clip.Keyframes, new Pose(t.X, t.Y, t.Scale, t.RotationDeg, clip.Opacity ?? 1), localUs);
        c.Save();
        // Transition offset, rotation and scale are applied outermost, around the canvas centre,
        // so they move the clip as already posed.
        c.Translate((float)(tr.Tx * W), (float)(tr.Ty * H)); c.RotateDegrees((float)tr.RotationDeg, W / 2, H / 2); c.Scale((float)tr.Scale, (float)tr.Scale, W / 2, H / 2);
        // pose transform emulating the preview CSS (translate→rotate around center→mirror→scale)
        c.Translate((float)(state.X * W), (float)(state.Y * H));
        c.RotateDegrees((float)state.RotationDeg, W / 2, H / 2);
        // Mirror is a negative X scale around the centre, applied with the pose scale.
        c.Scale((float)state.Scale * (clip.Mirror == true ? -1 : 1), (float)state.Scale, W / 2, H / 2);
        var kb = clip.KenBurns;
        // Ken Burns runs innermost, with progress equal to local time over clip duration, so
        // halfway through a clip passes 0.5.
        if (!string.IsNullOrEmpty(kb) && kb != "none" && clip.DurationUs > 0)
        {
            var (zoom, panX, panY) = Transitions.KenBurns(kb, (double)localUs / clip.DurationUs);
            c.Translate((float)(panX * W), (float)(panY * H));
            c.Scale((float)zoom, (float)zoom, W / 2, H / 2);
        }
        var paint = new SKPaint { FilterQuality = SKFilterQuality.Medium, IsAntialias = true };
        try
        {
            paint.Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(state.Opacity * alphaMul, 0, 1)));
            paint.ColorFilter = HasLut(clip) ? null : ClipFilter(clip);
            var img = Looked(clip, bmp);
            var box = new SKRect(0, 0, W, H);
            var fit = Contain(bmp.Width, bmp.Height, box);
            // The blurred fill is drawn only when the fitted frame leaves a gap of more than half
            // a pixel on either axis.
            if (clip.Fill == "blur" && src.Kind != "image")
            {
                // Blurred letterbox fill applies only to video frames; images remain plain letterboxed.
                if (fit.Width < W - 0.5f || fit.Height < H - 0.5f)
                {
                    // Blur sigma is 5% of canvas width (54 px at 1080). The cover rectangle is
                    // enlarged by three sigmas on each side so the blur's faded edge falls outside
                    // the clip.
                    float blur = 0.05f * W;
                    using var bpaint = new SKPaint
                    {
                        FilterQuality = SKFilterQuality.Medium, Color = paint.Color, ColorFilter = paint.ColorFilter,
                        ImageFilter = SKImageFilter.CreateBlur(blur, blur)
                    };
                    c.Save(); c.ClipRect(box); var over = new SKRect(-3 * blur, -3 * blur, W + 3 * blur, H + 3 * blur);
                    c.DrawBitmap(img, Cover(bmp.Width, bmp.Height, over), bpaint); c.Restore();
                }
            }
            // Mask shaping uses the fitted frame rectangle, not the whole canvas.
            bool shaped = Keying.Begin(c, clip.Mask, fit);
            c.DrawBitmap(Keyed(clip, img), fit, paint);
            if (shaped) Keying.End(c, clip.Mask, fit);
            // Matches the Save before the transition transform.
            c.Restore();
        }
        finally { paint.Dispose(); }
    }

    // ---- transition mask bitmap (the DstIn shape of mask transitions) ----
    private static SKBitmap TransitionMask(string kind, double p, int W, int H)
    {
        // The mask is built at half resolution, at least 2x2, and stretched when drawn.
        int w = Math.Max(2, W / 2), h = Math.Max(2, H / 2);
        var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        unsafe
        {
            byte* px = (byte*)bmp.GetPixels();
            int row = bmp.RowBytes;
            double aspect = (double)W / H;
            // Rows are filled in parallel; each task writes only its own row, so no two tasks
            // touch the same bytes.
            System.Threading.Tasks.Parallel.For(0, h, y =>
            {
                byte* dst = px + y * row;
                // Pixel centres are passed as normalized coordinates in 0..1, with the canvas
                // aspect so the shape is not stretched.
                double v = (y + 0.5) / h;
                for (int x = 0; x < w; x++, dst += 4)
                {
                    // The same value goes to all four channels, which is a valid premultiplied
                    // white with that alpha.
                    byte a = (byte)(Math.Clamp(Transitions.MaskAlpha(kind, p, (x + 0.5) / w, v, aspect, Transitions.DissolveNoise), 0, 1) * 255 + 0.5);
                    dst[0] = a; dst[1] = a; dst[2] = a; dst[3] = a; // premultiplied opaque mask
                }
            });
        }
        return bmp;
    }

    // ---- transitions ----
    public static (Clip Clip, long LocalUs, double Alpha)? CrossfadeAt(Project p, long tUs)
    {
        // Scans the video track in list order and returns the first clip whose overlap with the
        // clip before it contains tUs. Alpha is the progress through the overlap: 125,000 µs into
        // a 500,000 µs overlap gives 0.25. With no video track, or no overlap active, the result
        // is null.
        var clips = p.TrackOf("video")?.Clips; if (clips == null) return null;
        for (int i = 1; i < clips.Count; i++)
        {
            var clip = clips[i]; long o = Editing.CrossfadeOverlapUs(clip, clips[i - 1]);
            if (o > 0 && tUs >= clip.StartUs && tUs < clip.StartUs + o)
                return (clip, tUs - clip.StartUs, (tUs - clip.StartUs) / (double)o);
        }
        return null;
    }

    // ---- bitmap cache: LUT and chroma key results are recomputed only when the
    // source frame or the colour state changes (the same frames recur while scrubbing).
    // Keyed by clip id; (src,gen) invalidates on a new frame.
    private static bool HasLut(Clip clip) => clip.LutId != null && (clip.LutStrength ?? 1) > 0
                                             && VelbeVel.Media.LutAssets.Get(clip.LutId) != null;
    /// <summary>
    /// A cache hit needs the same bitmap object, the same settings key and the same pixel
    /// fingerprint. The returned bitmap belongs to the cache and must not be disposed by the
    /// caller.
    /// </summary>
    private SKBitmap Looked(Clip clip, SKBitmap bmp)
    {
        if (!HasLut(clip)) return bmp;
        var table = VelbeVel.Media.LutAssets.Get(clip.LutId)!;
        float k = (float)Math.Clamp(clip.LutStrength ?? 1.0, 0.0, 1.0);
        var toMatch = VelbeVel.Core.ColorMatrix.For(clip);
        // Strength is rounded to three decimals in the key, so changes smaller than that reuse the
        // cached result.
        string key = $"{clip.LutId}|{k:0.###}|{(toMatch == null ? "" : string.Join(',', toMatch))}";
        long gen = LastFrameGen(bmp);
        if (_looked.TryGetValue(clip.Id, out var c) && ReferenceEquals(c.src, bmp) && c.key == key && c.gen == gen) return c.img;
        var img = VelbeVel.Media.LutAssets.Apply(bmp, table, k, toMatch);
        // The old result is disposed before it is replaced, so each clip keeps at most one graded
        // bitmap.
        if (_looked.TryGetValue(clip.Id, out var old)) old.img.Dispose();
        _looked[clip.Id] = (bmp, gen, img, key);
        return img;
    }
    private SKBitmap Keyed(Clip clip, SKBitmap bmp)
    {
        // A missing or disabled key returns the input unchanged and leaves any earlier cache entry
        // in place.
        var ck = clip.ChromaKey; if (ck == null || !ck.Enabled) return bmp;
        string key = $"{ck.Color}|{ck.Tolerance:0.###}|{ck.Softness:0.###}|{ck.Spill:0.###}";
        long gen = LastFrameGen(bmp);
        if (_keyed.TryGetValue(clip.Id, out var c) && ReferenceEquals(c.src, bmp) && c.key == key && c.gen == gen) return c.img;
        var img = VelbeVel.Media.Keying.Apply(bmp, ck);
        if (_keyed.TryGetValue(clip.Id, out var old)) old.img.Dispose();
        _keyed[clip.Id] = (bmp, gen, img, key);
        return img;
    }
    // Cheap frame fingerprint: an FNV-style hash over every 4099th pixel byte, so a reused
    // bitmap object holding a different frame is not mistaken for the cached one.
    private static unsafe long LastFrameGen(SKBitmap b)
    {
        byte* p = (byte*)b.GetPixels();
        // Sampling spans RowBytes times height, row padding included; a 1920x1080 RGBA frame of
        // 8,294,400 bytes is sampled about 2,024 times.
        long bytes = (long)b.RowBytes * b.Height;
        long h = unchecked((long)1469598103934665603UL);
        for (long i = 0; i < bytes; i += 4099) h = (h ^ p[i]) * 1099511628211L;
        return h;
    }
    private static SKColorFilter? ClipFilter(Clip clip)
    {
        // Null when the clip has no colour adjustments, so the paint then draws without a filter.
        var m = VelbeVel.Core.ColorMatrix.For(clip);
        return m == null ? null : SKColorFilter.CreateColorMatrix(VelbeVel.Core.ColorMatrix.ToSkia(m));
    }

    // Memoised per effect clip; the memo invalidates when the clip's timing or source set changes.
    private double[]? EffectLevels(Project p, Clip ef)
    {
        // The memo key holds only the effect's start, duration and the number of sources.
        string key = $"{ef.StartUs}|{ef.DurationUs}|{p.Sources.Count}";
        if (_levels.TryGetValue(ef.Id, out var c) && c.key == key) return c.levels;
        var levels = VelbeVel.Core.Levels.EffectLevels(p, ef, src =>
        {
            // A stored waveform is used if present; otherwise the source's local file is analysed
            // with FFmpeg, and a source with no local path gives null.
            var wf = src.Waveform; if (wf != null && wf.Count > 0) return wf;
            var path = ProjectStore.LocalPath(src.Uri);
            var amp = path != null ? FFmpeg.Waveform(path) : null;
            return amp?.Select(v => (double)v).ToArray();
        });
        _levels[ef.Id] = (key, levels);
        return levels;
    }

    /// <summary>Object-fit of image <paramref name="sw"/>×<paramref name="sh"/> over <paramref name="box"/> (cover = fill/crop the box).</summary>
    public static SKRect Cover(float sw, float sh, SKRect box)
    {
        // A non-positive image size returns the box unchanged.
        if (sw <= 0 || sh <= 0) return box;
        // Example: 1920x1080 into 1080x1920 gives k = max(0.5625, 1.778) = 1.778, so a 3413x1920
        // rectangle centred and cropped at the sides.
        float k = Math.Max(box.Width / sw, box.Height / sh);
        float w = sw * k, h = sh * k; float cx = box.MidX, cy = box.MidY;
        return new SKRect(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
    }

    /// <summary>
    /// Fits the whole image inside the box, centred with letterbox bars; the same 1920x1080 into
    /// 1080x1920 gives k 0.5625, i.e. 1080x607.5.
    /// </summary>
    public static SKRect Contain(float sw, float sh, SKRect box)
    {
        if (sw <= 0 || sh <= 0) return box;
        float k = Math.Min(box.Width / sw, box.Height / sh);
        float w = sw * k, h = sh * k; float cx = box.MidX, cy = box.MidY;
        return new SKRect(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
    }

    // ---- text rendering (style autodetected: plain / text-on-background / stroke) ----
    public SKRect DrawTextBlock(SKCanvas c, Clip t, float cx, float cy, float canvasW, float pop, float alpha, float rotationDeg,
                                long localUs = long.MaxValue)
    {
        // Block size comes from the same formulas as MeasureText; the block is centred on cx, cy.
        var maxWidthPx = canvasW * MaxWidthRatio; var paddingPx = canvasW * PaddingRatio;
        var layout = Layout(t, maxWidthPx);
        float wPx = (float)Math.Ceiling(Math.Min(maxWidthPx, layout.LongestPx) + 2 + paddingPx * 2);
        float hPx = (float)Math.Ceiling(layout.LineH * layout.Lines.Length + paddingPx * 2);
        // The returned rectangle is before rotation and pop scale, matching what Hits expects.
        var rect = new SKRect(cx - wPx / 2, cy - hPx / 2, cx + wPx / 2, cy + hPx / 2);
        // Rotation and scale turn around the block centre; the translate then lets everything
        // below draw in local coordinates from 0,0 to wPx,hPx.
        c.Save(); c.RotateDegrees(rotationDeg, cx, cy); c.Scale(pop, pop, cx, cy);
        c.Translate(rect.Left, rect.Top);
        // One layer carries the block's alpha, so background, stroke and fill fade together
        // without showing through each other.
        if (alpha < 1) using (var p = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(alpha, 0, 1))) }) c.SaveLayer(p);

        // Rounded background with corner radius 40% of the padding, drawn only when a background
        // colour is set.
        if (!string.IsNullOrEmpty(t.BackgroundColor))
            using (var p = new SKPaint { Color = MediaAssets.Color(t.BackgroundColor, SKColors.Transparent), IsAntialias = true })
                c.DrawRoundRect(new SKRect(0, 0, wPx, hPx), paddingPx * 0.4f, paddingPx * 0.4f, p);

        float innerW = wPx - paddingPx * 2;
        string align = t.Align ?? "center";
        SKPaint? stroke = null;
        // The stroke paint copies the fill's font and is drawn before the fill, so the outline
        // sits behind the glyphs.
        if ((t.StrokeWidthPx ?? 0) > 0 && !string.IsNullOrEmpty(t.StrokeColor))
            stroke = new SKPaint { Typeface = layout.Paint.Typeface, TextSize = layout.Paint.TextSize, IsAntialias = true, SubpixelText = true,
                                   Style = SKPaintStyle.Stroke, StrokeWidth = (float)t.StrokeWidthPx!.Value, StrokeJoin = SKStrokeJoin.Round,
                                   Color = MediaAssets.Color(t.StrokeColor, SKColors.Black) };

        // Typewriter, karaoke and per-letter entrance states apply only when a local time is given.
        int typeOpen = t.AnimationIn == "typewriter" && localUs != long.MaxValue
            ? Transitions.TypewriterVisibleWords(localUs) : int.MaxValue;
        // Index of the word to highlight, or -1 when karaoke is off; it counts words across all
        // lines.
        int karaokeWord = t.AnimationIn == "karaoke" && localUs != long.MaxValue
            ? Transitions.KaraokeWordIndex(t.Text!, localUs, t.DurationUs) : -1;
        SKPaint? hi = karaokeWord >= 0 ? new SKPaint { Typeface = layout.Paint.Typeface, TextSize = layout.Paint.TextSize, IsAntialias = true,
                                                       SubpixelText = true, Color = MediaAssets.Color(Transitions.KaraokeHighlightColor(t.ColorHex), SKColors.Yellow) } : null;
        // Per-character states indexed by position in t.Text; when present they replace the
        // typewriter and karaoke paths below.
        var letters = localUs != long.MaxValue
            ? Transitions.LetterStates(t.AnimationIn, t.Text!, localUs) : null;
        // taken is the search start for finding the next line inside t.Text; wordIdx counts words
        // drawn so far for karaoke.
        int taken = 0, wordIdx = 0;

        for (int li = 0; li < layout.Lines.Length; li++)
        {
            string rawLine = layout.Lines[li], text = rawLine;
            float lw = layout.Paint.MeasureText(text);
            // Alignment works within the inner width between the paddings; center splits the free
            // space on both sides.
            float startX = align == "left" ? paddingPx : align == "right" ? paddingPx + innerW - lw : paddingPx + (innerW - lw) / 2;
            float baseline = paddingPx + li * layout.LineH - layout.Ascent;

            if (letters != null)
            {
                // Maps the wrapped line back to its offset in the original text so letter states
                // line up; if it cannot be found, the search position is used.
                int lineStart = t.Text!.IndexOf(rawLine, taken, StringComparison.Ordinal);
                if (lineStart < 0) lineStart = taken;
                taken = lineStart + rawLine.Length;
                // Vertical middle of the glyph box, used as the centre for per-letter scaling.
                float midY = baseline + (layout.Ascent + layout.Descent) / 2f;
                for (int i = 0; i < rawLine.Length; i++)
                {
                    int gi = lineStart + i;
                    // Whitespace, characters past the state array and nearly invisible letters are
                    // skipped.
                    if (gi >= letters.Length || char.IsWhiteSpace(rawLine[i])) continue;
                    var g = letters[gi]; if (g.Alpha <= 0.002) continue;
                    // Each glyph's x comes from the measured width of the line prefix before it,
                    // so kerning within the prefix is kept.
                    float prefixW = layout.Paint.MeasureText(rawLine.Substring(0, i));
                    float charW = layout.Paint.MeasureText(rawLine.Substring(i, i + 1 - i));
                    float cxG = startX + prefixW + charW / 2f;
                    c.Save();
                    // Dy is in font-size units; scaling happens around the glyph centre, then the
                    // translate returns to line coordinates.
                    c.Translate(cxG, midY + (float)(g.Dy * layout.Paint.TextSize));
                    c.Scale((float)g.Scale, (float)g.Scale);
                    c.Translate(-cxG, -midY);
                    byte a = (byte)Math.Round(255 * Math.Clamp(g.Alpha, 0, 1));
                    string ch = rawLine.Substring(i, 1);
                    if (stroke != null)
                    {
                        var col = stroke.Color;
                        // The paint's alpha is multiplied by the letter alpha for this glyph and
                        // restored afterwards, since the same paint is shared by every glyph.
                        stroke.Color = col.WithAlpha((byte)(col.Alpha * a / 255));
                        c.DrawText(ch, startX + prefixW, baseline, stroke);
                        stroke.Color = col;
                    }
                    var fc = layout.Paint.Color;
                    layout.Paint.Color = fc.WithAlpha((byte)(fc.Alpha * a / 255));
                    c.DrawText(ch, startX + prefixW, baseline, layout.Paint);
                    layout.Paint.Color = fc;
                    c.Restore();
                }
            }
            else
            {
                // The count of visible words is passed by ref and used up line by line, so later
                // lines show only the words left over.
                if (typeOpen != int.MaxValue) text = Transitions.PrefixByWords(rawLine, ref typeOpen);
                if (text.Length == 0) continue;
                if (stroke != null) c.DrawText(text, startX, baseline, stroke);
                if (hi == null) c.DrawText(text, startX, baseline, layout.Paint);
                else foreach (var (ws, we) in Transitions.WordSpans(text))
                {
                    // Each word is drawn at the measured width of the text before it, with the
                    // highlight paint only for the current karaoke word.
                    float w = startX + layout.Paint.MeasureText(text.Substring(0, ws));
                    c.DrawText(text[ws..we], w, baseline, wordIdx == karaokeWord ? hi : layout.Paint);
                    wordIdx++;
                }
            }
        }
        // The layout's paint is disposed here, after its last use.
        hi?.Dispose(); stroke?.Dispose(); layout.Paint.Dispose();
        if (alpha < 1) c.Restore();
        c.Restore();
        return rect;
    }

    // ---- particles ----
    private static SKColor Rgb(int color, float alpha) => new SKColor((byte)((color >> 16) & 0xFF), (byte)((color >> 8) & 0xFF), (byte)(color & 0xFF), (byte)Math.Round(255 * Math.Clamp(alpha, 0, 1)));

    /// <summary>
    /// Draws one particle in canvas pixel coordinates with its colour and alpha; shapes not listed
    /// draw nothing.
    /// </summary>
    private static void DrawParticle(SKCanvas c, Particle p, float W, float H)
    {
        using var fill = new SKPaint { IsAntialias = true, Color = Rgb(p.Color, p.Alpha) };
        float size = p.Size;
        switch (p.Shape)
        {
            default:
                return;
            case ParticleShape.Vignette:
                // Screen vignette — always full-screen.
                c.DrawRect(0, 0, W, H, fill); break;
            case ParticleShape.Spotlight:
                // Radial bright spot at (X,Y). `Size` is the reveal radius.
                using (var sh = SKShader.CreateRadialGradient(new SKPoint(p.X, p.Y), size,
                                                              new[] { SKColors.Transparent, SKColors.Transparent, Rgb(p.Color, 1f) },
                                                              new float[] { 0f, 0.45f, 1f }, SKShaderTileMode.Clamp))
                { fill.Shader = sh; fill.Color = SKColors.White.WithAlpha((byte)Math.Round(255 * p.Alpha)); c.DrawRect(0, 0, W, H, fill); } break;
            case ParticleShape.Glow:
                // Soft halo + solid core at (X,Y); the core occupies the inner 25% of the radius.
                float gr = Math.Max(1f, size);
                using (var sh = SKShader.CreateRadialGradient(new SKPoint(p.X, p.Y), gr,
                                                              new[] { Rgb(p.Color, 1f), Rgb(p.Color, 1f), Rgb(p.Color, 0f) },
                                                              new float[] { 0f, 0.25f, 1f }, SKShaderTileMode.Clamp))
                { fill.Shader = sh; fill.Color = SKColors.White.WithAlpha((byte)Math.Round(255 * p.Alpha));
                  c.DrawCircle(p.X, p.Y, gr, fill); } break;
            case ParticleShape.Scanlines:
                // One-pixel lines repeated every Size pixels, with at least 2 px between them.
                float gap = Math.Max(2f, size);
                for (float y = 0; y < H; y += gap) c.DrawRect(0, y, W, 1f, fill);
                break;
            case ParticleShape.Sparkle:
                c.Save(); c.Translate(p.X, p.Y); c.RotateDegrees(p.RotationDeg);
                // Sparkle uses the particle's own W and H rather than Size.
                c.DrawRect(-p.W / 2, -p.H / 2, p.W, p.H, fill); c.Restore(); break;
            case ParticleShape.Circle:
                c.DrawCircle(p.X, p.Y, size, fill); break;
            case ParticleShape.Ring:
                // Ring thickness is 18% of the radius.
                fill.Style = SKPaintStyle.Stroke; fill.StrokeWidth = size * 0.18f;
                c.DrawCircle(p.X, p.Y, size, fill); break;
            case ParticleShape.Star:
                // The shared unit path is scaled by Size, so Size is the outer radius.
                c.Save(); c.Translate(p.X, p.Y); c.RotateDegrees(p.RotationDeg); c.Scale(size, size);
                c.DrawPath(StarPath, fill);
                c.Restore(); break;
            case ParticleShape.Heart:
                c.Save(); c.Translate(p.X, p.Y); c.RotateDegrees(p.RotationDeg); c.Scale(size, size);
                c.DrawPath(HeartPath, fill);
                c.Restore(); break;
            case ParticleShape.Spark:
                c.Save(); c.Translate(p.X, p.Y); c.RotateDegrees(p.RotationDeg);
                // Spark is a 2 × 1.3 Size rectangle centred on the particle.
                c.DrawRect(-size, -size * 0.65f, size * 2f, size * 1.3f, fill); c.Restore(); break;
            case ParticleShape.Pie:
                c.Save(); c.Translate(p.X, p.Y); c.RotateDegrees(p.RotationDeg);
                // A wedge from angle 0 through Sweep degrees, closed back to the centre; rotation
                // sets where it starts.
                using (var path = new SKPath()) { path.MoveTo(0, 0); path.AddArc(new SKRect(-size, -size, size, size), 0, p.Sweep); path.LineTo(0, 0); path.Close(); c.DrawPath(path, fill); c.Restore(); }
                break;
            case ParticleShape.Symbol:
                // Glyph drawn as text in the default bold typeface; the baseline is adjusted so
                // the glyph centre lands on (X, Y).
                fill.Typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold); fill.TextSize = size;
                string ch = p.Text ?? "";
                float w = fill.MeasureText(ch);
                var fm = fill.FontMetrics;
                // Ascent is negative, so this offset puts the middle of the ascent–descent span at
                // y 0.
                float baselineAdj = -(fm.Ascent + fm.Descent) / 2f;
                c.Save(); c.Translate(p.X, p.Y); c.RotateDegrees(p.RotationDeg);
                c.DrawText(ch, -w / 2, baselineAdj, fill);
                c.Restore(); break;
        }
    }
    /// <summary>
    /// Eight vertices every 45°, starting at the top, alternating radius 1 and 0.4, make a
    /// four-pointed star in unit coordinates.
    /// </summary>
    private static SKPath MakeStar()
    {
        var p = new SKPath();
        for (int i = 0; i < 8; i++)
        {
            float r = (i % 2 == 0) ? 1f : 0.4f, a = (float)(i * Math.PI / 4 - Math.PI / 2);
            float x = (float)(r * Math.Cos(a)), y = (float)(r * Math.Sin(a));
            if (i == 0) p.MoveTo(x, y); else p.LineTo(x, y);
        }
        p.Close(); return p;
    }
    /// <summary>
    /// Two cubic curves run from the bottom tip at y 0.9 up to the notch at y −0.3 and back, one
    /// for each lobe, giving a heart roughly within −1..1 in unit coordinates.
    /// </summary>
    private static SKPath MakeHeart()
    {
        var p = new SKPath();
        p.MoveTo(0, 0.9f);
        p.CubicTo(-1.1f, 0.1f, -0.9f, -0.9f, 0, -0.3f);
        p.CubicTo(0.9f, -0.9f, 1.1f, 0.1f, 0, 0.9f);
        p.Close(); return p;
    }
}
