/*
 * Appends timestamped entries to a crash log under local application data, and any failure while
 * logging is dropped so it never reaches the caller.
 */
namespace GalriTo;

internal static class CrashLog
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValnoNix",
        "crash.log");

    public static void Write(string message, Exception? ex = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string line = ex == null ? message : $"{message}{Environment.NewLine}{ex}";
            // The round-trip "o" timestamp marks each entry, and the extra newline leaves a blank
            // line between appended entries.
            File.AppendAllText(FilePath, $"[{DateTime.Now:o}] {line}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // ignore logging failures
        }
    }
}
