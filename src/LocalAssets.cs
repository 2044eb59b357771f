/*
 * Supplies shared font settings, asset paths and a brand mark element for the UI. BrandMark builds
 * a centered stack holding a square LocalBrandImage and, optionally, a title line, with layout and
 * text size chosen from the requested size. LocalBrandImage shows a glyph fallback at once. After
 * it is loaded into the visual tree, it reads the logo file and decodes it downscaled to its box,
 * then swaps the image in if that succeeds. Any failure goes to CrashLog. LoadLocalBitmapAsync is
 * a separate helper that decodes an image at full size.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace GalriTo;

internal static class LocalAssets
{
    public static FontFamily Family { get; } = new("Cairo");
    /// <summary>
    /// All three family properties share one family, so only the weight properties make text
    /// regular, semibold or bold.
    /// </summary>
    public static FontFamily Regular { get; } = Family;
    public static FontFamily SemiBold { get; } = Family;
    public static FontFamily Bold { get; } = Family;
    public static Windows.UI.Text.FontWeight RegularWeight { get; } = FontWeights.Normal;
    public static Windows.UI.Text.FontWeight SemiBoldWeight { get; } = FontWeights.SemiBold;
    public static Windows.UI.Text.FontWeight BoldWeight { get; } = FontWeights.Bold;

    public static string LogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "BrandLogo.png");
    public static string AppIconPath => Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png");

    /// <summary>
    /// Returns null when the file is absent; otherwise it decodes at full size to premultiplied
    /// Bgra8, the format SoftwareBitmapSource accepts.
    /// </summary>
    public static async Task<SoftwareBitmapSource?> LoadLocalBitmapAsync(string path)
    {
        if (!File.Exists(path)) return null;

        // ConfigureAwait(true) resumes on the captured context, so the bitmap source is created
        // and set back on the UI thread.
        byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
        using InMemoryRandomAccessStream stream = new();
        await stream.WriteAsync(bytes.AsBuffer());
        // Rewinds after writing, because the decoder reads from the current position, which is at
        // the end of the data.
        stream.Seek(0);

        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
        SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        SoftwareBitmapSource source = new();
        await source.SetBitmapAsync(bitmap);
        return source;
    }

    public static UIElement BrandMark(double size, bool? showName = null)
    {
        // Without showName, text shows only below 80, e.g. 60 shows it and 100 hides it. The
        // square box width above caps sizes of 120 and up at 280 and raises smaller sizes to at
        // least 40, e.g. 300 gives 280 and 24 gives 40.
        bool showText = showName ?? size < 80;

        // Keep logo square: Width == Height
        double boxW = size >= 120 ? Math.Min(size, 280) : Math.Max(size, 40);
        double boxH = boxW;

        // Sizes of 80 and up stack the text under the logo with spacing 10; smaller sizes place it
        // beside the logo with spacing 8.
        StackPanel stack = new()
        {
            Orientation = size >= 80 ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = size >= 80 ? 10 : 8,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        LocalBrandImage icon = new(boxW, boxH);
        stack.Children.Add(icon);

        if (showText)
        {
            // Font size is 28 from 120 up, 18 from 80 to 119, and 16 below 80.
            stack.Children.Add(new TextBlock
            {
                Text = "FALCON TV PRO",
                FontSize = size >= 120 ? 28 : size >= 80 ? 18 : 16,
                FontFamily = Family,
                FontWeight = BoldWeight,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 197, 106)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            });
        }

        return stack;
    }
}

/// <summary>
/// A fixed-size grid that layers the decoded logo over a glyph fallback.
/// </summary>
internal sealed class LocalBrandImage : Grid
{
    private readonly double _boxW;
    private readonly double _boxH;
    private readonly Image _image;
    private readonly Border _fallback;

    public LocalBrandImage(double width, double height)
    {
        _boxW = width;
        _boxH = height;

        // Fixed square: Width == Height, never stretch to a wide box
        Width = width;
        Height = height;
        // The max constraints stop a stretching parent from widening the box beyond the given
        // size.
        MaxWidth = width;
        MaxHeight = height;

        // Starts collapsed, so the fallback glyph stays visible until decoding succeeds.
        _image = new Image { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
        _image.Width = width;
        _image.Height = height;

        _fallback = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Child = new FontIcon
            {
                Glyph = "\uE93E",
                FontSize = 18,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 197, 106)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // The fallback is added first so the image draws above it.
        Children.Add(_fallback);
        Children.Add(_image);
        // Decoding waits for Loaded and runs again on each Loaded event; the task is discarded
        // because LoadAsync catches its own errors.
        Loaded += (_, _) => _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            string path = LocalAssets.LogoPath;
            // A missing logo file returns quietly and leaves the fallback showing.
            if (!File.Exists(path)) return;

            byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
            using InMemoryRandomAccessStream stream = new();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);

            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            // Downscale while decoding
            uint targetMax = (uint)Math.Clamp(Math.Max(_boxW, _boxH) * 2.0, 64, 512);
            // Uses the smaller ratio so both sides fit within targetMax while keeping the aspect
            // ratio. For example, 1000×500 with target 80 scales by 0.08 to 80×40. Sources smaller
            // than the target are enlarged.
            double scale = Math.Min(targetMax / (double)decoder.PixelWidth, targetMax / (double)decoder.PixelHeight);
            // The lower bound of 1 keeps very thin images from rounding a side to zero.
            uint scaledW = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
            uint scaledH = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
            SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                new BitmapTransform { ScaledWidth = scaledW, ScaledHeight = scaledH, InterpolationMode = BitmapInterpolationMode.Fant },
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);

            SoftwareBitmapSource source = new();
            await source.SetBitmapAsync(bitmap);

            _image.Source = source;
            // Visibility is swapped only after the source is set, so nothing blank appears in
            // between.
            _image.Visibility = Visibility.Visible;
            _fallback.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // The failure is logged and the fallback glyph remains visible.
            CrashLog.Write("Brand logo load failed", ex);
        }
    }
}
