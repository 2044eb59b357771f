/*
 * Keeps a list of movie and episode downloads in downloads.json in the profile folder. Each file
 * is written to a ".part" file in a downloads subfolder and renamed when its body ends. Start
 * registers a cancellation source per item id in _running and runs RunAsync on the thread pool.
 * Pause, Cancel and Delete cancel that source through Stop, and Finish then ignores any status the
 * worker reports, so the user's choice stands. _items has its own lock; _running's lock also
 * orders status and byte updates between workers and Stop. Changed fires on worker threads.
 */
using System.Net;
using GalriTo.Core.Models;
using GalriTo.Core.Networking;
using GalriTo.Core.Persistence;

namespace GalriTo.Core.Services;

public enum DownloadStatus
{
    Queued,
    Downloading,
    Paused,
    Completed,
    Failed,
    Cancelled,
    NoSpace,
}

public sealed class DownloadItem
{
    /// <summary>
    /// The id is the channel id, so a channel has at most one entry.
    /// </summary>
    public string Id => Channel.Id;
    public Channel Channel { get; init; } = new();
    public string Url { get; init; } = "";
    public string FileName { get; init; } = "";
    public DownloadStatus Status { get; set; }
    public long TotalBytes { get; set; }
    public long ReceivedBytes { get; set; }
    /// <summary>
    /// Received bytes as a fraction of the total, clamped to 0..1, and 0 while the total is
    /// unknown. For example, 25 MB of 100 MB gives 0.25.
    /// </summary>
    public double Progress => TotalBytes > 0 ? Math.Clamp((double)ReceivedBytes / TotalBytes, 0, 1) : 0;
}

/// <summary>Movies and episodes saved to the profile's folder, resumable with HTTP ranges.</summary>
public sealed class DownloadManager
{
    private readonly string _folder;
    private readonly string _listPath;
    private readonly List<DownloadItem> _items;
    private readonly Dictionary<string, CancellationTokenSource> _running = new();

    internal DownloadManager(string profileFolder)
    {
        _folder = Path.Combine(profileFolder, "downloads");
        _listPath = Path.Combine(profileFolder, "downloads.json");
        _items = JsonFile.Read<List<DownloadItem>>(_listPath);
        // Entries saved as queued or downloading have no worker after loading. They are shown as
        // paused so they can be resumed.
        foreach (var item in _items.Where(i => i.Status is DownloadStatus.Queued or DownloadStatus.Downloading))
            item.Status = DownloadStatus.Paused;
    }

    public event Action? Changed;

    public IReadOnlyList<DownloadItem> Items
    {
        get
        {
            // Returns a copy of the list so callers can enumerate it while workers add or remove
            // entries; the items themselves are shared.
            lock (_items)
                return _items.ToList();
        }
    }

    public DownloadItem? Find(string id)
    {
        lock (_items)
            return _items.FirstOrDefault(i => i.Id == id);
    }

    public Uri? LocalFileUri(string id)
    {
        var item = Find(id);
        // Only a completed item whose file still exists gives a file URI; anything else gives
        // null.
        return item is { Status: DownloadStatus.Completed } && File.Exists(PathOf(item)) ? new Uri(PathOf(item)) : null;
    }

    public void Enqueue(Channel channel, Uri url)
    {
        // Enqueuing a channel that is already listed resumes that entry instead of adding a
        // duplicate.
        if (Find(channel.Id) is { } existing)
        {
            Resume(existing.Id);
            return;
        }
        var item = new DownloadItem
        {
            Channel = channel,
            Url = url.ToString(),
            FileName = $"{channel.Kind}-{channel.StreamId}.{channel.ContainerExtension ?? "mp4"}".ToLowerInvariant(),
        };
        lock (_items)
            _items.Add(item);
        Start(item);
    }

    public void Pause(string id) => Stop(id, DownloadStatus.Paused);

    internal void PauseAll()
    {
        List<string> running;
        lock (_running)
            running = _running.Keys.ToList();
        foreach (var id in running)
            Pause(id);
    }

    public void Resume(string id)
    {
        // Completed, downloading and queued items are left alone. Paused, failed, cancelled and
        // no-space items restart from their part file.
        if (Find(id) is { Status: not (DownloadStatus.Completed or DownloadStatus.Downloading or DownloadStatus.Queued) } item)
            Start(item);
    }

