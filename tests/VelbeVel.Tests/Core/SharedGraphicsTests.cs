/*
 * Checks the SharedGraphics library store. Add files a copy of a graphic, AddVideo also keeps a
 * thumbnail and video fields, List returns entries newest first, and Remove deletes by id.
 * Re-adding the same source with the same two trailing identifiers replaces the earlier entry.
 * Because the store is shared beyond this test, every check filters List to the ids created here.
 */
using VelbeVel.Core;

namespace VelbeVel.Tests.Core;

public class SharedGraphicsTests
{
    [Fact]
    public void AddReplacesSameSourceAddVideoListAndRemove()
    {
        var dir = Directory.CreateTempSubdirectory("velbevel-gfx-").FullName;
        var png = Path.Combine(dir, "a.png"); File.WriteAllBytes(png, new byte[] { 1 });
        var mp4 = Path.Combine(dir, "a.mp4"); File.WriteAllBytes(mp4, new byte[] { 2 });

        var a = SharedGraphics.Add(png, "A", 10, 20, "photocore", "doc1");
        // The short pauses keep the additions apart in time so the newest-first order checked
        // below is unambiguous.
        Thread.Sleep(5);
        // Same file, but without the two trailing identifiers, so this is kept as a separate entry
        // beside A.
        var b = SharedGraphics.Add(png, "B", 10, 20);
        Thread.Sleep(5);
        var a2 = SharedGraphics.Add(png, "A2", 30, 40, "photocore", "doc1"); // nahradi A
        Thread.Sleep(5);
        var v = SharedGraphics.AddVideo(mp4, png, "V", 64, 64, 2_000_000, "#00FF00", "photocore", "doc2");

        // len vlastne zaznamy: kniznica je spolocna
        List<SharedGraphic> Mine() => SharedGraphics.List().Where(g => new[] { a.Id, b.Id, a2.Id, v.Id }.Contains(g.Id)).ToList();
        var list = Mine();
        // A was replaced by A2, so only three entries remain.
        Assert.Equal(new[] { "V", "A2", "B" }, list.Select(g => g.Name)); // najnovsie prve
        // The replacing entry is stored under the PNG path of its own new id.
        Assert.Equal(SharedGraphics.PngPath(a2.Id), list[1].Path);
        Assert.Equal((30, 40), (list[1].Width, list[1].Height));
        // Kind, duration and key color supplied to AddVideo come back on the listed entry.
        Assert.Equal(("video", 2_000_000L, "#00FF00"), (list[0].Kind, list[0].DurationUs, list[0].KeyColor));
        // The listed video path holds the source bytes.
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(list[0].Path));
        Assert.True(File.Exists(list[0].ThumbPath));

        SharedGraphics.Remove(b.Id);
        // Removing an unknown id is accepted without an exception.
        SharedGraphics.Remove("nic");
        File.Delete(v.Path); // zaznam bez suboru sa nezobrazi
        Assert.Equal(new[] { "A2" }, Mine().Select(g => g.Name));
    }
}
