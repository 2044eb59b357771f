using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;
using GalriTo.Core.Services;
using GalriTo.ViewModels;

namespace GalriTo.Tests;

public class LoginTests
{
    [Fact]
    public async Task SignInWithKnownCodeAuthenticatesAndRefillsTheForm()
    {
        var session = await TestEnv.SignedInAsync();

        Assert.Equal("demo", session.UserInfo!.Username);
        Assert.Equal("Active", session.UserInfo.Status);
        Assert.Equal(2, session.UserInfo.MaxConnections);
        // The account's expiry from data.json comes back as a UTC DateTime, so the compared value
        // carries DateTimeKind.Utc.
        Assert.Equal(new DateTime(2030, 12, 31, 0, 0, 0, DateTimeKind.Utc), session.UserInfo.ExpirationDate);
        // The profile's port comes from the resolver reply, which for this stub is the stub's own
        // listening port.
        Assert.Equal(TestEnv.Stub.BaseUri.Port, session.CurrentProfile!.Port);
        Assert.NotNull(session.Library);

        var refilled = new LoginViewModel(session);
        Assert.Equal((TestEnv.Code, TestEnv.User, TestEnv.Pass), (refilled.Code, refilled.Username, refilled.Password));
    }

    [Fact]
    public async Task EmptyFieldShowsFillAllFieldsWithoutARequest()
    {
        TestEnv.FreshDataFolder();
        // Nothing listens on port 1, so a request would end in the network error. Getting
        // FillAllFields instead shows the empty username is caught before any request is made.
        Environment.SetEnvironmentVariable("GALRITO_RESOLVER_URL", "http://127.0.0.1:1/");
        var session = new AppSession();
        var login = new LoginViewModel(session) { Code = TestEnv.Code, Username = "", Password = TestEnv.Pass };

        await login.SubmitAsync();

        Assert.Equal(L10n.T(L10nKey.FillAllFields, AppLanguage.Arabic), login.ErrorMessage);
        // An empty field also makes CanSubmit false.
        Assert.False(login.CanSubmit);
    }

    [Theory]
    [InlineData(TestEnv.Code, "wrong", L10nKey.LoginFailed)]
    [InlineData(TestEnv.Code, "expired123", L10nKey.LoginFailed)]
    [InlineData("NOPE42", TestEnv.Pass, L10nKey.CodeNotFound)]
    public async Task RefusedSignInShowsAnErrorAndStaysOut(string code, string pass, L10nKey expected)
    {
        _ = TestEnv.Stub;
        TestEnv.FreshDataFolder();
        var session = new AppSession();
        // The expired123 case uses its own username. A wrong password gets the stub's auth 0
        // reply. NOPE42 matches no code, so /resolve answers 404, which shows as CodeNotFound.
        var user = pass == "expired123" ? "expired" : TestEnv.User;
        var login = new LoginViewModel(session) { Code = code, Username = user, Password = pass };

        await login.SubmitAsync();

        Assert.False(session.IsAuthenticated);
        Assert.Equal(L10n.T(expected, AppLanguage.Arabic), login.ErrorMessage);
        Assert.Null(session.Profiles.ActiveProfile);
    }

    [Fact]
    public async Task UnreachableResolverGivesTheNetworkText()
    {
        TestEnv.FreshDataFolder();
        Environment.SetEnvironmentVariable("GALRITO_RESOLVER_URL", "http://127.0.0.1:1/");
        var login = new LoginViewModel(new AppSession()) { Code = TestEnv.Code, Username = TestEnv.User, Password = TestEnv.Pass };

        await login.SubmitAsync();

        Assert.Equal(L10n.T(L10nKey.NetworkError, AppLanguage.Arabic), login.ErrorMessage);
    }

    [Fact]
    public async Task RestoreSignsTheSavedProfileBackInAndLogoutSignsOut()
    {
        await TestEnv.SignedInAsync();
        var next = new AppSession();
        // ShouldHoldLoginUi stays true until RestoreLastSessionAsync has signed the saved profile
        // back in.
        Assert.True(next.ShouldHoldLoginUi);

        await next.RestoreLastSessionAsync();

        Assert.True(next.IsAuthenticated);
        Assert.False(next.ShouldHoldLoginUi);
        Assert.Equal("demo", next.UserInfo!.Username);

        next.Logout();
        Assert.False(next.IsAuthenticated);
        Assert.Null(next.Library);
        var afterLogout = new AppSession();
        // After Logout, a further session restores nothing, so logging out also ends what
        // RestoreLastSessionAsync would bring back.
        await afterLogout.RestoreLastSessionAsync();
        Assert.False(afterLogout.IsAuthenticated);
    }

    [Fact]
    public async Task SwitchProfileSignsTheOtherAccountIn()
    {
        var session = await TestEnv.SignedInAsync();
        var demo = session.CurrentProfile!;
        var trial = await TestEnv.SignedInAsync("trial", "trial123");
        Assert.True(trial.UserInfo!.IsTrial);

        // A second profile for the demo account is added with trustResolution false. The test then
        // switches back to the trial profile, picked by username from the profile list.
        var other = new PlaylistProfile { Id = "other", DisplayName = TestEnv.Code, Username = "demo" };
        await trial.LoginAsync(other, TestEnv.Pass, trustResolution: false);
        await trial.SwitchProfileAsync(trial.Profiles.Profiles.First(p => p.Username == "trial"));

        Assert.Equal("trial", trial.UserInfo!.Username);
        // The list ends with two profiles, the trial one and the one added above, and the current
        // one is the trial profile.
        Assert.Equal(2, trial.Profiles.Profiles.Count);
        Assert.NotEqual(demo.Id, trial.CurrentProfile!.Id);
    }

    [Fact]
    public void SettingsChangeIsReadBackByANewSession()
    {
        TestEnv.FreshDataFolder();
        // Update writes settings.json under AppPaths.Root, which a newly built session reads back.
        new AppSession().Settings.Update(s =>
        {
            s.Language = AppLanguage.English;
            s.AutoPlayNextEpisode = false;
        });

        var next = new AppSession().Settings.Current;

        Assert.Equal(AppLanguage.English, next.Language);
        Assert.False(next.AutoPlayNextEpisode);
        // The file check confirms the settings were read back from disk rather than held in
        // memory.
        Assert.True(File.Exists(Path.Combine(AppPaths.Root, "settings.json")));
    }

    [Fact]
    public async Task OpenSignupOpensTheAddressTheResolverGives()
    {
        var stub = TestEnv.Stub;
        TestEnv.FreshDataFolder();
        var before = stub.SignupRequests;
        var login = new LoginViewModel(new AppSession());

        await login.OpenSignupAsync();

        Assert.Equal(before + 1, stub.SignupRequests);
        Assert.Equal(new Uri(stub.BaseUri, "register"), Windows.System.Launcher.LastUri);
        Assert.False(login.IsOpeningSignup);
        Assert.Null(login.ErrorMessage);

        // Setting Opens to false makes LaunchUriAsync report failure, which should leave an error
        // message. Opens is static, so finally resets it for the other tests.
        Windows.System.Launcher.Opens = false;
        try { await login.OpenSignupAsync(); }
        finally { Windows.System.Launcher.Opens = true; }
        Assert.NotNull(login.ErrorMessage);
        Assert.False(login.IsOpeningSignup);
    }
}
