// Stand-in for Windows.System.Launcher in the tests: the view models compiled here call it, and the real
// one goes through WinRT, which cannot start on Linux and crashes the test host from a finalizer.
// It opens nothing, keeps the last address it was asked to open and answers what a test sets in Opens.
namespace Windows.System;

internal static class Launcher
{
    public static Uri? LastUri { get; private set; }
    /// <summary>
    /// Static and shared by every test; a test that sets it false must set it back.
    /// </summary>
    public static bool Opens { get; set; } = true;

    public static Task<bool> LaunchUriAsync(Uri uri)
    {
        LastUri = uri;
        return Task.FromResult(Opens);
    }
}
