/*
 * Runs file operations against the remote side over one connection. A background read loop sends
 * FtResponse messages to waiting callers by request id, and sends FtData frames into the single
 * active download. RequestAsync registers a completion before sending and then awaits it.
 * Downloads end on an error or end-of-file response, while uploads wait for acceptance, stream
 * chunks and finish with a Complete request. Once the loop stops or Dispose runs, the shared token
 * source fails every waiter.
 */
using System.Collections.Concurrent;
using System.IO;
using EvroNex.Core.Protocol;

namespace EvroNex.Viewer.Net;

/// <summary>
/// Viewer tarafındaki dosya aktarımı istemcisi. Kendi okuma döngüsünü çalıştırır ve FT_* cevaplarını
/// istek id'sine göre eşleştirir. Tek istekler için <see cref="RequestAsync"/>,
/// parçalı indirme/yükleme için özel akışları olan metotlar sunar.
/// </summary>
public sealed class FileTransferClient : IDisposable
{
    /// <summary>
    /// Upload chunk size, 262144 bytes. The read loop's message limit is this plus 4096 bytes, so a
    /// full chunk still fits.
    /// </summary>
    private const int ChunkSize = 256 * 1024;

    private readonly ViewerConnection _conn;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<FtResponseMsg>> _pending = new();
    private int _nextId;
    /// <summary>
    /// Only one download can be active at a time. A value of -1 in _activeDownloadId means no
    /// download, and no issued id matches it.
    /// </summary>
    private volatile Download? _activeDownload;
    private int _activeDownloadId = -1;

    public event Action<string?>? Disconnected;

    public FileTransferClient(ViewerConnection conn)
    {
        _conn = conn;
    }

    public void Start()
    {
        _ = Task.Run(ReadLoopAsync);
    }

    private async Task ReadLoopAsync()
    {
        string? error = null;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                Msg msg = await _conn.Reader.ReadAsync(ChunkSize + 4096, _cts.Token).ConfigureAwait(false);
                switch (msg.Type)
                {
                    case MsgType.FtResponse:
                        HandleResponse(msg.Json<FtResponseMsg>());
                        break;
                    case MsgType.FtData:
                        HandleData(msg);
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or ProtocolException)
        {
            error = "Bağlantı kesildi.";
        }
        finally
        {
            // This runs on every exit path, so no caller stays waiting after the loop ends. Cancelling
            // also fails requests issued later, as nobody reads their replies.
            FailAll(error ?? "Bağlantı kapandı.");
            if (!_cts.IsCancellationRequested)
                _cts.Cancel();
            Disconnected?.Invoke(error);
        }
    }

    private void HandleResponse(FtResponseMsg response)
    {
        Download? download = _activeDownload;
        // Responses for the active download are handled here first. The start notice is ignored,
        // and an error or end-of-file response completes the download. Other responses with that
        // id fall through and are dropped, because downloads never register in _pending.
        if (download is not null && response.Id == _activeDownloadId)
        {
            if (response.Info == "start")
                return;
            if (!response.Ok)
            {
                download.Done.TrySetResult(response);
                return;
            }
            if (response.Eof)
            {
                download.Done.TrySetResult(response);
                return;
            }
        }
        if (_pending.TryRemove(response.Id, out TaskCompletionSource<FtResponseMsg>? tcs))
            tcs.TrySetResult(response);
    }

    private void HandleData(Msg msg)
    {
        Download? download = _activeDownload;
        if (download is null)
            return;
        // Frames that fail to parse or carry another id are dropped. The payload is written
        // straight from the message buffer at offset 4, using the parsed length.
        if (!FtData.TryParse(msg.Span, out int id, out ReadOnlySpan<byte> payload) || id != _activeDownloadId)
            return;
        try
        {
            download.File.Write(msg.Buffer, 4, payload.Length);
            download.Received += payload.Length;
            download.Progress?.Report(download.Received);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // A local write failure ends the download with an error. Later frames still reach the
            // same file. A file already closed by a cancelled download only drops the frame.
            download.Done.TrySetException(new FileTransferException("Yerel dosyaya yazılamadı: " + ex.Message));
        }
    }

