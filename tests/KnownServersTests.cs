/*
 * Tests KnownServers against the real servers.json in the user's application data folder: each
 * test writes the file, then loads it. The tests cover duplicate IDs on load, merging a discovered
 * announcement, saving and loading back, manual entries, Collapse and going offline.
 */
using System.Net;
using EvroNex.Core.Protocol;
using EvroNex.Viewer.Data;
using EvroNex.Viewer.Net;
using Xunit;

namespace EvroNex.Viewer.Tests;

/// <summary>KnownServers keeps one servers.json, so these run one after another.</summary>
public sealed class KnownServersTests
{
    private static readonly string File = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelvaVia", "Viewer", "servers.json");

    private static KnownServers Load(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, json);
        return KnownServers.Load();
    }

    private static DiscoveredServer Seen(string id, string name, int port)
        => new(IPAddress.Loopback, new AnnounceMsg(id, name, port, "2.1"));

    [Fact]
    public void LoadMergeSaveAndLoadBack()
    {
        // The two m1 rows are expected to load as one entry whose port reads 3693, leaving two
        // entries in all.
        var ks = Load("""[{"id":"m1","name":"Ofis","host":"ofis-pc","port":5950},{"id":"m1","name":"","host":"","port":0},{"id":"m2","name":"Ev","host":"ev-pc","port":3693}]""");
        var ofis = ks.FindById("m1")!;
        Assert.Equal(2, ks.All().Count);
        Assert.Equal(3693, ofis.Port);

        var merged = ks.MergeDiscovered(Seen("m2", "Ev", 3700));
        // While the entry is online, ConnectTarget is expected to be the announcing address. After
        // saving and loading back offline, it falls back to the host name.
        Assert.Equal(("ev-pc", 3700, true, "127.0.0.1"), (merged.Host, merged.Port, merged.Online, merged.ConnectTarget));
        Assert.Equal(2, ks.All().Count);

        ks.Save();
        var back = KnownServers.Load().FindById("m2")!;
        Assert.Equal((3700, false, "ev-pc"), (back.Port, back.Online, back.ConnectTarget));
    }

    [Fact]
    public void ManualEntryKeepsNamePortAndOneHostOnTwoPortsStaysTwo()
    {
        // The manual m1 keeps its own name and port over the announcement. m3 shares host pc but
        // uses another port, so Collapse must keep both.
        var ks = Load("""[{"id":"m1","name":"Benim","host":"pc","port":4000,"manual":true},{"id":"m3","name":"","host":"pc","port":4001}]""");
        var manual = ks.MergeDiscovered(Seen("m1", "Baska", 3693));
        Assert.Equal(("Benim", 4000), (manual.Name, manual.Port));
        ks.Collapse();
        Assert.Equal(2, ks.All().Count);
    }

    [Fact]
    public void MarkAllOfflineClearsLiveState()
    {
        var ks = Load("[]");
        var e = ks.MergeDiscovered(Seen("m1", "Ofis", 3693));
        ks.MarkAllOffline();
        Assert.Equal((false, null, "Ofis"), (e.Online, e.LiveAddress, e.ConnectTarget));
    }
}