    public void Cancel(string id)
    {
        // A completed download is not cancelled; Delete removes its file instead.
        if (Find(id) is not { Status: not DownloadStatus.Completed } item) return;
        Stop(id, DownloadStatus.Cancelled);
        // The part file is removed, so a later resume starts from zero.
        TryDelete(PathOf(item) + ".part");
        item.ReceivedBytes = 0;
        Save();
    }

    public void Delete(string id)
    {
        if (Find(id) is not { } item) return;
        Stop(id, DownloadStatus.Cancelled);
        lock (_items)
            _items.Remove(item);
        TryDelete(PathOf(item));
        TryDelete(PathOf(item) + ".part");
        Save();
    }

    private string PathOf(DownloadItem item) => Path.Combine(_folder, item.FileName);

    private void Start(DownloadItem item)
    {
        var cts = new CancellationTokenSource();
        lock (_running)
            _running[item.Id] = cts;
        item.Status = DownloadStatus.Queued;
        Save();
        _ = Task.Run(() => RunAsync(item, cts.Token));
    }

    private void Stop(string id, DownloadStatus status)
    {
        lock (_running)
        {
            // Cancelling the token turns the worker's later Finish calls into no-ops, so the
            // status set here is final.
            if (_running.Remove(id, out var cts))
                cts.Cancel();
            // A completed item keeps its status even when stopped.
            if (Find(id) is { } item && item.Status != DownloadStatus.Completed)
                item.Status = status;
        }
        Save();
    }

    private async Task RunAsync(DownloadItem item, CancellationToken ct)
    {
        var part = PathOf(item) + ".part";
        try
        {
            Directory.CreateDirectory(_folder);
            // The length of an existing part file is the resume offset. It is sent as an
            // open-ended Range header, e.g. bytes=1048576-.
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, item.Url);
            if (have > 0)
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using var response = await Http.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A 200 instead of a 206 means the server sent the whole file. The offset is dropped
            // and the part file is recreated rather than appended to.
            if (response.StatusCode != HttpStatusCode.PartialContent)
                have = 0;
            // On a 206, Content-Length counts only the remaining bytes, so the offset is added: 1
            // MB held plus 9 MB sent gives 10 MB. A missing length leaves the total equal to the
            // offset.
            item.TotalBytes = have + (response.Content.Headers.ContentLength ?? 0);
            // This is checked under the lock Stop uses. Once a download is stopped, the worker no
            // longer touches ReceivedBytes, and Cancel's reset to zero holds.
            lock (_running)
                if (!ct.IsCancellationRequested)
                    item.ReceivedBytes = have;
            // The Downloading status keeps the id registered in _running.
            Finish(item, DownloadStatus.Downloading, ct);

            await using (var file = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
            await using (var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    lock (_running)
                        if (!ct.IsCancellationRequested)
                            item.ReceivedBytes += read;
                    Changed?.Invoke();
                }
            }
            // A stopped download is never renamed into place, even when the read loop ended
            // without throwing.
            ct.ThrowIfCancellationRequested();
            File.Move(part, PathOf(item), overwrite: true);
            // The total becomes the bytes actually written, which fixes it when the server sent no
            // length.
            item.TotalBytes = item.ReceivedBytes;
            Finish(item, DownloadStatus.Completed, ct);
        }
        catch (IOException ex) when (IsDiskFull(ex))
        {
            // A full disk gets its own status. Other failures, including the cancellation
            // exception, go to Failed, which Finish ignores once the token was cancelled.
            Finish(item, DownloadStatus.NoSpace, ct);
        }
        catch (Exception)
        {
            Finish(item, DownloadStatus.Failed, ct);
        }
    }

    /// <summary>Sets the worker's status unless Pause, Cancel or Delete stopped it first.</summary>
    private void Finish(DownloadItem item, DownloadStatus status, CancellationToken ct)
    {
        lock (_running)
        {
            if (ct.IsCancellationRequested) return;
            item.Status = status;
            // Only Downloading keeps the id registered. A final status releases it so Resume can
            // start a new worker.
            if (status != DownloadStatus.Downloading)
                _running.Remove(item.Id);
        }
        Save();
    }

    // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL on Windows; ENOSPC elsewhere.
    private static bool IsDiskFull(IOException ex) => (ex.HResult & 0xFFFF) is 0x27 or 0x70 or 28;

    private void Save()
    {
        lock (_items)
            JsonFile.Write(_listPath, _items);
        Changed?.Invoke();
    }

    private static void TryDelete(string path)
    {
        // IO errors are swallowed, so a file still in use is left behind without failing the list
        // update.
        try { File.Delete(path); }
        catch (IOException) { }
    }
}
