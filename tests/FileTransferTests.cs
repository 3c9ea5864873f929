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
        Assert.Contains(await ft.ListDrivesAsync(), e => e.Name == "a.txt" && e.Size == 7 && !e.IsDir);
        await ft.MkdirAsync("yeni");
        await ft.RenameAsync("yeni", "klasor");
        Assert.Contains(await ft.ListAsync(""), e => e.Name == "klasor" && e.IsDir);
        await ft.DeleteAsync("klasor");
        Assert.False(Directory.Exists(Path.Combine(host.Dir, "klasor")));
        await Assert.ThrowsAsync<FileTransferException>(() => ft.DeleteAsync("klasor"));
    }

    [Fact]
    public async Task DownloadAndUploadLargerThanOneChunk()
    {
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
}
