/*
 * Drives FileTransferClient against the host's folder, which is shared by the class. The tests
 * cover listing and changing entries, moving a file larger than one 256 KiB host chunk in both
 * directions, and what requests do after the read loop has died. Each test opens its own
 * connection and calls Start before its first request.
 */
using EvroNex.Viewer.Net;
using Xunit;

namespace EvroNex.Viewer.Tests;

public sealed class FileTransferTests(HostFixture host) : IClassFixture<HostFixture>
{
    private sealed class LastProgress : IProgress<long>
    {
        public long Value;
        public void Report(long value) => Value = value;
    }

    [Fact]
    public async Task ListCreateRenameAndDelete()
    {
        File.WriteAllText(Path.Combine(host.Dir, "a.txt"), "merhaba");
        await using var conn = await host.ConnectAsync();
        using var ft = new FileTransferClient(conn);
        ft.Start();
        // The host answers ListDrives with a listing of its root folder, so the file above appears
        // with its 7 UTF-8 bytes.
        Assert.Contains(await ft.ListDrivesAsync(), e => e.Name == "a.txt" && e.Size == 7 && !e.IsDir);
        await ft.MkdirAsync("yeni");
        await ft.RenameAsync("yeni", "klasor");
        Assert.Contains(await ft.ListAsync(""), e => e.Name == "klasor" && e.IsDir);
        await ft.DeleteAsync("klasor");
        Assert.False(Directory.Exists(Path.Combine(host.Dir, "klasor")));
        // The second delete finds nothing, so the host replies with a failed response, which the
        // client must raise as FileTransferException.
        await Assert.ThrowsAsync<FileTransferException>(() => ft.DeleteAsync("klasor"));
    }

    [Fact]
    public async Task DownloadAndUploadLargerThanOneChunk()
    {
        // The host reads 600 KiB as chunks of 256, 256 and 88 KiB, so both directions cross chunk
        // borders. Seed 7 keeps the data the same on every run.
        var data = new byte[600 * 1024];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(host.Dir, "buyuk.bin"), data);
        var local = Path.GetTempFileName();
        await using var conn = await host.ConnectAsync();
        using var ft = new FileTransferClient(conn);
        ft.Start();

        var down = new LastProgress();
        await ft.DownloadAsync("buyuk.bin", local, down, CancellationToken.None);
        Assert.Equal(data, File.ReadAllBytes(local));
        Assert.Equal(data.Length, down.Value);

        var up = new LastProgress();
        await ft.UploadAsync(local, "geri.bin", up, CancellationToken.None);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(host.Dir, "geri.bin")));
        Assert.Equal(data.Length, up.Value);
        File.Delete(local);
    }

    [Fact]
    public async Task RequestAfterTheReadLoopFailedFailsToo()
    {
        // A listing over the read limit ends the read loop with a protocol error; the connection can still send.
        var dir = Directory.CreateDirectory(Path.Combine(host.Dir, "cok"));
        // Each name has 201 to 204 characters (the index plus 200 x's), so 1500 names make a
        // listing of over 300,000 characters of names alone.
        for (int i = 0; i < 1500; i++)
            File.WriteAllText(Path.Combine(dir.FullName, i + new string('x', 200)), "");
        await using var conn = await host.ConnectAsync();
        using var ft = new FileTransferClient(conn);
        ft.Start();
        Assert.Equal("Bağlantı kesildi.", (await Assert.ThrowsAsync<FileTransferException>(() => ft.ListAsync("cok"))).Message);
        var mkdir = ft.MkdirAsync("sonra");
        // The 5-second race makes the later request fail promptly instead of waiting forever for a
        // reply that no loop will read.
        Assert.Same(mkdir, await Task.WhenAny(mkdir, Task.Delay(5000)));
        await Assert.ThrowsAsync<FileTransferException>(() => mkdir);
    }
}
