/*
 * Exercises the project model and its edits on small hand-built projects. It covers split, trim,
 * remove and ripple with their keys, fades and animations, then crossfade overlap and what each
 * track shows at a given time. It also checks ducking and fade gains, JSON round trips, deep
 * snapshots, and package export and import. V builds video clips whose source span is duration ×
 * speed.
 */
using System.Text.Json;
using VelbeVel.Core;

namespace VelbeVel.Tests.Core;

/// <summary>Cely testovaci proces pise do docasneho app-data priecinka (ProjectStore.Root; na Linuxe
/// LocalApplicationData = XDG_DATA_HOME), nastaveneho raz pred prvym testom.</summary>
static class TestAppData
{
#pragma warning disable CA2255
    /// <summary>
    /// CA2255 warns against ModuleInitializer outside application code. Here it sets the variable
    /// before any code in the test assembly runs.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("velbevel-appdata-").FullName);
}

public class ModelTests
{
    const long S = 1_000_000;

    static Clip V(long dur, long inUs = 0, double speed = 1, Transition? tr = null) =>
        new() { Id = Editing.NewId(), SourceId = "v", In = inUs, Out = inUs + (long)(dur * speed), DurationUs = dur, Speed = speed, TransitionIn = tr };

    [Fact]
    public void SplitTrimRemoveRipple()
    {
        var p = new Project();
        var video = p.Track("video");
        var a = V(2 * S, S, 2); a.FadeInUs = a.FadeOutUs = 100_000;
        a.Keyframes = new() { new() { AtUs = 500_000, X = 0 }, new() { AtUs = 1_500_000, X = 1 } };
        var b = V(S);
        video.Clips.AddRange(new[] { a, b });
        Editing.Ripple(video);
        Assert.Equal(2 * S, b.StartUs);

        // Splitting a (source 1–5 s at speed 2) at 1.5 s gives a 0.5 s piece whose source starts
        // at 1 s + 1.5 s × 2 = 4 s. a keeps source 1–4 s.
        var piece = Editing.Split(p, a.Id, 1_500_000)!;
        Assert.Equal(new[] { a, piece, b }, video.Clips);
        Assert.Equal((1_500_000L, 500_000L, 4 * S, 5 * S), (piece.StartUs, piece.DurationUs, piece.In, piece.Out));
        Assert.Equal((1_500_000L, 4 * S), (a.DurationUs, a.Out));
        Assert.Equal(new long[] { 0 }, piece.Keyframes!.Select(k => k.AtUs)); // kluc z 1,5 s, 0,5 s vypadol
        Assert.Equal(2, a.Keyframes.Count);
        // The fade-in stays on the left part and the fade-out moves to the new piece.
        Assert.Equal((100_000L, (long?)null, (long?)null, 100_000L), (a.FadeInUs!.Value, a.FadeOutUs, piece.FadeInUs, piece.FadeOutUs!.Value));
        Assert.NotEqual(a.Id, piece.Id);
        Assert.Null(Editing.Split(p, a.Id, 0));
        Assert.Null(Editing.Split(p, a.Id, a.EndUs));

        Assert.True(Editing.Trim(p, piece.Id, "start", 1_700_000));
        // Moving the start 0.2 s later shortens the piece to 0.3 s and advances In by 0.2 s × 2 =
        // 0.4 s.
        Assert.Equal((1_700_000L, 300_000L, 4_400_000L, 5 * S), (piece.StartUs, piece.DurationUs, piece.In, piece.Out));
        Assert.True(Editing.Trim(p, b.Id, "end", 2_500_000));
        Assert.Equal((500_000L, 500_000L), (b.DurationUs, b.Out));
        Assert.False(Editing.Trim(p, b.Id, "middle", 2_200_000));
        Assert.False(Editing.Trim(p, b.Id, "end", 9 * S));

        Editing.Ripple(video);
        Assert.Equal(new[] { 0L, 1_500_000, 1_800_000 }, video.Clips.Select(c => c.StartUs));
        Assert.Equal(2_300_000, p.DurationUs);

        // rez medzi klucmi: poza v reze ostane, dalsi kluc ostane na svojom mieste
        var t1 = V(2 * S); t1.AnimationIn = "fade"; t1.AnimationOut = "pop";
        t1.Keyframes = new() { new() { AtUs = 500_000, X = 0 }, new() { AtUs = 1_500_000, X = 1, Scale = 2 } };
        p.Track("overlay").Clips.Add(t1);
        var t2 = Editing.Split(p, t1.Id, S)!;
        Assert.Equal(((string?)"fade", (string?)null, (string?)null, (string?)"pop"), (t1.AnimationIn, t1.AnimationOut, t2.AnimationIn, t2.AnimationOut));
        // The cut at 1 s is halfway between keys with X 0 and X 1, so t2 gets a key at 0 with X
        // 0.5. Scale 2 is held from the only Scale key.
        Assert.Equal((0.5, 2.0), (Keyframes.At(t2.Keyframes, default, 0).X, Keyframes.At(t2.Keyframes, default, 0).Scale));
        Assert.Equal(new long[] { 0, 500_000 }, t2.Keyframes!.Select(k => k.AtUs));
        Assert.True(Editing.Trim(p, t2.Id, "start", 1_250_000));
        // t2 now starts 0.25 s later, between its keys at 0 s and 0.5 s. So the new start pose
        // lies between X 0.5 and X 1.
        Assert.InRange(Keyframes.At(t2.Keyframes, default, 0).X, 0.6, 0.9);

        var text = Editing.MakeTextClip(4 * S, S);
        p.Track("text").Clips.Add(text);
        Assert.True(Editing.Remove(p, piece.Id));
        Assert.Equal(new[] { 0L, 1_500_000 }, video.Clips.Select(c => c.StartUs)); // hlavna stopa sa zavrie
        Assert.True(Editing.Remove(p, text.Id) && !Editing.Remove(p, text.Id));
        // The duration is 2 s: the video track ends at 1.5 s + 0.5 s, the overlay parts end at 2
        // s, and the text clip is gone.
        Assert.Equal(2 * S, p.DurationUs);
    }

