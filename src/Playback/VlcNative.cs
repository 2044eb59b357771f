/*
 * Finds the native libvlc DLLs, initializes LibVLCSharp once for the whole process, and builds
 * LibVLC instances. The search looks in a few folders under the application base directory.
 * Initialization runs under a lock. Every LibVLC is created with the same fixed options, followed
 * by any options the caller adds. RunSmoke runs this whole sequence without a window.
 */
using System.IO;
using LibVLCSharp.Shared;

namespace GalriTo.Playback;

internal static class VlcNative
{
    private static readonly object Gate = new();
    /// <summary>
    /// This flag is set only after Core.Initialize returns. If the DLLs were missing and
    /// initialization threw, the next call searches for them again.
    /// </summary>
    private static bool _coreReady;

    public static string? FindLibVlcDirectory()
    {
        var baseDir = AppContext.BaseDirectory;
        // The folders are checked in order, and the first one that holds both DLLs is used. So the
        // win-x64 folder wins over win-arm64, and the base directory is the last fallback.
        string[] candidates =
        {
            Path.Combine(baseDir, "libvlc", "win-x64"),
            Path.Combine(baseDir, "libvlc", "win-arm64"),
            baseDir,
        };

        foreach (var dir in candidates)
        {
            if (File.Exists(Path.Combine(dir, "libvlc.dll"))
                && File.Exists(Path.Combine(dir, "libvlccore.dll")))
                return dir;
        }

        return null;
    }

    public static void InitializeCore()
    {
        lock (Gate)
        {
            // The lock and this flag together mean that concurrent or repeated callers run
            // Core.Initialize only once.
            if (_coreReady)
                return;

            var dir = FindLibVlcDirectory();
            CrashLog.Write(dir is null
                ? $"VLC native DLLs missing under {AppContext.BaseDirectory}"
                : $"VLC Core.Initialize from {dir}");

            if (dir is null)
                throw new InvalidOperationException("لم يتم العثور على ملفات VLC (libvlc.dll).");

            LibVLCSharp.Shared.Core.Initialize(dir);
            _coreReady = true;
        }
    }

    public static LibVLC CreateLibVlc(params string[] extra)
    {
        InitializeCore();

        var args = new List<string>
        {
            "--intf=dummy",
            "--no-osd",
            "--no-video-title-show",
            "--network-caching=1500",
        };

        // Extra options come after the defaults. A null or empty array adds nothing.
        if (extra is { Length: > 0 })
            args.AddRange(extra);

        return new LibVLC(args.ToArray());
    }

    /// <summary>Headless probe — verifies native DLLs load on this machine.</summary>
    public static void RunSmoke()
    {
        CrashLog.Write("VLC smoke starting");
        InitializeCore();
        // The using declarations dispose in reverse order, so the player is released before the
        // LibVLC it was built on.
        using var vlc = CreateLibVlc();
        using var player = new MediaPlayer(vlc);
        CrashLog.Write("VLC smoke ok");
    }
}