    private async Task<FtResponseMsg> RequestAsync(FtOp op, string? path = null, string? path2 = null, long size = 0)
    {
        int id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously, so an awaiting caller never runs on the read loop's
        // thread inside TrySetResult.
        TaskCompletionSource<FtResponseMsg> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a reply that arrives before the await below
        // still finds it.
        _pending[id] = tcs;
        try
        {
            _conn.Writer.SendJson(MsgType.FtRequest, new FtRequestMsg(id, op, path, path2, size));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _pending.TryRemove(id, out _);
            throw new FileTransferException("Bağlantı kapandı.");
        }
        using CancellationTokenRegistration closeReg = _cts.Token.Register(() =>
            tcs.TrySetException(new FileTransferException("Bağlantı kapandı.")));
        // If the token is already cancelled, Register runs its callback at once. A request issued
        // after the loop has ended then fails instead of hanging.
        FtResponseMsg response = await tcs.Task.ConfigureAwait(false);
        // A reply with Ok false becomes a FileTransferException carrying the remote error text, or
        // a generic message when that text is null.
        if (!response.Ok)
            throw new FileTransferException(response.Error ?? "İşlem başarısız.");
        return response;
    }

    public async Task<FtEntry[]> ListDrivesAsync()
    {
        FtResponseMsg r = await RequestAsync(FtOp.ListDrives).ConfigureAwait(false);
        return r.Entries ?? Array.Empty<FtEntry>();
    }

    public async Task<FtEntry[]> ListAsync(string path)
    {
        FtResponseMsg r = await RequestAsync(FtOp.ListDir, path).ConfigureAwait(false);
        return r.Entries ?? Array.Empty<FtEntry>();
    }

    public Task MkdirAsync(string path) => RequestAsync(FtOp.CreateDir, path);

    public Task DeleteAsync(string path) => RequestAsync(FtOp.Delete, path);

    public Task RenameAsync(string from, string to) => RequestAsync(FtOp.Rename, from, to);

    public async Task DownloadAsync(string remotePath, string localPath, IProgress<long> progress, CancellationToken ct)
    {
        int id = Interlocked.Increment(ref _nextId);
        // FileMode.Create creates or truncates the local file before the request is sent. The 1
        // MiB buffer batches the chunk writes.
        FileStream file = new(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        Download download = new() { File = file, Progress = progress };
        _activeDownload = download;
        _activeDownloadId = id;
        try
        {
            _conn.Writer.SendJson(MsgType.FtRequest, new FtRequestMsg(id, FtOp.Download, remotePath));
            using CancellationTokenRegistration closeReg = _cts.Token.Register(() =>
                download.Done.TrySetException(new FileTransferException("Bağlantı kapandı.")));
            // Caller cancellation faults Done with OperationCanceledException, which the await
            // below rethrows.
            using (CancellationTokenRegistration cancelReg = ct.Register(() =>
                download.Done.TrySetException(new OperationCanceledException())))
            {
                FtResponseMsg response = await download.Done.Task.ConfigureAwait(false);
                if (!response.Ok)
                    throw new FileTransferException(response.Error ?? "İndirme başarısız.");
            }
            // The file is flushed only after success. On failure the finally block still clears
            // the slot and closes the file, keeping whatever was already written.
            file.Flush();
        }
        finally
        {
            _activeDownload = null;
            _activeDownloadId = -1;
            file.Dispose();
        }
    }

    public async Task UploadAsync(string localPath, string remotePath, IProgress<long>? progress, CancellationToken ct)
    {
        using FileStream file = new(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        long size = file.Length;
        // The remote side must accept the upload and its total size before any data is sent. A
        // rejection throws here.
        await RequestAsync(FtOp.Upload, remotePath, size: size).ConfigureAwait(false);
        byte[] buffer = new byte[ChunkSize];
        long sent = 0;
        int read;
        while ((read = await file.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Chunks go out as data frames of up to ChunkSize bytes. For example, a 614400-byte
            // file sends 262144, 262144 and 90112 bytes, reporting 262144, 524288 and 614400.
            _conn.Writer.Send(MsgType.FtData, FtData.Frame(0, buffer.AsSpan(0, read)));
            sent += read;
            progress?.Report(sent);
        }
        await RequestAsync(FtOp.Complete, remotePath).ConfigureAwait(false);
    }

    private void FailAll(string reason)
    {
        // TrySetException leaves completions that are already finished untouched, so FailAll can
        // run from both the read loop and Dispose.
        foreach (KeyValuePair<int, TaskCompletionSource<FtResponseMsg>> entry in _pending)
            entry.Value.TrySetException(new FileTransferException(reason));
        _pending.Clear();
        _activeDownload?.Done.TrySetException(new FileTransferException(reason));
    }

    public void Dispose()
    {
        // Cancelling stops the read loop and fires the close registrations before FailAll handles
        // the rest. The token source is disposed last.
        _cts.Cancel();
        FailAll("Kapatıldı.");
        _cts.Dispose();
    }

    private sealed class Download
    {
        public required FileStream File;
        public required IProgress<long> Progress;
        public long Received;
        public readonly TaskCompletionSource<FtResponseMsg> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