    [Fact]
    public void CrossfadeOverlapAndWhatIsOnScreen()
    {
        var p = new Project();
        var a = V(2 * S);
        var b = V(2 * S, 10 * S, 2, new Transition { Kind = "crossfade", DurationUs = 500_000 });
        p.Track("video").Clips.AddRange(new[] { a, b });
        Editing.Ripple(p.Track("video"));
        Assert.Equal(1_500_000, b.StartUs);
        // pocas prekryvu ukazuje odchadzajuci klip, prichadzajuci kresli CrossfadeAt
        Assert.Equal((a, 1_600_000L), p.VideoClipAt(1_600_000));
        Assert.Equal((b, 600_000L), p.VideoClipAt(2_100_000));
        Assert.Null(p.VideoClipAt(4 * S));
        // b plays at speed 2 from In 10 s, so 0.6 s into it is source 10 s + 0.6 s × 2 = 11.2 s.
        Assert.Equal(11_200_000, Project.SourceTimeUs(b, 600_000));
        // The overlap comes from the first clip's TransitionIn. a has none. A 5 s wipe between
        // clips of 2 s and 3 s is expected to shrink to 1 s. A slide gives no overlap.
        Assert.Equal(0, Editing.CrossfadeOverlapUs(a, b));
        Assert.Equal(S, Editing.CrossfadeOverlapUs(V(2 * S, tr: new() { Kind = "wipe-left", DurationUs = 5 * S }), V(3 * S)));
        Assert.Equal(0, Editing.CrossfadeOverlapUs(V(2 * S, tr: new() { Kind = "slide-left", DurationUs = S }), a));

        var pip = V(S); p.Track("overlay").Clips.Add(pip);
        var t = p.Track("text");
        foreach (var k in new[] { "text", "sticker", "effect", "drawing" }) t.Clips.Add(new Clip { Id = k, Kind = k, StartUs = 500_000, DurationUs = S });
        Assert.Equal(new[] { pip }, p.OverlaysAt(100_000));
        Assert.Equal(("text", "sticker", "effect", "drawing"), (p.TextsAt(S)[0].Id, p.StickersAt(S)[0].Id, p.EffectsAt(S)[0].Id, p.DrawingsAt(S)[0].Id));
        Assert.Empty(p.TextsAt(100_000));
        // TrackOf is expected to return null for a track that was never made.
        Assert.Null(p.TrackOf("audio"));
    }

    [Fact]
    public void DuckingAndFadeGains()
    {
        var p = new Project();
        var music = new Clip { Id = "m", Kind = "audio", DurationUs = 10 * S };
        var voice = new Clip { Id = "v", Kind = "audio", StartUs = S, DurationUs = 2 * S, Ducking = true };
        p.Track("audio").Clips.AddRange(new[] { music, voice });
        Assert.Equal(Editing.DuckGain, Editing.DuckGainAt(p, "m", 2 * S), 9);
        // Halfway through the ramp after the voice starts at 1 s, the gain is halfway between 1
        // and DuckGain.
        Assert.Equal(1 - (1 - Editing.DuckGain) / 2, Editing.DuckGainAt(p, "m", S + Editing.DuckRampUs / 2), 9);
        Assert.Equal(1, Editing.DuckGainAt(p, "m", 500_000));
        // The ducking clip itself keeps full gain, and once muted it no longer ducks the music.
        Assert.Equal(1, Editing.DuckGainAt(p, "v", 2 * S));
        voice.Muted = true;
        Assert.Equal(1, Editing.DuckGainAt(p, "m", 2 * S));

        var c = new Clip { DurationUs = 4 * S, FadeInUs = S, FadeOutUs = S };
        // With 1 s fades on a 4 s clip, gain rises from 0 to 1 over the first second and falls
        // back over the last. Halfway into each fade it is 0.5.
        Assert.Equal(new[] { 0, 0.5, 1, 0.5, 0 }, new[] { 0, 500_000, 2 * S, 3_500_000, 4 * S }.Select(t => Editing.FadeGain(c, t)));
        Assert.Equal(1, Editing.FadeGain(new Clip { DurationUs = S }, 0));
    }

