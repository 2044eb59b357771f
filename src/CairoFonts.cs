/*
 * Makes the bundled Cairo font files available to Windows at startup. Each file found is loaded
 * into the session with GDI, copied into the per-user fonts folder and listed under the per-user
 * Fonts registry key. After the loop, a font-change message is broadcast. Register does nothing
 * after one successful run, and any exception is logged rather than thrown.
 */
using System.IO;

using Microsoft.Win32;

using System.Runtime.InteropServices;



namespace GalriTo;



/// <summary>

/// Loads bundled Cairo fonts at process startup (registry + broadcast).

/// </summary>

internal static class CairoFonts

{

    private static readonly string[] Files =

    {

        "Cairo-Regular.ttf",

        "Cairo-SemiBold.ttf",

        "Cairo-Bold.ttf",

    };



    /// <summary>
    /// Flag that keeps a font private to this process. HWND_BROADCAST, WM_FONTCHANGE and
    /// SMTO_ABORTIFHUNG below are the standard Win32 values.
    /// </summary>
    private const uint FrPrivate = 0x10;

    private static readonly IntPtr HwndBroadcast = new(0xffff);

    private const uint WmFontChange = 0x001D;

    private const uint SmtoAbortIfHung = 0x0002;

    /// <summary>
    /// Set only after the loop and the broadcast finish, so a run that threw is attempted again on
    /// the next Register call.
    /// </summary>
    private static bool _registered;



    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]

    private static extern int AddFontResourceExW(string lpszFilename, uint fl, IntPtr pdv);



    [DllImport("user32.dll", CharSet = CharSet.Unicode)]

    private static extern IntPtr SendMessageTimeoutW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam,

        uint flags, uint timeout, out IntPtr result);



    public static void Register()

    {

        if (_registered)

        {

            return;

        }



        try

        {

            var fontFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");

            var registered = 0;

            foreach (var file in Files)

            {

                // Looks in Assets\Fonts first and falls back to the application root. A file
                // missing from both is skipped without error.
                var full = Path.Combine(fontFolder, file);

                if (!File.Exists(full))

                {

                    full = Path.Combine(AppContext.BaseDirectory, file);

                }



                if (!File.Exists(full))

                {

                    continue;

                }



                // A session-wide load is tried first, and only it counts toward the logged total.
                // If it adds no fonts, a process-private load is attempted and its result is
                // ignored.
                var added = AddFontResourceExW(full, 0, IntPtr.Zero);

                if (added > 0)

                {

                    registered++;

                }

                else

                {

                    AddFontResourceExW(full, FrPrivate, IntPtr.Zero);

                }



                TryInstallUserFont(full, file);

            }



            // The 50 ms timeout with abort-if-hung keeps an unresponsive window from stalling
            // startup.
            SendMessageTimeoutW(HwndBroadcast, WmFontChange, IntPtr.Zero, IntPtr.Zero, SmtoAbortIfHung, 50, out _);

            _registered = true;

            CrashLog.Write($"Cairo fonts registered (files={registered}) from {fontFolder}");

        }

        catch (Exception ex)

        {

            CrashLog.Write("Cairo font registration failed", ex);

        }

    }



    /// <summary>
    /// Copies only when the destination is absent or its length differs, so an existing copy of
    /// equal size is kept. Unknown file names fall back to the name plus " (TrueType)". Every
    /// failure is swallowed.
    /// </summary>
    private static void TryInstallUserFont(string sourcePath, string fileName)

    {

        try

        {

            var userFonts = Path.Combine(

                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),

                "Microsoft", "Windows", "Fonts");

            Directory.CreateDirectory(userFonts);

            var destPath = Path.Combine(userFonts, "FalconTVPro-" + fileName);

            var sourceInfo = new FileInfo(sourcePath);

            var destInfo = new FileInfo(destPath);

            if (!destInfo.Exists || destInfo.Length != sourceInfo.Length)

            {

                File.Copy(sourcePath, destPath, true);

            }



            using var key = Registry.CurrentUser.CreateSubKey(

                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");

            var valueName = fileName switch

            {

                "Cairo-Regular.ttf" => "Cairo Regular (TrueType)",

                "Cairo-SemiBold.ttf" => "Cairo SemiBold (TrueType)",

                "Cairo-Bold.ttf" => "Cairo Bold (TrueType)",

                _ => Path.GetFileNameWithoutExtension(fileName) + " (TrueType)",

            };

            key?.SetValue(valueName, destPath);

        }

        catch

        {

        }

    }

}
