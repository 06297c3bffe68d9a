/*
 * These tests check the license, log, update and device-id clients against the local HTTP servers
 * that Stand starts once and points the clients at through environment variables. Each async test
 * awaits Stand.Url first, so the endpoints are set before any client call. The "services"
 * collection runs these tests one at a time because they share static Log state and process-wide
 * environment variables.
 */
using System.Reflection;
using System.Security.Cryptography;
using VelbeVel.Core;
using VelbeVel.Services;

namespace VelbeVel.Tests.Services;

[Collection("services")]
public class ClientTests
{
    [Fact]
    public async Task LicenseServerRefusesAndStaysLocked()
    {
        await Stand.Url;
        // StateDir is static and points at a fresh empty folder, so the check starts with no saved
        // license and later License instances read the same folder.
        License.StateDir = Directory.CreateTempSubdirectory("velbevel-license-").FullName;
        var l = new License();
        await l.CheckAsync();
        // Offline false shows the server answered; with no key it reports needs_key and keeps the
        // app locked.
        Assert.Equal((false, "needs_key", true), (l.Offline, l.Status, l.Locked));
        // The server refuses this key, so activation returns an error text and leaves the lock in
        // place.
        var (ok, err) = await l.ActivateAsync("AAAA-BBBB-CCCC");
        Assert.False(ok);
        Assert.NotNull(err);
        Assert.True(l.Locked);
        await l.DeactivateAsync();
        l.Load(); // ulozeny stav drzi zamok
        Assert.True(l.Locked);
    }

    [Fact]
    public async Task LogWritesFileSendsBatchAndOpensTicket()
    {
        await Stand.Url;
        // A unique mark lets the assertions find this test's entry in log files that may hold
        // other entries.
        var mark = "test-" + Guid.NewGuid().ToString("N");
        var appData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The variable is process-wide, so the finally block restores it for the other tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("velbevel-fresh-").FullName);
        try   // cisty stroj: priecinok VelbeVel este nie je
        {
            Log.Info("test", mark);
            Assert.Contains(mark, File.ReadAllText(Log.LocalPath));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData); }
        // Flushing sends the buffered batch, and the server appends it to log/entries.jsonl under
        // Stand.Root.
        await Log.FlushAsync();
        Assert.Contains(mark, File.ReadAllText(Path.Combine(Stand.Root, "log", "entries.jsonl")));
        var (ok, msg) = await Log.TicketAsync("Export padol", "popis", "ana@test.local");
        Assert.True(ok, msg);
        Assert.Matches(@"^Tiket #\d+ zalozeny\.$", msg);
    }

    [Fact]
    public async Task UpdateFindsNewerBuildAndVerifiesDownload()
    {
        await Stand.Url;
        // The server is expected to offer a build newer than the running one.
        var (v, avail) = await Update.CheckAsync();
        Assert.True(avail);
        // This is the expected installer path, built from version and build, and the finally block
        // removes it.
        var file = Path.Combine(Update.UpdateDir, $"VelbeVel-cs-{v!.Version}-{v.Build}.exe");
        try
        {
            // Only the expected hash differs from v, so the download must fail verification and
            // must not leave the file behind.
            var bad = new RemoteVersion { Version = v.Version, Build = v.Build, Url = v.Url, Size = v.Size, Sha256 = new string('0', 64) };
            Assert.Contains("SHA-256", (await Assert.ThrowsAsync<InvalidOperationException>(() => Update.DownloadAndInstallAsync(bad))).Message);
            Assert.False(File.Exists(file));
            // overeny subor sa spusti ako instalator (Windows); tu start zlyha az po overeni
            var start = await Record.ExceptionAsync(() => Update.DownloadAndInstallAsync(v));
            // Off Windows the installer start can throw Win32Exception after verification, so
            // either outcome passes and the saved file's hash is checked next.
            Assert.True(start is null or System.ComponentModel.Win32Exception, start?.ToString());
            Assert.Equal(v.Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant());
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void DeviceIdIsStable()
    {
        // The private Compute method is reached by reflection so that a fresh computation can be
        // compared with the cached Id.
        var compute = typeof(Device).GetMethod("Compute", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Matches("^[a-z0-9]{12}$", Device.Id);
        Assert.Equal(Device.Id, compute.Invoke(null, null));
        Assert.Equal(Device.Id, Device.Info()["device"]);
    }
}