    [Fact]
    public void JsonKeepsUnknownMembersAndSnapshotIsDeep()
    {
        const string json = """{"Id":"p1","Future":{"a":1},"Tracks":[{"Kind":"video","Lane":3,"Clips":[{"Id":"c1","Kind":"text","ColorHex":"#FF0000","Glow":true,"Keyframes":[{"AtUs":5,"Ease":"in"}]}]}]}""";
        var p = JsonSerializer.Deserialize<Project>(json)!;
        Assert.Equal("#FF0000", p.Tracks[0].Clips[0].ColorHex);
        var back = JsonSerializer.Serialize(p);
        // Members such as Future, Lane, Glow and Ease must survive the round trip at project,
        // track, clip and keyframe level.
        foreach (var m in new[] { "\"Future\":{\"a\":1}", "\"Lane\":3", "\"Glow\":true", "\"Ease\":\"in\"", "\"ColorHex\":\"#FF0000\"" }) Assert.Contains(m, back);
        Assert.DoesNotContain("EndUs", back);

        var s = Editing.Snapshot(p);
        s.Tracks[0].Clips[0].SetColorHex("#00FF00");
        s.Tracks[0].Clips[0].Keyframes![0].AtUs = 9;
        // Changes to the snapshot's colour and key time must leave the original at #FF0000 and 5.
        Assert.Equal(("#FF0000", 5L), (p.Tracks[0].Clips[0].ColorHex, p.Tracks[0].Clips[0].Keyframes![0].AtUs));
        Assert.True(s.Extra!.ContainsKey("Future"));
    }

    [Fact]
    public void PackageRoundTripPointsMediaAtUnpackedFiles()
    {
        var dir = Directory.CreateTempSubdirectory("velbevel-pkg-").FullName;
        // Each file holds three copies of its own byte, so the unpacked copies can be told apart.
        string Make(string name, byte b) { var f = Path.Combine(dir, name); File.WriteAllBytes(f, new[] { b, b, b }); return f; }
        var video = Make("klip.mp4", 1); var logo = Make("logo.png", 2); var cube = Make("grade.cube", 3);
        var p = new Project { Name = "Vylet", Watermark = new() { Enabled = true, ImageUri = ProjectStore.ToUri(logo) } };
        p.Sources["v"] = new MediaSource { Id = "v", Uri = ProjectStore.ToUri(video) };
        p.Sources["w"] = new MediaSource { Id = "w", Uri = "https://example.invalid/x.mp4" };
        p.Track("video").Clips.Add(V(S));
        p.Track("video").Clips[0].LutId = "custom:" + cube;
        p.Track("text").Clips.Add(new Clip { Id = "st", Kind = "sticker", ImageUri = ProjectStore.ToUri(logo) });
        p.Track("text").Clips.Add(new Clip { Id = "d", Kind = "drawing", Background = "#112233" });

        var pkg = Path.Combine(dir, "out.velbevel");
        var msgs = new List<string>();
        ProjectStore.ExportPackage(p, pkg, msgs.Add);
        Assert.Equal(ProjectStore.ToUri(video), p.Sources["v"].Uri); // povodny projekt nezmeneny
        // Deleting the originals makes the import below depend on the copies inside the package.
        File.Delete(video); File.Delete(logo); File.Delete(cube);

        var q = ProjectStore.ImportPackage(pkg, msgs.Add);
        Assert.Equal((p.Id, "Vylet", 1), (q.Id, q.Name, q.Track("video").Clips.Count));
        var local = ProjectStore.LocalPath(q.Sources["v"].Uri)!;
        Assert.Equal(new byte[] { 1, 1, 1 }, File.ReadAllBytes(local));
        Assert.StartsWith(ProjectStore.ImportDir, local);
        Assert.Equal(new byte[] { 2, 2, 2 }, File.ReadAllBytes(ProjectStore.LocalPath(q.Watermark!.ImageUri)!));
        // The watermark and the sticker shared one logo file, so both must point at the same
        // unpacked copy.
        Assert.Equal(q.Watermark.ImageUri, q.Track("text").Clips[0].ImageUri);
        Assert.Equal(new byte[] { 3, 3, 3 }, File.ReadAllBytes(q.Track("video").Clips[0].LutId!["custom:".Length..]));   // vlastna LUT
        // Remote URIs and plain values such as a drawing background pass through unchanged.
        Assert.Equal(("https://example.invalid/x.mp4", "#112233"), (q.Sources["w"].Uri, q.Track("text").Clips[1].Background));
        Assert.Contains(msgs, m => m.Contains("klip.mp4"));

        Assert.Null(ProjectStore.LocalPath("https://example.invalid/x.mp4"));
        Assert.Null(ProjectStore.LocalPath("relativny/subor.mp4"));
        Assert.Equal(local, ProjectStore.LocalPath(local));
        Assert.True(Directory.Exists(ProjectStore.CacheDir));
        // A three-byte file that is not a package must be rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ProjectStore.ImportPackage(Make("zly.velbevel", 0)));
    }
}
