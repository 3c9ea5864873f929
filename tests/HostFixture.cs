/*
 * Starts the host program as a dotnet process on two free loopback ports, with its own temporary
 * folder, code, ID and clipboard text. It reads the certificate fingerprint from the host's ready
 * line and collects every stdout line so that tests can wait for what the host printed.
 * ConnectAsync trusts any fingerprint unless given a callback. Signal passes event values to a
 * waiting test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using EvroNex.Core.Protocol;
using EvroNex.Viewer.Net;
using Xunit;

namespace EvroNex.Viewer.Tests;

/// <summary>The host stand-in (stubs/Host) as a process on free loopback ports, with a folder of its own.</summary>
public sealed class HostFixture : IDisposable
{
    public const string Code = "123456", Id = "123456789", RemoteClipboard = "uzak pano";
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public HostFixture()
    {
        Port = FreePort();
        Http = FreePort();
        Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"))).FullName;
        // tests/bin/<Configuration>/net48 -> the repository root and the same configuration of the host.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        // bin.Parent.Name is the configuration, so tests/bin/Release/net48 loads
        // stubs/Host/bin/Release/net10.0/Host.dll, which must already be built.
        var dll = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "Host", "bin", bin.Parent.Name, "net10.0", "Host.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --port {Port} --http {Http} --kod {Code} --id {Id} --dir \"{Dir}\" --pano \"{RemoteClipboard}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true })!;
        // Output arrives on another thread, so _lines is locked here and in WaitLine. A null Data
        // means the stream has ended.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        // The ready line ends with the hex SHA-256 of the certificate, so its last word is the
        // fingerprint the viewer should report.
        Fingerprint = WaitLine("hazır:").Split(' ').Last();
    }

    public int Port { get; }
    public int Http { get; }
    public string Dir { get; }
    public string Fingerprint { get; }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The first line the host printed that contains the text, waiting up to 20 seconds.</summary>
    public string WaitLine(string text)
    {
        // Polls every 20 ms, and the list is never cleared. An earlier matching line is therefore
        // returned at once, even one printed before the call.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(20))
            lock (_lines)
                if (_lines.FirstOrDefault(l => l.Contains(text)) is { } line) return line;
        lock (_lines) throw new Xunit.Sdk.XunitException($"'{text}' not printed; host said:\n" + string.Join("\n", _lines));
    }

    public Task<ViewerConnection> ConnectAsync(string code = Code, string? fingerprint = null,
        Func<string, Task<TrustDecision>>? onChanged = null)
        => ViewerConnection.ConnectAsync("127.0.0.1", Port, fingerprint, code, AccessLevel.Control, "test",
            onChanged ?? (_ => Task.FromResult(TrustDecision.Trust)), CancellationToken.None);

    /// <summary>Stops the host as Ctrl+C does.</summary>
    public void Interrupt() => Process.Start("kill", "-INT " + _process.Id)!.WaitForExit();

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, for example
        // after Interrupt.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        Directory.Delete(Dir, true);
    }
}

/// <summary>Waits for an event that may fire several times.</summary>
public sealed class Signal<T>
{
    /// <summary>
    /// Each Set queues one value and each Wait takes one, so events that fire several times pair up
    /// one to one. Wait fails after 20 s.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<T> _values = new();
    public void Set(T value) => _values.Add(value);
    public T Wait() => _values.TryTake(out var v, TimeSpan.FromSeconds(20)) ? v : throw new Xunit.Sdk.XunitException("timed out");
}
