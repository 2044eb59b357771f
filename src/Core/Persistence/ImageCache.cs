/*
 * Keeps downloaded images on disk under a hash of their URL, so a cached URL is read from its file
 * instead of being fetched again; callers get a local path or null.
 */
using System.Security.Cryptography;
using System.Text;
using GalriTo.Core.Networking;

namespace GalriTo.Core.Persistence;

/// <summary>Poster and icon images, fetched once into the data folder and read from disk after.</summary>
public static class ImageCache
{
    public static async Task<string?> GetLocalPathAsync(string url)
    {
        try
        {
            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
            var path = Path.Combine(AppPaths.Images, name);
            if (File.Exists(path))
                return path;

            var bytes = await Http.Client.GetByteArrayAsync(url).ConfigureAwait(false);
            Directory.CreateDirectory(AppPaths.Images);
            // Writing to a unique temporary name and then moving it means a half-written file
            // never sits at the cached path, and parallel downloads of one URL don't share a file.
            var temp = path + "." + Guid.NewGuid().ToString("N");
            await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
            return path;
        }
        catch (Exception)
        {
            // Any failure, from the network or the disk, gives null, so callers must handle a
            // missing image.
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            if (Directory.Exists(AppPaths.Images))
                Directory.Delete(AppPaths.Images, recursive: true);
            Directory.CreateDirectory(AppPaths.Images);
        }
        catch (IOException)
        {
        }
    }
}
