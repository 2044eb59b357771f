/*
 * Holds the process-wide session: settings, saved profiles, login flags, and the services built
 * for the signed-in profile. LoginAsync can first re-resolve the server from the profile's display
 * name, then authenticates with an Xtream client. Only after that succeeds does it drop the old
 * services, save the profile as active, and build new services rooted in the profile's folder.
 * StateChanged is raised at the start and end of each login, on logout and after restore; it can
 * fire off the UI thread because the awaits use ConfigureAwait(false). Restore and profile
 * switching both go through LoginAsync.
 */
using GalriTo.Core.Models;
using GalriTo.Core.Networking;
using GalriTo.Core.Persistence;

namespace GalriTo.Core.Services;

/// <summary>The process-wide session: settings, saved accounts, and the signed-in profile's services.</summary>
public sealed class AppSession
{
    public AppSession()
    {
        // True only when a profile was active at construction; it stays true until
        // RestoreLastSessionAsync finishes.
        ShouldHoldLoginUi = Profiles.ActiveProfile is not null;
    }

    public SettingsStore Settings { get; } = new();
    public ProfileStore Profiles { get; } = new();

    public event Action? StateChanged;

    public bool IsAuthenticated { get; private set; }
    public bool IsAuthenticating { get; private set; }
    public bool ShouldHoldLoginUi { get; private set; }
    public string? AuthError { get; private set; }
    public UserInfo? UserInfo { get; private set; }
    public PlaylistProfile? CurrentProfile { get; private set; }

    public LibraryService? Library { get; private set; }
    public DownloadManager? Downloads { get; private set; }
    public ProgressStore? Progress { get; private set; }
    public FavoritesStore? Favorites { get; private set; }
    public ParentalControl? Parental { get; private set; }
    public HiddenCategoriesStore? HiddenCategories { get; private set; }

    /// <summary>Checks the account on its panel and, when it is accepted, signs the profile in.
    /// Without <paramref name="trustResolution"/> the activation code is resolved again first.</summary>
    public async Task LoginAsync(PlaylistProfile profile, string password, bool trustResolution)
    {
        IsAuthenticating = true;
        AuthError = null;
        StateChanged?.Invoke();
        try
        {
            if (!trustResolution)
            {
                // The display name is used as the activation code. The resolved host, port, scheme
                // and stream format replace the stored ones, while the id, username and creation
                // time are kept.
                var server = await CodeResolverClient.ResolveAsync(profile.DisplayName).ConfigureAwait(false);
                profile = new PlaylistProfile
                {
                    Id = profile.Id,
                    DisplayName = profile.DisplayName,
                    Host = server.Host,
                    Port = server.Port,
                    UseHttps = server.UseHttps,
                    Username = profile.Username,
                    StreamFormat = server.StreamFormat,
                    CreatedAt = profile.CreatedAt,
                };
            }
            var client = new XtreamClient(profile, password);
            var user = await client.AuthenticateAsync().ConfigureAwait(false);

            // The old services are dropped only after the new account has authenticated, so a
            // failed login leaves the previous session signed in.
            SignOutServices();
            Profiles.SaveActive(profile, password);
            if (trustResolution)
                Settings.Update(s => s.LiveStreamFormat = profile.StreamFormat);
            var folder = AppPaths.Profile(profile.Id);
            CurrentProfile = profile;
            UserInfo = user;
            Library = new LibraryService(client, folder, Settings.Current.LiveStreamFormat);
            Downloads = new DownloadManager(folder);
            Progress = new ProgressStore(folder);
            Favorites = new FavoritesStore(folder);
            Parental = new ParentalControl(folder);
            HiddenCategories = new HiddenCategoriesStore(folder);
            IsAuthenticated = true;
        }
        catch (Exception ex)
        {
            // Any failure, including resolution, becomes localized text in AuthError; the method
            // never rethrows.
            AuthError = LoginErrorText.From(ex, Settings.Current.Language);
        }
        finally
        {
            IsAuthenticating = false;
            StateChanged?.Invoke();
        }
    }

    /// <summary>Signs the active profile back in at start; the login UI is held meanwhile.</summary>
    public async Task RestoreLastSessionAsync()
    {
        try
        {
            // Without an active profile or a stored password nothing is tried, but the finally
            // block still releases the login hold.
            if (Profiles.ActiveProfile is { } profile && Profiles.Password(profile) is { } password)
                await LoginAsync(profile, password, trustResolution: false).ConfigureAwait(false);
        }
        finally
        {
            ShouldHoldLoginUi = false;
            StateChanged?.Invoke();
        }
    }

    public Task SwitchProfileAsync(PlaylistProfile profile) =>
        LoginAsync(profile, Profiles.Password(profile) ?? "", trustResolution: false);

    public void Logout()
    {
        SignOutServices();
        Profiles.ClearActive();
        AuthError = null;
        StateChanged?.Invoke();
    }

    private void SignOutServices()
    {
        IsAuthenticated = false;
        CurrentProfile = null;
        UserInfo = null;
        Library = null;
        // Running downloads are paused before the manager is dropped, so their workers stop
        // writing.
        Downloads?.PauseAll();
        Downloads = null;
        Progress = null;
        Favorites = null;
        Parental = null;
        HiddenCategories = null;
    }
}
