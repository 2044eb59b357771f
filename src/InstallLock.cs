/*
 * Decides whether the app may run by matching its own folder to the install directory recorded
 * under the machine-wide registry key. An attached debugger, or GALRITO_SKIP_INSTALL_LOCK set to
 * 1, skips the check.
 */
using Microsoft.Win32;

namespace GalriTo;

/// <summary>
/// Prevents portable copies from running outside the official installer registry registration.
/// </summary>
internal static class InstallLock
{
    public const string RegistryPath = @"SOFTWARE\FALCON TV PRO";

    public static bool IsSatisfied()
    {
        if (System.Diagnostics.Debugger.IsAttached)
        {
            return true;
        }

        if (string.Equals(
            Environment.GetEnvironmentVariable("GALRITO_SKIP_INSTALL_LOCK"),
            "1",
            StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        using var root = Registry.LocalMachine.OpenSubKey(RegistryPath);
        if (root is null)
        {
            return false;
        }

        var id = root.GetValue("InstallId") as string;
        var dir = root.GetValue("InstallDir") as string;
        // Both values must be non-blank strings. A value of another registry type reads as null
        // through the as cast and fails the check.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(dir))
        {
            return false;
        }

        try
        {
            // Paths are normalized and stripped of trailing backslashes, then compared without
            // regard to case, so C:\App\ and c:\app match. A path that GetFullPath rejects returns
            // false.
            var currentRoot = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
            var registeredRoot = Path.GetFullPath(dir).TrimEnd('\\');
            return string.Equals(currentRoot, registeredRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
