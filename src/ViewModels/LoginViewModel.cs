using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Windows.System;

using GalriTo.Core;
using GalriTo.Core.Networking;
using GalriTo.Core.Models;
using GalriTo.Core.Services;

namespace GalriTo.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Owned by the caller; every field below is seeded from its active profile and sign-in state.
    /// </summary>
    private readonly AppSession _session;

    [ObservableProperty] private string code = "";
    [ObservableProperty] private string username = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private bool isResolving;

    /// True while the "Don't have an account?" link is opening. It guards
    /// against a second tap while the first one is still in flight.
    [ObservableProperty] private bool isOpeningSignup;

    [ObservableProperty] private string? errorMessage;

    // Neutral, non-error status line shown while a sign-in / connect is
    // underway (distinct from ErrorMessage which is "something went wrong").
    [ObservableProperty] private string? statusMessage;

    public LoginViewModel(AppSession session)
    {
        _session = session;
        LoadSavedAccount();
    }

    /// Re-fill the code / username / password fields from whatever the
    /// active profile remembers, and show any pending sign-in error.
    /// Called on construction.
    public void LoadSavedAccount()
    {
        var active = _session.Profiles.ActiveProfile;
        if (active != null)
        {
            Code = active.DisplayName;
            Username = active.Username;
            Password = _session.Profiles.Password(active) ?? "";
        }
        if (!string.IsNullOrWhiteSpace(_session.AuthError))
            ErrorMessage = _session.AuthError;
    }

    /// <summary>
    /// Covers both this page's own resolve and any sign-in the session is already running.
    /// </summary>
    public bool IsBusy => IsResolving || _session.IsAuthenticating;
    /// <summary>
    /// Code and username need a non-blank character, but the password only has to be non-empty, so
    /// a password of spaces counts. Keep this in step with the check at the top of SubmitAsync.
    /// </summary>
    public bool CanSubmit =>
        !string.IsNullOrWhiteSpace(Code) &&
        !string.IsNullOrWhiteSpace(Username) &&
        !string.IsNullOrEmpty(Password) &&
        !IsBusy;

    [RelayCommand]
    public async Task SubmitAsync()
    {
        // Read once so every message from this attempt uses the same language.
        var language = _session.Settings.Current.Language;
        // Guards against a second submit while a resolve or sign-in is still running.
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            StatusMessage = null;
            ErrorMessage = L10n.T(L10nKey.FillAllFields, language);
            return;
        }

        IsResolving = true;
        ErrorMessage = null;
        // Neutral "signing in" message shown while we resolve the code, so
        // the admin never wonders what's happening behind a spinner.
        StatusMessage = L10n.T(L10nKey.SigningInPleaseWait, language);
        try
        {
            // The code is resolved to a server first; the username and
            // password are then checked against that server.
            var trimmedCode = Code.Trim();
            // A code the resolver rejects throws, and the catch below turns that into a message.
            var server = await CodeResolverClient.ResolveAsync(trimmedCode);
            var trimmedUsername = Username.Trim();

            // An existing profile for the same code and username keeps its
            // id and creation time; otherwise a stable id is derived from
            // them. The activation code is the display label and is always
            // the current value.
            var existing = _session.Profiles.FindMatching(trimmedCode, trimmedUsername);
            var profile = new PlaylistProfile
            {
                Id           = existing?.Id
                               ?? PlaylistProfile.StableId(trimmedCode, trimmedUsername),
                DisplayName  = trimmedCode,
                Host         = server.Host,
                Port         = server.Port,
                UseHttps     = server.UseHttps,
                Username     = trimmedUsername,
                StreamFormat = server.StreamFormat,
                CreatedAt    = existing?.CreatedAt ?? DateTime.UtcNow,
            };

            StatusMessage = L10n.T(L10nKey.ValidatingCredentials, language);
            // The password is passed as typed, untrimmed, while code and username are trimmed.
            await _session.LoginAsync(profile, Password, trustResolution: true);
            // A sign-in can fail without throwing, so the result is checked here. A generic
            // message is used when the session gives no reason.
            if (!_session.IsAuthenticated)
                ErrorMessage = string.IsNullOrWhiteSpace(_session.AuthError)
                    ? L10n.T(L10nKey.LoginFailed, language)
                    : _session.AuthError;
        }
        catch (Exception ex)
        {
            // Never let a resolve/validate failure escape uncaught.
            // Convert it to a readable message and keep the login page live.
            CrashLog.Write("Login SubmitAsync failed", ex);
            ErrorMessage = LoginErrorText.From(ex, language);
        }
        finally
        {
            // Cleared on every path so a stale "please wait" never outlives the attempt.
            StatusMessage = null;
            IsResolving = false;
        }
    }

    /// Open the account-signup page in the system browser. The address
    /// is not hard-coded — it is fetched from the code resolver.
    ///
    /// A double tap is guarded by IsOpeningSignup below.
    [RelayCommand]
    public async Task OpenSignupAsync()
    {
        var language = _session.Settings.Current.Language;
        // Also refused while a sign-in is busy.
        if (IsBusy || IsOpeningSignup)
            return; // a tap while in flight is a no-op
        IsOpeningSignup = true;
        ErrorMessage = null;
        StatusMessage = L10n.T(L10nKey.SigningInPleaseWait, language);
        try
        {
            var url = await CodeResolverClient.FetchSignupUrlAsync();
            // The launcher reports failure with false rather than an exception. Throwing routes it
            // through the same log-and-message path.
            if (!await Launcher.LaunchUriAsync(url))
                throw new InvalidOperationException($"The system did not open {url}");
        }
        catch (Exception ex)
        {
            // Reaching the browser is the whole job here, so a failed
            // resolve or launch is a message, never a crash.
            CrashLog.Write("Login OpenSignupAsync failed", ex);
            ErrorMessage = LoginErrorText.From(ex, language);
        }
        finally
        {
            StatusMessage = null;
            IsOpeningSignup = false;
        }
    }

    /// <summary>
    /// CanSubmit is computed, so each input it reads must raise its change itself.
    /// </summary>
    partial void OnCodeChanged(string value) => OnPropertyChanged(nameof(CanSubmit));
    partial void OnUsernameChanged(string value) => OnPropertyChanged(nameof(CanSubmit));
    partial void OnPasswordChanged(string value) => OnPropertyChanged(nameof(CanSubmit));
    /// <summary>
    /// IsResolving feeds both IsBusy and CanSubmit, so both are raised.
    /// </summary>
    partial void OnIsResolvingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(IsBusy));
    }
}
