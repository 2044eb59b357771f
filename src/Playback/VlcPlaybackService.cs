/*
 * Wraps one LibVLC instance and one media player that draw into a swap chain described by option
 * strings. Attach must run before Play: it creates LibVLC from those options and re-raises the
 * player's time, error, playing, stopped and end-reached events as the service's own events. Play
 * loads new media for a channel, optionally seeks to a resume point and applies fill scaling. The
 * remaining methods pause, seek, pick tracks and rescale the same player. Dispose releases the
 * player, then the media, then LibVLC, and after it Attach and Play throw.
 */
using LibVLCSharp.Shared;
using GalriTo.Core.Models;
using WinRT.Interop;

namespace GalriTo.Playback;

/// <summary>
/// VLC MediaPlayer wrapper that renders into a WinUI SwapChainPanel via WinRT swapchain options.
/// </summary>
public sealed class VlcPlaybackService : IDisposable
{
    private LibVLC? _libVlc;
    private MediaPlayer? _player;
    private Media? _media;
    private bool _disposed;

    /// <summary>
    /// Carries the current time and the total length, both in LibVLC milliseconds. The length is 0
    /// when it is unknown.
    /// </summary>
    public event Action<long, long>? TimeChanged;
    public event Action<string>? Failed;
    public event Action? Playing;
    public event Action? Stopped;

    public MediaPlayer? Player => _player;
    public Channel? Channel { get; private set; }
    public bool IsReady => _player != null;

    public void Attach(string[] swapChainOptions)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (swapChainOptions is null || swapChainOptions.Length == 0)
            throw new InvalidOperationException("سطح عرض الفيديو غير جاهز.");

        // While a player exists, a second Attach does nothing and its options are ignored. Only
        // Dispose clears the player.
        if (_player != null) return;

        CrashLog.Write("VLC creating LibVLC/MediaPlayer with WinRT swapchain", null);
        // Use the WinRT swapchain custom-player path.
        _libVlc = VlcNative.CreateLibVlc(swapChainOptions);
        _player = new MediaPlayer(_libVlc);

        // Any exception thrown by a TimeChanged subscriber is swallowed here.
        _player.TimeChanged += (_, args) =>
        {
            try { TimeChanged?.Invoke(args.Time, _player?.Length ?? 0L); }
            catch { }
        };
        _player.EncounteredError += (_, _) =>
        {
            CrashLog.Write("VLC EncounteredError", null);
            Failed?.Invoke("تعذّر تشغيل هذا البث.");
        };
        _player.Playing += (_, _) => Playing?.Invoke();
        _player.Stopped += (_, _) => Stopped?.Invoke();
        // EndReached is also reported as Stopped, so listeners get one event for both an explicit
        // stop and the natural end of a stream.
        _player.EndReached += (_, _) => Stopped?.Invoke();
    }

    public void Play(Channel channel, Uri url, double? resumeSeconds = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_libVlc is null || _player is null)
            throw new InvalidOperationException("مشغّل VLC غير جاهز.");

        Channel = channel;
        CrashLog.Write($"VLC Play {channel.Kind} {channel.Name} {url.Scheme}://...", null);

        // Stop the current stream, then replace the media.
        try { _player.Stop(); }
        catch (Exception ex) { CrashLog.Write("VLC Stop before switch failed", ex); }
        // The old media is disposed only after the player has been given the new one, so the
        // player is never left holding a disposed media object.
        var media = new Media(_libVlc, url);
        var previous = _media;
        _media = media;
        _player.Media = media;
        // A false result from Play raises Failed but does not end the method, so the resume seek
        // and fitting still run.
        if (!_player.Play())
        {
            CrashLog.Write("VLC Play returned false", null);
            Failed?.Invoke("تعذّر تشغيل هذا البث.");
        }
        previous?.Dispose();

        // Resume points of one second or less are ignored. For example, 90.5 s sets Time to 90500
        // ms.
        if (resumeSeconds is > 1) _player.Time = (long)(resumeSeconds.Value * 1000);
        FitFill();
    }

    public void FitFill(double? width = null, double? height = null)
    {
        // Rendered video scale 0, optionally cropped to the given size.
        if (_player is null) return;
        try
        {
            // A size of 2 or less counts as absent, so 1280.4 by 720.6 becomes "1280:721". Scale 0
            // lets VLC fit the video to the output. When both sizes are given, the same w:h string
            // is set as both aspect ratio and crop geometry, so the picture fills that shape.
            int w = width is > 2 ? (int)Math.Round(width.Value) : 0;
            int h = height is > 2 ? (int)Math.Round(height.Value) : 0;
            _player.Scale = 0f;
            if (w > 2 && h > 2)
            {
                string aspect = $"{w}:{h}";
                _player.AspectRatio = aspect;
                _player.CropGeometry = aspect;
            }
        }
        catch (Exception ex) { CrashLog.Write("VLC FitFill failed", ex); }
    }

    public void TogglePause()
    {
        if (_player is null) return;
        if (_player.IsPlaying) _player.Pause();
        else _player.Play();
    }

    public void SeekBy(TimeSpan delta)
    {
        if (_player is null) return;
        // The target is clamped at 0, and at Length when that is known. For example, at 5 s a
        // delta of -10 s seeks to 0. When Length is 0, only the lower bound applies.
        long target = Math.Max(0, _player.Time + (long)delta.TotalMilliseconds);
        if (_player.Length > 0) target = Math.Min(target, _player.Length);
        _player.Time = target;
    }

    public void Stop()
    {
        try { _player?.Stop(); }
        catch (Exception ex) { CrashLog.Write("VLC Stop failed", ex); }
        // Channel is cleared even if Stop threw.
        Channel = null;
    }

    // Tracks (audio + subtitle)

    public IReadOnlyList<(int Id, string Name)> AudioTracks =>
        _player?.AudioTrackDescription.Select(t => (t.Id, t.Name ?? "")).ToList()
        ?? new List<(int, string)>();

    /// <summary>
    /// Both track lists are fresh snapshots on each read. Without a player they are empty, and null
    /// names become empty strings. Each Id is the value to pass to SetAudioTrack or
    /// SetSubtitleTrack.
    /// </summary>
    public IReadOnlyList<(int Id, string Name)> SubtitleTracks =>
        _player?.SpuDescription.Select(t => (t.Id, t.Name ?? "")).ToList()
        ?? new List<(int, string)>();

    public void SetAudioTrack(int id)
    {
        try { _player?.SetAudioTrack(id); }
        catch (Exception ex) { CrashLog.Write($"VLC SetAudioTrack {id} failed", ex); }
    }

    public void SetSubtitleTrack(int id)
    {
        try
        {
            if (_player is null) return;
            _player.SetSpu(id);
            // Reads back the active subtitle id right after setting it, so the log shows whether
            // VLC accepted it.
            CrashLog.Write($"VLC SetSpu {id} current={_player.Spu}", null);
        }
        catch (Exception ex) { CrashLog.Write($"VLC SetSpu {id} failed", ex); }
    }

    /// <summary>
    /// Runs only once. The finally block nulls every handle even if a release threw, so later calls
    /// see an empty, disposed service.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_player != null) { _player.Stop(); _player.Dispose(); }
            _media?.Dispose();
            _libVlc?.Dispose();
        }
        catch (Exception ex) { CrashLog.Write("VLC Dispose failed", ex); }
        finally { _player = null; _media = null; _libVlc = null; Channel = null; }
    }
}
