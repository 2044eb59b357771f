/*
 * Computes the app's data folders under local application data; the paths are rebuilt on every
 * access, and only EnsureCreated touches the disk.
 */
namespace GalriTo.Core.Persistence;

/// <summary>Where the app keeps its data: LocalApplicationData/ValnoNix, beside the crash log.</summary>
public static class AppPaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValnoNix");

    public static string Images => Path.Combine(Root, "images");

    public static string Profile(string profileId) => Path.Combine(Root, "profiles", profileId);

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Images);
    }
}
