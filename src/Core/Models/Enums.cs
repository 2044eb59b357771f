/*
 * Enumerations for the UI language, the live stream container, the media kind and the app tabs. A
 * helper maps a live format to a file extension: M3U8 gives "m3u8" and any other value gives "ts".
 */
namespace GalriTo.Core.Models;

public enum AppLanguage
{
    Arabic,
    English,
}

public enum LiveStreamFormat
{
    Ts,
    M3U8,
}

public static class LiveStreamFormatExtensions
{
    public static string FileExtension(this LiveStreamFormat format) =>
        format == LiveStreamFormat.M3U8 ? "m3u8" : "ts";
}

public enum MediaKind
{
    Live,
    Movie,
    Series,
}

public enum AppTab
{
    Home,
    Live,
    Movies,
    Series,
    Continue,
    Downloads,
    Account,
    Settings,
    Search,
    Detail,
    HiddenCategories,
    Multi,
    Guide,
    Remote,
}
