/*
 * Isolates tests within one process: a module initializer points XDG_DATA_HOME at a fresh temp
 * folder before any test runs, and a lazily started shared panel stub supplies the resolver URL.
 * SignedInAsync combines both, then logs in through the login view model, while WaitUntil polls
 * for asynchronous effects.
 */
using System.Runtime.CompilerServices;
using GalriTo.Core.Services;
using GalriTo.ViewModels;
using PanelStub;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalriTo.Tests;

/// <summary>Each test gets its own data folder (LocalApplicationData is XDG_DATA_HOME here) and
/// the panel stand-in on a free loopback port, which GALRITO_RESOLVER_URL points at.</summary>
internal static class TestEnv
{
    /// <summary>
    /// The process id gives each test run its own root, which is deleted on process exit.
    /// </summary>
    private static readonly string Top = Path.Combine(Path.GetTempPath(), "galrito-tests-" + Environment.ProcessId);
    /// <summary>
    /// Started on first access and waited on synchronously, so every test reuses one server.
    /// </summary>
    private static readonly Lazy<PanelStubServer> SharedStub = new(() => PanelStubServer.StartAsync().GetAwaiter().GetResult());

    public const string Code = "FALCON1";
    public const string User = "demo";
    public const string Pass = "demo123";

    [ModuleInitializer]
    internal static void Init()
    {
        FreshDataFolder();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Top, true); } catch { } };
    }

    public static PanelStubServer Stub
    {
        get
        {
            // Set on every access, so reading Stub is enough to point the resolver at the server.
            Environment.SetEnvironmentVariable("GALRITO_RESOLVER_URL", SharedStub.Value.BaseUri.ToString());
            return SharedStub.Value;
        }
    }

    public static string FreshDataFolder()
    {
        var folder = Path.Combine(Top, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    /// <summary>A new session in a new data folder, signed in through the login page's view model.</summary>
    public static async Task<AppSession> SignedInAsync(string user = User, string pass = Pass)
    {
        // Read only for that side effect.
        _ = Stub;
        FreshDataFolder();
        var session = new AppSession();
        var login = new LoginViewModel(session) { Code = Code, Username = user, Password = pass };
        await login.SubmitAsync();
        // The login error message becomes the failure text.
        Assert.True(session.IsAuthenticated, login.ErrorMessage);
        return session;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 20 ms and throws once the condition is still false past the deadline, which
        // is at most about 750 polls with the default 15 seconds.
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(20);
        }
    }
}
