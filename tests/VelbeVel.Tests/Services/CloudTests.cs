/*
 * These tests drive the Cloud client against the local cloud server. They cover registration
 * confirmed by a mailed code, login, chunked upload and download, versions and restore, public
 * links, sharing with a second account, photos, removal, and a project package round trip. They
 * also check the pure share-token and byte-format helpers. Confirmation codes come from
 * Stand.Code, which reads the file the server writes into its mail folder.
 */
using System.Security.Cryptography;
using VelbeVel.Core;
using VelbeVel.Services;

namespace VelbeVel.Tests.Services;

[Collection("services")]
public class CloudTests
{
    /// <summary>
    /// All accounts use the same password.
    /// </summary>
    const string Pass = "heslo123";

    /// <summary>
    /// Registers an account and verifies it with the mailed code, which also logs the client in,
    /// then returns that client.
    /// </summary>
    static async Task<Cloud> Account(string email)
    {
        await Stand.Url;
        var c = new Cloud();
        await c.RegisterAsync(email, Pass, "Test");
        await c.VerifyAsync(email, Stand.Code(email));
        return c;
    }

    [Fact]
    public async Task AccountUploadVersionsShareAndDelete()
    {
        await Stand.Url;
        var c = new Cloud();
        // After registration the account waits for confirmation, and PendingEmail holds its
        // address until VerifyAsync.
        await c.RegisterAsync("ana@test.local", Pass, "Ana");
        Assert.Equal("ana@test.local", c.PendingEmail);
        await c.VerifyAsync(c.PendingEmail!, Stand.Code("ana@test.local"));
        // Logging out and back in shows that the password works on its own, not just the session
        // opened by verification.
        await c.LogoutAsync();
        await c.LoginAsync("ana@test.local", Pass);
        Assert.True(c.LoggedIn);

        var dir = Directory.CreateTempSubdirectory("velbevel-cloud-").FullName;
        var (pkg, dl) = (Path.Combine(dir, "a.velbevel"), Path.Combine(dir, "dl.velbevel"));
        // 2,600,000 bytes are two full parts of 1,048,576 bytes plus a last part of 502,848 bytes.
        var first = RandomNumberGenerator.GetBytes(2_600_000); // 3 casti po 1 MiB
        File.WriteAllBytes(pkg, first);
        var p = await c.UploadFileAsync(pkg, "proj-1", "Film", 5_000_000, null);
        Assert.Equal(p.Id, Assert.Single(c.Mine).Id);
        // Used counts the bytes uploaded to this account, here exactly the one file.
        Assert.Equal(first.Length, c.Used);
        await c.DownloadFileAsync(p.Id, null, dl);
        Assert.Equal(first, File.ReadAllBytes(dl));

        // nove nahratie toho isteho projektu: stary subor ide medzi verzie, obnovenie ho vrati
        File.WriteAllBytes(pkg, [1, 2, 3]);
        // Uploading under the same project id keeps the same cloud id, so the file becomes version
        // 1 and the current size is 3 bytes.
        var again = await c.UploadFileAsync(pkg, "proj-1", "Film 2", 1, null);
        Assert.Equal((p.Id, 1, 3L), (again.Id, again.Versions, again.Size));
        // The only stored version is the first upload, which can still be downloaded by its
        // version number.
        var v = Assert.Single(await c.VersionsAsync(p.Id));
        Assert.Equal(first.Length, v.Size);
        await c.DownloadFileAsync(p.Id, null, dl, version: v.V);
        Assert.Equal(first, File.ReadAllBytes(dl));
        // Restoring puts that version back as the current file, so a plain download returns the
        // first bytes again.
        await c.RestoreAsync(p.Id, v.V);
        await c.DownloadFileAsync(p.Id, null, dl);
        Assert.Equal(first, File.ReadAllBytes(dl));
        await c.RefreshAsync();
        Assert.Equal(("Film", (long)first.Length), (c.Mine[0].Name, c.Mine[0].Size));   // verzia drzi svoje meno

        // odkaz: stiahne ho aj neprihlaseny, po zruseni uz nie
        var token = Cloud.ShareTokenFrom((await c.ShareAsync(p.Id)).Link!)!;
        // A fresh Cloud that is not logged in downloads by token alone, with no file id.
        await new Cloud().DownloadFileAsync(null, token, dl);
        Assert.Equal(first, File.ReadAllBytes(dl));
        Assert.Equal("Film", (await Cloud.ShareInfoAsync(token)).GetProperty("name").GetString());
        Assert.Null((await c.UnshareAsync(p.Id)).Link);
        // After the link is removed, the same token is refused with CloudException.
        await Assert.ThrowsAsync<CloudException>(() => new Cloud().DownloadFileAsync(null, token, dl));

        var bob = await Account("bob@test.local");
        // Sharing with an address returns the updated SharedWith list, and bob sees the file in
        // Shared only after RefreshAsync.
        Assert.Equal(["bob@test.local"], (await c.ShareAsync(p.Id, "bob@test.local")).SharedWith);
        await bob.RefreshAsync();
        Assert.Equal(p.Id, Assert.Single(bob.Shared).Id);
        Assert.Empty((await c.UnshareAsync(p.Id, "bob@test.local")).SharedWith);
        await bob.RefreshAsync();
        Assert.Empty(bob.Shared);

        // The photo kind lists the upload in MinePhotos, so removing the project later leaves Mine
        // empty while the photo remains.
        var photo = await c.UploadFileAsync(pkg, "doc-1", "Fotka", 0, kind: Cloud.PhotoAspect);
        Assert.Equal(photo.Id, Assert.Single(c.MinePhotos).Id);
        await c.RemoveAsync(p.Id);
        Assert.Empty(c.Mine);
        await c.LogoutAsync();
        // Logout clears the session and deletes the saved state file.
        Assert.False(c.LoggedIn || File.Exists(Cloud.StatePath));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task LoginWaitsForTheMailedCode()
    {
        await Stand.Url;
        // A separate client registers, so c has no pending state until the server refuses its
        // login.
        await new Cloud().RegisterAsync("eva@test.local", Pass, "Eva");
        var c = new Cloud();
        // A login to an unconfirmed account throws with PendingEmail set and also sets the
        // client's PendingEmail.
        var e = await Assert.ThrowsAsync<CloudException>(() => c.LoginAsync("eva@test.local", Pass));
        Assert.Equal(("eva@test.local", "eva@test.local", false), (e.PendingEmail, c.PendingEmail, c.LoggedIn));
        // With a wrong password the exception carries no PendingEmail.
        Assert.Null((await Assert.ThrowsAsync<CloudException>(() => c.LoginAsync("eva@test.local", "zle-heslo"))).PendingEmail);
        await Assert.ThrowsAsync<CloudException>(() => c.VerifyAsync("eva@test.local", "000000"));
        // After a resend, the code is read from the mail file again before verification.
        await c.ResendAsync("eva@test.local");
        await c.VerifyAsync("eva@test.local", Stand.Code("eva@test.local"));
        Assert.True(c.LoggedIn);
        Assert.Null(c.PendingEmail);
        await c.LogoutAsync();
    }

    [Fact]
    public async Task ProjectPackageGoesUpAndComesBack()
    {
        var c = await Account("pia@test.local");
        var dir = Directory.CreateTempSubdirectory("velbevel-cloud-").FullName;
        var img = Path.Combine(dir, "logo.png");
        File.WriteAllBytes(img, [137, 80, 78, 71, 1, 2]);
        // The watermark points at a local image file, so the upload has to pack that file into the
        // package.
        var p = new Project { Name = "Leto", Watermark = new Watermark { Enabled = true, ImageUri = ProjectStore.ToUri(img) } };
        // One 2,000,000 µs clip, which is 2 s, gives the project its expected duration.
        p.Track("video").Clips.Add(new Clip { Id = "c1", SourceId = "s", DurationUs = 2_000_000 });
        var cp = await c.UploadAsync(p);
        Assert.Equal((p.Id, "Leto", 2_000_000L), (cp.ProjectId, cp.Name, cp.DurationUs));

        // The import unpacks the package, and the watermark URI now points at an extracted copy,
        // not the original file.
        var back = await c.DownloadAndImportAsync(cp.Id, null);
        Assert.Equal((p.Id, "Leto", 2_000_000L), (back.Id, back.Name, back.DurationUs));
        var mark = ProjectStore.LocalPath(back.Watermark!.ImageUri)!; // rozbalena kopia z baliku
        Assert.NotEqual(img, mark);
        Assert.Equal(File.ReadAllBytes(img), File.ReadAllBytes(mark));
        await c.LogoutAsync();
        // The extracted copy's folder is removed together with the temp folder.
        Directory.Delete(Path.GetDirectoryName(mark)!, true);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ShareTokensAndSizes()
    {
        // The token is taken from the share or t query parameter and lowercased.
        Assert.Equal("0123456789abcdef", Cloud.ShareTokenFrom("https://x.example/s?share=0123456789ABCDEF"));
        Assert.Equal("0123456789abcdef", Cloud.ShareTokenFrom("https://x.example/?a=1&t=0123456789abcdef"));
        // A bare 32-character token is trimmed and lowercased, while 31 characters or a non-hex
        // value give null.
        Assert.Equal(new string('a', 32), Cloud.ShareTokenFrom($" {new string('A', 32)} "));
        Assert.Null(Cloud.ShareTokenFrom(new string('a', 31)));
        Assert.Null(Cloud.ShareTokenFrom("https://x.example/?share=xyz"));
        // 1,536 bytes show as "1 kB", 1,572,864 (1.5 × 1,048,576) as 1.5 MB and 2L << 30 =
        // 2,147,483,648 as 2.0 GB; the patterns accept a comma for the decimal separator.
        Assert.Equal("1 kB", Cloud.FormatBytes(1536));
        Assert.Matches(@"^1[.,]5 MB$", Cloud.FormatBytes(1_572_864));
        Assert.Matches(@"^2[.,]0 GB$", Cloud.FormatBytes(2L << 30));
    }
}
