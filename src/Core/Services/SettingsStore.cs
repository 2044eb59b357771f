/*
 * Holds the app settings, loaded once from settings.json with defaults where the file is missing,
 * and saves them through Update.
 */
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;

namespace GalriTo.Core.Services;

public sealed class AppSettings
{
    public AppLanguage Language { get; set; } = AppLanguage.Arabic;
    public bool AutoPlayNextEpisode { get; set; } = true;
    public LiveStreamFormat LiveStreamFormat { get; set; } = LiveStreamFormat.Ts;
    public bool AutoHideControls { get; set; } = true;
}

public sealed class SettingsStore
{
    private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    public AppSettings Current { get; } = JsonFile.Read<AppSettings>(FilePath);

    public event Action? Changed;

    /// <summary>
    /// Changes are applied in place and written to disk before Changed is raised, so listeners read
    /// saved values.
    /// </summary>
    public void Update(Action<AppSettings> change)
    {
        change(Current);
        JsonFile.Write(FilePath, Current);
        Changed?.Invoke();
    }
}
