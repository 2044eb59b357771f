/*
 * Shows a remote image, using a generation counter so that only the latest load can change what is
 * displayed. Loading the control, or setting Url while it is loaded, starts LoadAsync. LoadAsync
 * shows the fallback, resolves the URL to a local file through ImageCache, reads the bytes, and
 * posts them to DecodeOnUiAsync on the dispatcher. Only a successful decode into a
 * SoftwareBitmapSource replaces the fallback, which EnsureFallbackAsync fills with the app icon.
 * Failures are logged and leave the fallback in place.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using GalriTo.Core.Persistence;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace GalriTo.Controls;

/// <summary>
/// صورة عن بُعد (غلاف فيلم/قناة). تُفك الصورة بنجاح أولاً قبل إعطائها لـ Image،
/// ما يجعل خطأ الملصق موضعياً بدل إسقاط التطبيق.
/// </summary>
public sealed class RemoteImage : UserControl
{
    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(
        nameof(Url), typeof(string), typeof(RemoteImage),
        new PropertyMetadata(null, OnUrlChanged));

    public static readonly DependencyProperty StretchProperty = DependencyProperty.Register(
        nameof(Stretch), typeof(Stretch), typeof(RemoteImage),
        new PropertyMetadata(Stretch.UniformToFill));

    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.Register(
        nameof(Placeholder), typeof(string), typeof(RemoteImage),
        new PropertyMetadata("بدون صورة"));

    private readonly Image _fallback;
    private readonly Image _image;
    /// <summary>
    /// Each load increments this and keeps its own copy, and every async step returns early if the
    /// values differ. For example, if load 1 is still waiting on the cache when Url changes, load 2
    /// sets the counter to 2. Load 1 then sees 1 ≠ 2 and stops, so it cannot overwrite the newer
    /// image.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// True only between Loaded and Unloaded. Url changes made while unloaded start no load, and
    /// the next Loaded event loads whatever Url is current.
    /// </summary>
    private bool _ready;

    public RemoteImage()
    {
        _fallback = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18),
        };
        _image = new Image
        {
            Stretch = Stretch.UniformToFill,
            Visibility = Visibility.Collapsed,
        };

        var grid = new Grid
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 20, 20)),
        };
        grid.Children.Add(_fallback);
        // Added second so the image draws over the fallback when it is visible.
        grid.Children.Add(_image);
        Content = grid;

        Loaded += (_, _) => { _ready = true; _ = LoadAsync(); };
        Unloaded += (_, _) => _ready = false;
    }

    public string? Url
    {
        get => (string?)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public Stretch Stretch
    {
        get => (Stretch)GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    private static void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RemoteImage self && self._ready)
            _ = self.LoadAsync();
    }

    private async Task LoadAsync()
    {
        var generation = Interlocked.Increment(ref _loadGeneration);
        // Stretch is read only when a load starts, so changing it later takes effect on the next
        // load.
        _image.Stretch = Stretch;
        ShowFallback();
        _ = EnsureFallbackAsync(generation);

        // نعطي XAML فرصة إنهاء التخطيط قبل تحميل الصورة.
        await Task.Yield();

        var url = Url;
        if (string.IsNullOrWhiteSpace(url))
            return;

        string? path = null;
        try
        {
            // After ConfigureAwait(false) the rest may run off the UI thread, which is why
            // decoding goes through RunOnUi. Any exception is treated as having no file, and the
            // fallback stays.
            path = await ImageCache.GetLocalPathAsync(url).ConfigureAwait(false);
        }
        catch
        {
            path = null;
        }

        if (generation != _loadGeneration)
            return;

        if (path is null || !File.Exists(path))
            return;

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        }
        catch
        {
            return;
        }
        if (generation != _loadGeneration)
            return;

        // Decoding and setting Image.Source touch XAML objects, so this work runs on the control's
        // dispatcher queue.
        RunOnUi(() => _ = DecodeOnUiAsync(bytes, generation));
    }

    private async Task EnsureFallbackAsync(int generation)
    {
        // Once the icon is set it is kept across loads, because ShowFallback clears only _image.
        if (_fallback.Source is not null)
            return;
        try
        {
            var bmp = await LocalAssets.LoadLocalBitmapAsync(LocalAssets.AppIconPath);
            if (generation != _loadGeneration)
                return;
            if (bmp is not null && _fallback.Source is null)
                _fallback.Source = bmp;
        }
        catch (Exception ex)
        {
            CrashLog.Write("App icon fallback failed", ex);
        }
    }

    private async Task DecodeOnUiAsync(byte[] bytes, int generation)
    {
        if (generation != _loadGeneration)
            return;

        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            var software = await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            var source = new SoftwareBitmapSource();
            await source.SetBitmapAsync(software);

            // Checked again because the decode awaits give a newer load time to start.
            if (generation != _loadGeneration)
                return;

            _image.Source = source;
            _image.Visibility = Visibility.Visible;
            _fallback.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // ملصق فاسد لا يجب أن يُسقط النافذة.
            CrashLog.Write($"RemoteImage decode failed ({Url})", ex);
            // A failure from an outdated load leaves the newer load's display untouched.
            if (generation == _loadGeneration)
                ShowFallback();
        }
    }

    private void ShowFallback()
    {
        _image.Source = null;
        _image.Visibility = Visibility.Collapsed;
        _fallback.Visibility = Visibility.Visible;
    }

    private void RunOnUi(Action action)
    {
        if (DispatcherQueue.HasThreadAccess)
            action();
        else
            DispatcherQueue.TryEnqueue(() => action());
    }
}
